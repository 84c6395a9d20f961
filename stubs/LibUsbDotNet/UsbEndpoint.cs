// Stand-in for the LibUsbDotNet 2.2 API: only the members that src/WinUsb.cs calls.
// The endpoints hand packets to and from the stand-in devices (StandInDevice).
using System;
using LibUsbDotNet.Info;
using LibUsbDotNet.Main;
using LibUsbDotNet.StandIn;

namespace LibUsbDotNet
{
    public abstract class UsbEndpointBase : IDisposable
    {
        internal readonly StandInDevice Device;

        internal UsbEndpointBase(StandInDevice device)
        {
            Device = device;
        }

        public bool IsDisposed { get; private set; }

        public UsbEndpointInfo EndpointInfo { get; } = new UsbEndpointInfo();

        public virtual void Dispose()
        {
            IsDisposed = true;
        }
    }

    /// <summary>
    /// The OUT endpoint: each write is one packet to the device.
    /// </summary>
    public class UsbEndpointWriter : UsbEndpointBase
    {
        internal UsbEndpointWriter(StandInDevice device) : base(device)
        {
        }

        public ErrorCode Write(byte[] buffer, int timeout, out int transferLength)
        {
            transferLength = 0;
            if (IsDisposed || !Device.IsPlugged)
            {
                return ErrorCode.DeviceNotFound;
            }
            Device.Receive((byte[])buffer.Clone());
            transferLength = buffer.Length;
            return ErrorCode.Success;
        }
    }

    /// <summary>
    /// The IN endpoint: gives back what the device answers, by DataReceived while
    /// DataReceivedEnabled is set, else by Read.
    /// </summary>
    public class UsbEndpointReader : UsbEndpointBase
    {
        private bool dataReceivedEnabled = false;

        internal UsbEndpointReader(StandInDevice device, int readBufferSize) : base(device)
        {
            ReadBufferSize = readBufferSize;
            Device.Answered += Deliver;
        }

        public event EventHandler<EndpointDataEventArgs> DataReceived;

        public int ReadBufferSize { get; set; }

        public bool DataReceivedEnabled
        {
            get { return dataReceivedEnabled; }
            set
            {
                dataReceivedEnabled = value;
                Deliver();
            }
        }

        private void Deliver()
        {
            byte[] packet;
            while (dataReceivedEnabled && !IsDisposed && (packet = Device.TakeAnswer(0)) != null)
            {
                DataReceived?.Invoke(this, new EndpointDataEventArgs(packet));
            }
        }

        /// <summary>
        /// Waits up to timeout ms for the device's next packet.
        /// </summary>
        public ErrorCode Read(byte[] buffer, int timeout, out int transferLength)
        {
            transferLength = 0;
            if (IsDisposed || !Device.IsPlugged)
            {
                return ErrorCode.DeviceNotFound;
            }
            byte[] packet = Device.TakeAnswer(timeout);
            if (packet == null)
            {
                return ErrorCode.IoTimedOut;
            }
            transferLength = Math.Min(packet.Length, buffer.Length);
            Array.Copy(packet, buffer, transferLength);
            return ErrorCode.Success;
        }

        /// <summary>
        /// Drops what the host holds of the endpoint; the stand-in holds nothing there, since a
        /// packet stays on the device until it is read.
        /// </summary>
        public void Flush()
        {
        }

        public override void Dispose()
        {
            Device.Answered -= Deliver;
            base.Dispose();
        }
    }
}

namespace LibUsbDotNet.Main
{
    public enum ErrorCode
    {
        Success = 0,
        IoTimedOut = -1,
        DeviceNotFound = -2
    }

    public enum WriteEndpointID : byte
    {
        Ep01 = 0x01
    }

    public enum ReadEndpointID : byte
    {
        Ep01 = 0x81
    }

    public enum EndpointType : byte
    {
        Interrupt = 3
    }

    public class EndpointDataEventArgs : EventArgs
    {
        internal EndpointDataEventArgs(byte[] buffer)
        {
            Buffer = buffer;
        }

        public byte[] Buffer { get; }
    }
}

namespace LibUsbDotNet.Info
{
    /// <summary>
    /// Describes an opened endpoint; src/WinUsb.cs only checks that there is one.
    /// </summary>
    public class UsbEndpointInfo
    {
    }
}

namespace LibUsbDotNet.DeviceNotify
{
    /// <summary>
    /// Named by a delegate in src/WinUsb.cs; nothing raises it.
    /// </summary>
    public class DeviceNotifyEventArgs : EventArgs
    {
    }
}
