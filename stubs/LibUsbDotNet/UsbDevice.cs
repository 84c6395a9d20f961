// Stand-in for the LibUsbDotNet 2.2 API: only the members that src/WinUsb.cs calls.
// A small USB stack over the stand-in devices plugged into it (StandInDevice); on Windows the
// real LibUsbDotNet 2.2 takes its place.
using System;
using System.Collections.Generic;
using LibUsbDotNet.Main;
using LibUsbDotNet.StandIn;
using LibUsbDotNet.WinUsb;

namespace LibUsbDotNet
{
    /// <summary>
    /// An opened USB device.
    /// </summary>
    public class UsbDevice
    {
        internal readonly StandInDevice Device;
        private readonly List<UsbEndpointBase> endpoints = new List<UsbEndpointBase>();

        internal UsbDevice(StandInDevice device)
        {
            Device = device;
            IsOpen = true;
        }

        /// <summary>
        /// A registry for each device plugged in now.
        /// </summary>
        public static List<UsbRegistry> AllDevices
        {
            get { return StandInDevice.Plugged().ConvertAll(device => (UsbRegistry)new WinUsbRegistry(device)); }
        }

        /// <summary>
        /// Opens the first plugged device that matches, or returns null.
        /// </summary>
        public static UsbDevice OpenUsbDevice(Predicate<UsbRegistry> match)
        {
            WinUsbRegistry registry = AllDevices.Find(match) as WinUsbRegistry;
            UsbDevice usbDevice = null;
            registry?.Open(out usbDevice);
            return usbDevice;
        }

        public bool IsOpen { get; private set; }

        /// <summary>
        /// Closes the device and disposes the endpoints opened on it.
        /// </summary>
        public void Close()
        {
            IsOpen = false;
            endpoints.ForEach(endpoint => endpoint.Dispose());
            endpoints.Clear();
        }

        public UsbEndpointWriter OpenEndpointWriter(WriteEndpointID writeEndpointID)
        {
            UsbEndpointWriter writer = new UsbEndpointWriter(Device);
            endpoints.Add(writer);
            return writer;
        }

        public UsbEndpointReader OpenEndpointReader(ReadEndpointID readEndpointID, int readBufferSize, EndpointType endpointType)
        {
            UsbEndpointReader reader = new UsbEndpointReader(Device, readBufferSize);
            endpoints.Add(reader);
            return reader;
        }
    }
}

namespace LibUsbDotNet.Main
{
    /// <summary>
    /// What the system knows of a plugged device before it is opened.
    /// </summary>
    public abstract class UsbRegistry
    {
        internal readonly StandInDevice Device;

        protected UsbRegistry(StandInDevice device)
        {
            Device = device;
        }

        public int Vid { get { return Device.Vid; } }
        public int Pid { get { return Device.Pid; } }

        /// <summary>
        /// The Windows device interface path: \\?\usb#vid_xxxx&amp;pid_xxxx#serial#{interface guid}.
        /// </summary>
        public string DevicePath
        {
            get { return $@"\\?\usb#vid_{Vid:x4}&pid_{Pid:x4}#{Device.Serial.ToLower()}#{{a5dcbf10-6530-11d2-901f-00c04fb951ed}}"; }
        }
    }
}

namespace LibUsbDotNet.WinUsb
{
    /// <summary>
    /// A plugged device under the WinUSB driver.
    /// </summary>
    public class WinUsbRegistry : UsbRegistry
    {
        internal WinUsbRegistry(StandInDevice device) : base(device)
        {
        }

        /// <summary>
        /// The Windows device instance id: USB\VID_XXXX&amp;PID_XXXX\serial.
        /// </summary>
        public string DeviceID
        {
            get { return $@"USB\VID_{Vid:X4}&PID_{Pid:X4}\{Device.Serial}"; }
        }

        public bool Open(out UsbDevice usbDevice)
        {
            usbDevice = Device.IsPlugged ? new UsbDevice(Device) : null;
            return usbDevice != null;
        }
    }
}
