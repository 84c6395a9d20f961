using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using LibUsbDotNet.Main;
using LibUsbDotNet.StandIn;
using UpdateLCDFW.models;
using Xunit;

// WinUsb keeps static state and Loger sets itself up once: no test runs beside another.
[assembly: CollectionBehavior(CollectionBehavior.CollectionPerAssembly, DisableTestParallelization = true)]

namespace UpdateLCDFW.Tests
{
    public class WinUsbTests : IDisposable
    {
        private readonly List<StandInDevice> plugged = new List<StandInDevice>();

        private T Plug<T>(T device) where T : StandInDevice
        {
            device.Plug();
            plugged.Add(device);
            return device;
        }

        public void Dispose()
        {
            plugged.ForEach(device => device.Unplug());
        }

        /// <summary>
        /// Reads four bytes with the most significant byte first; for example 00 00 0B B8 gives
        /// 3000.
        /// </summary>
        private static int BigEndian(byte[] header, int at)
        {
            return header[at] << 24 | header[at + 1] << 16 | header[at + 2] << 8 | header[at + 3];
        }

        // The last two packets: the file to /usr/data/update.app, then the update command.
        private static void AssertUpdateSent(LcdPanel panel, byte[] file)
        {
            // Needs at least two packets; the file-start packet comes just before the update
            // command.
            var (header, payload) = panel.Packets[panel.Packets.Count - 2];
            Assert.Equal((byte)CmdType.MSG_QERRN_CMD_RV0_FILE_START, header[0]);
            // Header layout checked here: bytes 8 to 11 hold the path length (20), bytes 12 to 15
            // the file length, and bytes 16 to 35 the path in ASCII.
            Assert.Equal("/usr/data/update.app".Length, BigEndian(header, 8));
            Assert.Equal(file.Length, BigEndian(header, 12));
            Assert.Equal("/usr/data/update.app", Encoding.ASCII.GetString(header, 16, 20));
            // Only the first file.Length payload bytes are compared, so any bytes after the file
            // are ignored.
            Assert.Equal(file, payload.Take(file.Length));
            Assert.Equal((byte)CmdType.MSG_QERRN_CMD_RV0_MCU_UPDATE, panel.Packets.Last().Header[0]);
        }

        [Fact]
        public void FindsAndOpensPluggedPanelsOnly()
        {
            // With nothing plugged, the scan returns an empty list; null is passed as the change
            // callback.
            Assert.Empty(WinUsb.GetAllDevice(null));
            Plug(new LcdPanel("ab12", "V1.0", 3));
            Plug(new LcdPanel("cd34", "V2.0", 4));
            Plug(new RfDongle(0x8040, "rf01"));

            var found = WinUsb.GetAllDevice(null);
            // Serials plugged in lower case come back in upper case, in plug order; the dongle's
            // different vendor and product ids keep it out of the list.
            Assert.Equal(new[] { "AB12", "CD34" }, found.Select(device => device.SN));
            Assert.All(found, device => Assert.Equal(USBStatus.UP, device.Status));
            Assert.Equal(new[] { "V1.0", "V2.0" }, WinUsb.GetAllDev(null).Select(device => device.WinUsb.Ver));
        }

        [Fact]
        public void ReadsTheVersion()
        {
            Plug(new LcdPanel("ab12", "V1.0", 3));
            var usb = new WinUsb("ab12");
            // Ver is already filled in right after construction, from the panel's BaseInformation
            // reply.
            Assert.Equal("V1.0", usb.Ver);
            string got = null;
            usb.GetVer(ver => got = ver);
            // The callback must have run before GetVer returns.
            Assert.Equal("V1.0", got);
            Assert.Equal("V1.0", usb.SendHeartBeat());
            usb.CloseUSB();
            // After CloseUSB the heartbeat gets no answer and returns an empty string.
            Assert.Equal("", usb.SendHeartBeat());
        }

        [Fact]
        public void UpdatesFirmwareFromAFile()
        {
            var panel = Plug(new LcdPanel("ab12", "V1.0", 3));
            // A fresh GUID under the temp folder names a file that doesn't exist, so the update
            // fails.
            Assert.False(new WinUsb("ab12").FirmwareUpdate(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())));

            string path = Path.GetTempFileName();
            // 3000 bytes holding i mod 256, so the length needs two bytes in the header.
            byte[] file = Enumerable.Range(0, 3000).Select(i => (byte)i).ToArray();
            File.WriteAllBytes(path, file);
            var usb = new WinUsb("ab12");
            Assert.True(usb.FirmwareUpdate(path));
            AssertUpdateSent(panel, file);
            Assert.False(usb.isOk());
            File.Delete(path);
        }

