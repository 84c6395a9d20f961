// Plain stand-ins for the USB devices that are not on these machines: the LCD panel and the RF
// dongles. A test plugs them into the stand-in USB stack (StandInDevice.Plug) and out of it.
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace LibUsbDotNet.StandIn
{
    /// <summary>
    /// The LCD panel (1cbe:0005): keeps each packet written to it and answers the version and
    /// rotary switch commands. It keeps no firmware logic.
    /// </summary>
    public class LcdPanel : StandInDevice
    {
        // The device's side of the protocol: the values of UpdateLCDFW.models.CmdType
        // MSG_QERRN_CMD_BASE_INFORMATION and MSG_LCD_CMD_ROTATE_SWITCHER_V2.
        private const byte BaseInformation = 1;
        private const byte RotateSwitcherV2 = 6;

        // The protocol's DES key, also its IV, as WinUsb.Encrypt uses it.
        private static readonly byte[] Key = { 0x4B, 0x45, 0x59, 0x5F, 0x48, 0x45, 0x52, 0x45 };

        public LcdPanel(string serial, string version, int group) : base(0x1cbe, 5, serial)
        {
            Version = version;
            Group = group;
        }

        public string Version { get; }
        public int Group { get; }

        /// <summary>
        /// Each packet received: its decrypted 504-byte header and what follows byte 512.
        /// </summary>
        public List<(byte[] Header, byte[] Payload)> Packets { get; } = new List<(byte[] Header, byte[] Payload)>();

        protected internal override void Receive(byte[] packet)
        {
            byte[] header;
            using (DES des = DES.Create())
            {
                des.Mode = CipherMode.CBC;
                des.Key = Key;
                des.IV = Key;
                header = des.CreateDecryptor().TransformFinalBlock(packet, 0, 512);
            }
            byte[] payload = new byte[packet.Length - 512];
            Array.Copy(packet, 512, payload, 0, payload.Length);
            Packets.Add((header, payload));

            if (header[0] == BaseInformation)
            {
                Answer(Reply(header[0], Encoding.UTF8.GetBytes(Version)));
            }
            else if (header[0] == RotateSwitcherV2)
            {
                Answer(Reply(header[0], new[] { (byte)Group }));
            }
        }

        private static byte[] Reply(byte cmd, byte[] data)
        {
            byte[] reply = new byte[512];
            reply[0] = cmd;
            data.CopyTo(reply, 8);
            return reply;
        }
    }

    /// <summary>
    /// An RF dongle (0416:8040 the sender, 0416:8041 the receiver): what is written to one plugged
    /// dongle is what the reader of the other plugged dongle reads, a packet a write.
    /// </summary>
    public class RfDongle : StandInDevice
    {
        public RfDongle(int pid, string serial) : base(0x0416, pid, serial)
        {
        }

        protected internal override void Receive(byte[] packet)
        {
            foreach (StandInDevice device in Plugged())
            {
                RfDongle other = device as RfDongle;
                if (other != null && other != this)
                {
                    other.Answer(packet);
                }
            }
        }
    }
}