        [Fact]
        public void UpdatesFirmwareFromTheBuiltInImage()
        {
            var panel = Plug(new LcdPanel("ab12", "V1.0", 3));
            var image = new MemoryStream();
            // The embedded image is read in full so the sent payload can be compared with it.
            typeof(WinUsb).Assembly.GetManifestResourceStream("UpdateLCDFW.slv3_1").CopyTo(image);

            // Only image number 1 is accepted here.
            Assert.False(new WinUsb("ab12").FirmwareUpdate(2));
            Assert.True(new WinUsb("ab12").FirmwareUpdate(1));
            AssertUpdateSent(panel, image.ToArray());
        }

        [Fact]
        public void PushesAFrame()
        {
            var panel = Plug(new LcdPanel("ab12", "V1.0", 3));
            var usb = new WinUsb("ab12");
            byte[] jpg = Enumerable.Range(0, 5000).Select(i => (byte)(i * 7)).ToArray();

            Assert.True(usb.PushJpg(jpg));
            var (header, payload) = panel.Packets.Last();
            Assert.Equal((byte)CmdType.MSG_QREEN_CMD_RV0_JPG, header[0]);
            // Bytes 8 to 11 carry the frame length, 5000.
            Assert.Equal(jpg.Length, BigEndian(header, 8));
            Assert.Equal(jpg, payload.Take(jpg.Length));
            Assert.False(usb.PushJpg(null));
            Assert.False(usb.PushJpg(new byte[0]));

            // A frame larger than the 100 KB packet goes whole.
            byte[] big = Enumerable.Range(0, 150000).Select(i => (byte)i).ToArray();
            Assert.True(usb.PushJpg(big));
            Assert.Equal(big, panel.Packets.Last().Payload.Take(big.Length));

            // A failed write is no pushed frame.
            panel.Unplug();
            // Once the panel is unplugged the write fails, and PushJpg returns false.
            Assert.False(usb.PushJpg(jpg));
        }

        [Fact]
        public void SetsTheFrameRate()
        {
            var panel = Plug(new LcdPanel("ab12", "V1.0", 3));
            Assert.True(new WinUsb("ab12").SetFrameRate(60));
            byte[] header = panel.Packets.Last().Header;
            Assert.Equal((byte)CmdType.MSG_QERRN_CMD_FRAME_RATE, header[0]);
            // The rate travels as a single byte at offset 8.
            Assert.Equal(60, header[8]);
        }

        [Fact]
        public void ReadsTheRotarySwitch()
        {
            Plug(new LcdPanel("ab12", "V1.0", 3));
            var usb = new WinUsb("ab12");
            // The panel answers the rotary switch command with its group byte (3), which comes
            // back first, followed by PosIndex.
            Assert.Equal(new[] { 3, usb.PosIndex }, usb.GetPosIndex());
            Assert.Equal(3, usb.GroupIndex);
        }

        [Fact]
        public void RelaysRfPackets()
        {
            Plug(new RfDongle(0x8040, "rf01"));
            Plug(new RfDongle(0x8041, "rf02"));
            byte[] packet = Enumerable.Range(0, 64).Select(i => (byte)(i + 1)).ToArray();

            Assert.Equal(ErrorCode.Success, WinUsb.GetRFSender().RfSend(packet));
            // The sender (0x8040) write is relayed to the receiver (0x8041), which queues it for
            // this read.
            Assert.Equal(packet, WinUsb.GetRFReciver().RfRead(64));
            // The queue is now empty, so the read times out and returns null.
            Assert.Null(WinUsb.GetRFReciver().RfRead(64));

            var sender = WinUsb.GetRFSender();
            // plugged[0] is the sender dongle; the writer opened earlier now reports a failed
            // write.
            plugged[0].Unplug();
            Assert.NotEqual(ErrorCode.Success, sender.RfSend(packet));
        }

        [Fact]
        public void GoesOfflineAndBackOnline()
        {
            Plug(new LcdPanel("ab12", "V1.0", 3));
            var usb = new WinUsb("ab12");
            var online = new List<bool>();
            usb.IsOnline = online.Add;

            usb.CurUsbDevice.Close();
            // Runs 62 sends on the closed device; each returns the same error code, yet IsOnline
            // reports false only once.
            for (int i = 0; i <= 61; i++)
            {
                Assert.Equal((ErrorCode)(-16373), usb.Send(new byte[512], 0));
            }
            Assert.Equal(new[] { false }, online);
            // Init opens the panel again and reports true.
            usb.Init("ab12");
            Assert.Equal(new[] { false, true }, online);
        }

        [Fact]
        public void LogsToTheProgramFolderOnly()
        {
            string first = Guid.NewGuid().ToString(), second = Guid.NewGuid().ToString();
            string otherFolder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Loger.Ins.Info(first);
            // A second init with another folder doesn't move the log: both messages stay in
            // Slv3.log under the program folder, and the other folder gets no log.
            Loger.init("ERROR", otherFolder);
            Loger.Ins.Info(second);

            string log = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Slv3.log"));
            Assert.Contains(first, log);
            Assert.Contains(second, log);
            Assert.False(File.Exists(Path.Combine(otherFolder, "Slv3.log")));
        }
    }
}
