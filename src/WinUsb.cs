/*
 * Drives USB-attached LCD panels and a pair of RF dongles through LibUsbDotNet, and uses WMI to
 * watch for plug and unplug events. An LCD instance is opened by serial number and starts an
 * event-driven endpoint reader that queues every received buffer. Commands go out as one packet: a
 * 504-byte header (command, marker bytes, timestamp, lengths) is DES-encrypted into the packet's
 * first 512 bytes, and any payload is copied from offset 512. Replies are later taken from the
 * queue by Read, and failed writes are counted until the IsOnline callback reports the device
 * offline. The RF dongles are shared static instances that use direct synchronous reads and
 * writes, and they are closed when WMI reports their removal.
 */
using LibUsbDotNet;
using LibUsbDotNet.DeviceNotify;
using LibUsbDotNet.Info;
using LibUsbDotNet.Main;
using LibUsbDotNet.WinUsb;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.ServiceProcess;
using UpdateLCDFW.models;
using System.Management;
using System.Reflection;

namespace UpdateLCDFW
{
    /// <summary>
    /// Each instance wraps one opened device with its own endpoint writer and reader. The static
    /// members hold the RF singletons, the WMI watchers and the cached LCD list.
    /// </summary>
    public class WinUsb
    {
        /// <summary>
        /// RF receiver and sender singletons, created lazily by GetRFReciver and GetRFSender. On
        /// later reconnects only their UsbDevice and endpoints are replaced, so references held by
        /// callers stay valid.
        /// </summary>
        static internal WinUsb winUsbReciver = null;
        static internal WinUsb winUsbSender = null;

        /// <summary>
        /// VID/PID pairs are compared both against LibUsbDotNet registry entries and against the
        /// hex fields parsed from WMI device IDs.
        /// </summary>
        const int LCDPid = 5;
        const int LCDVid = 0x1cbe;

        const int RFSenderPid = 0x8040;
        const int RFSenderVid = 0x0416;
        const int RFReceiverPid = 0x8041;
        const int RFReceiverVid = 0x0416;

        /// <summary>
        /// Negative codes returned alongside LibUsbDotNet's own codes, so callers can tell which
        /// path failed: no LCD writer, no RF writer, or an exception while building or sending a
        /// packet.
        /// </summary>
        private const LibUsbDotNet.Main.ErrorCode WriterUnavailable = (LibUsbDotNet.Main.ErrorCode)(-16373);
        private const LibUsbDotNet.Main.ErrorCode RfWriterUnavailable = (LibUsbDotNet.Main.ErrorCode)(-16364);
        private const LibUsbDotNet.Main.ErrorCode SendFailed = (LibUsbDotNet.Main.ErrorCode)(-16354);

        /// <summary>
        /// Stays -1 until GetPosIndex reads byte 8 of a reply. Values 1 to 10 lower Send's offline
        /// threshold from 60 to 30 consecutive failures.
        /// </summary>
        public int GroupIndex { get; set; } = -1;

        private int _PosIndex = -1;
        /// <summary>
        /// The setter raises PosIndexChange on every assignment, even when the value does not
        /// change.
        /// </summary>
        public int PosIndex { get { return _PosIndex; } set { _PosIndex = value; PosIndexChange?.Invoke(_PosIndex); } }

        public int Vid { get; set; }
        public int Pid { get; set; }
        public string SN { get; set; }
        public string Ver { get; set; }
        public int VerInt { get; set; }

        //HubDeviceID
        internal string HubID { get; set; }
        /// <summary>
        /// Stored by GetVer and invoked when a base-information reply is decoded, either in GetVer
        /// or later in GetPosIndex.
        /// </summary>
        private Action<string> GetVerAct = null;
        public Action<int> PosIndexChange = null;

        public Action<bool> IsOnline = null;
        public UsbDevice CurUsbDevice { get; set; } = null;


        private UsbEndpointWriter writer = null;
        private UsbEndpointReader reader = null;


        /// <summary>
        /// Guards RF reads and writes only. LCD operations use lockObj instead.
        /// </summary>
        private object _lock = new object();
        /// <summary>
        /// Raised to false by Send after too many failures and back to true on the next successful
        /// write. It is volatile so that writes are seen across threads without taking a lock.
        /// </summary>
        internal volatile bool _IsOnline = true;
        public volatile USBStatus UsbState = USBStatus.DOWN;


        /// <summary>
        /// Static WMI watchers are created once per process by StartWatch. AllDevices caches the
        /// LCD list built by the first GetAllDev call that finds any device.
        /// </summary>
        private static ManagementEventWatcher creationWatcher = null;
        private static ManagementEventWatcher deletionWatcher = null;
        private static bool isWatching = false;
        private static List<WinDeviceExt> AllDevices = new List<WinDeviceExt>();
        /// <summary>
        /// Replaced on every GetAllDevice call and invoked from the WMI event thread for LCD
        /// arrivals only.
        /// </summary>
        public static Action<WinDevice> GetDeviceChange;

        private delegate void AppendNotifyDelegate(DeviceNotifyEventArgs e);
        private delegate void SetTextCallback(byte[] text);

        /// <summary>
        /// Calling this again is harmless once watching has started. If any step throws, isWatching
        /// stays false and the next call builds new watchers and tries again.
        /// </summary>
        static private bool StartWatch()
        {
            if (isWatching)
            {
                return true;
            }
            try
            {
                // Insertion watcher
                ManagementScope scope = new ManagementScope("root\\CIMV2");
                WqlEventQuery query = null;

                // WITHIN 2 makes WMI poll every 2 seconds, so arrival and removal callbacks can
                // lag the physical event by up to that long.
                query = new WqlEventQuery("SELECT * FROM __InstanceCreationEvent WITHIN 2 " + "WHERE TargetInstance ISA 'Win32_USBControllerDevice'");
                creationWatcher = new ManagementEventWatcher(scope, query);
                creationWatcher.EventArrived += watcher_CreationEventArrived;

                // Remove watcher
                query = new WqlEventQuery("SELECT * FROM __InstanceDeletionEvent WITHIN 2 " + "WHERE TargetInstance ISA 'Win32_USBControllerDevice'");
                deletionWatcher = new ManagementEventWatcher(scope, query);
                deletionWatcher.EventArrived += watcher_DeletionEventArrived;

                // Starts listening for events
                creationWatcher.Start();
                deletionWatcher.Start();
                isWatching = true;
            }
            catch
            {
                isWatching = false;
            }
            return isWatching;
        }

        /// <summary>
        /// Only LCD arrivals reach GetDeviceChange, with Status set to UP. RF dongle arrivals are
        /// parsed and then dropped here; RfSend and RfRead reopen those dongles on demand when
        /// their CurUsbDevice is null.
        /// </summary>
        static void watcher_CreationEventArrived(object sender, EventArrivedEventArgs e)
        {
            WinDevice usbDevice = convertToUSBDeviceID(getDeviceID(e));
            if (usbDevice != null)
            {
                usbDevice.Status = USBStatus.UP;
                if (usbDevice.Vid == WinUsb.LCDVid && usbDevice.Pid == WinUsb.LCDPid)
                {
                    GetDeviceChange?.Invoke(usbDevice);
                }
            }
        }

        /// <summary>
        /// Only RF dongle removals cause an action, which is closing the matching singleton. An LCD
        /// removal is parsed but raises no callback here.
        /// </summary>
        static void watcher_DeletionEventArrived(object sender, EventArrivedEventArgs e)
        {
            WinDevice usbDevice = convertToUSBDeviceID(getDeviceID(e));
            if (usbDevice != null)
            {
                usbDevice.Status = USBStatus.REMOVED;
                if (usbDevice.Vid == RFReceiverVid && usbDevice.Pid == RFReceiverPid)
                {
                    // This blocks the thread delivering the WMI event for 500 ms before the
                    // endpoints are disposed.
                    System.Threading.Thread.Sleep(500);
                    CloseRFUsb(winUsbReciver);
                }
                else if (usbDevice.Vid == RFSenderVid && usbDevice.Pid == RFSenderPid)
                {
                    System.Threading.Thread.Sleep(500);
                    CloseRFUsb(winUsbSender);

                }
            }

        }

        /// <summary>
        /// Expects the lower-case ID from getDeviceID, because the hex regexes accept only a-f.
        /// Example: "usb\vid_1cbe&amp;pid_0005\abc123" gives vid 0x1cbe = 7358 and pid 5, which
        /// matches the LCD, so SN becomes "ABC123" (the last backslash segment, upper-cased).
        /// Non-matching devices, empty IDs and any exception all return null.
        /// </summary>
        static private WinDevice convertToUSBDeviceID(string deviceID)
        {
            try
            {
                System.Text.RegularExpressions.Match vidMatch = System.Text.RegularExpressions.Regex.Match(deviceID, "vid_([0-9a-f]{4})");
                if (!vidMatch.Success) { return null; }

                int vid = Convert.ToInt32(vidMatch.Groups[1].Value, 16);


                var pidMatch = System.Text.RegularExpressions.Regex.Match(deviceID, "pid_([0-9a-f]{4})");
                if (!pidMatch.Success) { return null; }

                int pid = Convert.ToInt32(pidMatch.Groups[1].Value, 16);

                // The serial is taken only for the three known VID/PID pairs; anything else
                // returns null.
                if ((pid == LCDPid && vid == WinUsb.LCDVid)
                    || (pid == RFReceiverPid && vid == WinUsb.RFReceiverVid)
                    || (pid == RFSenderPid && vid == WinUsb.RFSenderVid)
                    )
                {
                    var ids = deviceID.Split('\\');
                    var sn = ids[ids.Length - 1];
                    return new WinDevice() { Pid = pid, Vid = vid, SN = sn.ToUpper() };
                }
                return null;
            }
            catch
            {
                return null;
            }

        }

        /// <summary>
        /// Pulls the value after DeviceID= from the Dependent reference path of the
        /// Win32_USBControllerDevice instance. Because .+ is greedy, the capture runs up to the
        /// last quote. The result is lower-cased so the regexes in convertToUSBDeviceID match, and
        /// any failure yields an empty string, which that method turns into null.
        /// </summary>
        static private string getDeviceID(EventArrivedEventArgs e)
        {
            try
            {
                var targetInstance = e.NewEvent.Properties["TargetInstance"];
                System.Text.RegularExpressions.Match deviceIdMatch = System.Text.RegularExpressions.Regex.Match((String)((ManagementBaseObject)targetInstance.Value).GetPropertyValue("Dependent"), ".+DeviceID=\"(.+)\"");
                if (!deviceIdMatch.Success)
                {
                    return string.Empty;
                }
                return deviceIdMatch.Groups[1].Value.ToLower();
            }
            catch
            {
                return string.Empty;
            }

        }

        public WinUsb()
        {

        }
        /// <summary>
        /// Opens the LCD whose serial matches the given device and sets up its endpoints at once.
        /// </summary>
        public WinUsb(WinDevice winDevice) { Init(winDevice.SN); }
        public WinUsb(string sn)
        {
            Init(sn);
        }

        /// <summary>
        /// Also clears iTryNum, which Send clears as well on each successful write.
        /// </summary>
        public void SetStatus(bool isUp)
        {
            UsbState = isUp
                ? USBStatus.UP
                : USBStatus.DOWN;
            iTryNum = 0;
        }
        private USBStatus GetStatus()
        {
            return UsbState;
        }
        /// <summary>
        /// Always sets the LCD VID/PID, so this path is only for panels.
        /// </summary>
        public void Init(string sn)
        {
            Vid = LCDVid;
            Pid = LCDPid;
            SN = sn;
            Predicate<UsbRegistry> match = (UsbRegistry dev) => dev.Vid == LCDVid && dev.Pid == LCDPid && dev.DevicePath.Split('#')[2].ToUpper() == sn.ToUpper();
            CurUsbDevice = UsbDevice.OpenUsbDevice(match);
            // If no device matched, InitDev skips endpoint setup and the instance stays closed, so
            // isOk returns false.
            InitDev();
        }

        /// <summary>
        /// Lists LCDs without opening them and reports every one as UP. The serial is the last
        /// backslash segment of DeviceID, upper-cased, matching the form convertToUSBDeviceID gives
        /// WMI events.
        /// </summary>
        public static List<WinDeviceExt> GetAllDevice(Action<WinDevice> _GetDeviceChange)
        {
            StartWatch();
            GetDeviceChange = _GetDeviceChange;
            List<WinDeviceExt> winDeviceIDs = new List<WinDeviceExt>();
            if (UsbDevice.AllDevices.Count > 0)
            {
                Loger.Ins.Info($"UsbDevice.AllDevices.Count =" + UsbDevice.AllDevices.Count);
                foreach (object dev in UsbDevice.AllDevices)
                {
                    WinUsbRegistry usbRegistry = dev as WinUsbRegistry;
                    if (usbRegistry != null && usbRegistry.Pid == LCDPid && usbRegistry.Vid == LCDVid)
                    {
                        var ids = usbRegistry.DeviceID.Split('\\');
                        var sn = ids[ids.Length - 1];
                        WinDeviceExt device = new WinDeviceExt() { Vid = usbRegistry.Vid, Pid = usbRegistry.Pid, SN = sn.ToUpper(), Status = USBStatus.UP };
                        winDeviceIDs.Add(device);
                    }
                }
            }
            Loger.Ins.Info($"winDevices.Count =" + winDeviceIDs.Count);
            return winDeviceIDs;
        }
        /// <summary>
        /// Returns the cache once it is non-empty, and in that case the new callback is ignored. An
        /// empty result is not cached, so the next call enumerates again. Each new entry gets a
        /// WinUsb opened by serial, which also opens endpoints and sends a version query.
        /// </summary>
        public static List<WinDeviceExt> GetAllDev(Action<WinDevice> _GetDeviceChange)
        {
            if (AllDevices.Count > 0)
                return AllDevices;
            AllDevices = GetAllDevice(_GetDeviceChange);
            AllDevices.ForEach(winDevice =>
            {
                winDevice.WinUsb = new WinUsb(winDevice.SN);
            });
            return AllDevices;
        }
        /// <summary>
        /// Same enumeration as GetAllDevice, but it neither starts the watchers nor touches the
        /// callback or the cache.
        /// </summary>
        public List<WinDeviceExt> GetAllDeviceExt()
        {
            List<WinDeviceExt> winDeviceIDs = new List<WinDeviceExt>();
            if (UsbDevice.AllDevices.Count > 0)
            {
                foreach (object dev in UsbDevice.AllDevices)
                {
                    WinUsbRegistry usbRegistry = dev as WinUsbRegistry;
                    if (usbRegistry != null && usbRegistry.Pid == LCDPid && usbRegistry.Vid == LCDVid )
                    {
                        var ids = usbRegistry.DeviceID.Split('\\');
                        var sn = ids[ids.Length - 1];
                        WinDeviceExt device = new WinDeviceExt() { Vid = usbRegistry.Vid, Pid = usbRegistry.Pid, SN = sn.ToUpper(), Status = USBStatus.UP };
                        winDeviceIDs.Add(device);
                    }
                }
            }
            return winDeviceIDs;
        }

        /// <summary>
        /// Uses the first receiver entry that opens successfully; an entry that fails to open moves
        /// the search on to the next one. Returns null when none opens.
        /// </summary>
        public static WinUsb GetRFReciver()
        {

            if (UsbDevice.AllDevices.Count > 0)
            {
                foreach (object dev in UsbDevice.AllDevices)
                {
                    WinUsbRegistry usbRegistry = dev as WinUsbRegistry;

                    if (usbRegistry != null && usbRegistry.Pid == WinUsb.RFReceiverPid && usbRegistry.Vid == WinUsb.RFReceiverVid)
                    {
                        // The singleton is reused if it already exists; only its device and
                        // endpoints are replaced.
                        if (usbRegistry.Open(out UsbDevice winUsbDevice))
                        {
                            if (winUsbReciver == null)
                            {
                                winUsbReciver = new WinUsb();
                                winUsbReciver.Vid = WinUsb.RFReceiverVid;
                                winUsbReciver.Pid = WinUsb.RFReceiverPid;
                            }
                            winUsbReciver.CurUsbDevice = winUsbDevice;
                            winUsbReciver.InitRFDev();
                            return winUsbReciver;
                        }
                    }
                }
            }
            return null;
        }
        /// <summary>
        /// Mirrors GetRFReciver for the sender dongle and its singleton.
        /// </summary>
        public static WinUsb GetRFSender()
        {

            if (UsbDevice.AllDevices.Count > 0)
            {
                foreach (object dev in UsbDevice.AllDevices)
                {
                    WinUsbRegistry usbRegistry = dev as WinUsbRegistry;

                    if (usbRegistry != null && usbRegistry.Pid == WinUsb.RFSenderPid && usbRegistry.Vid == WinUsb.RFSenderVid)
                    {
                        if (usbRegistry.Open(out UsbDevice winUsbDevice))
                        {
                            if (winUsbSender == null)
                            {
                                winUsbSender = new WinUsb();
                                winUsbSender.Vid = WinUsb.RFSenderVid;
                                winUsbSender.Pid = WinUsb.RFSenderPid;
                            }
                            winUsbSender.CurUsbDevice = winUsbDevice;
                            winUsbSender.InitRFDev();
                            return winUsbSender;
                        }
                    }
                }
            }
            return null;
        }


        /// <summary>
        /// Opens endpoint 1 for writing and an interrupt reader with a 512-byte buffer. No
        /// DataReceived handler is attached, because RF traffic is read synchronously by RfRead.
        /// </summary>
        private void InitRFDev()
        {
            if (CurUsbDevice != null)
            {
                writer = CurUsbDevice.OpenEndpointWriter(LibUsbDotNet.Main.WriteEndpointID.Ep01);
                reader = CurUsbDevice.OpenEndpointReader(LibUsbDotNet.Main.ReadEndpointID.Ep01, 512, LibUsbDotNet.Main.EndpointType.Interrupt);
            }
        }
        private bool isInitRfDev = false;
        /// <summary>
        /// True only when a device exists and LibUsbDotNet reports it open.
        /// </summary>
        public bool isOk()
        {
            return !(CurUsbDevice == null || !CurUsbDevice.IsOpen);
        }
        /// <summary>
        /// The handler is attached before reading is enabled so that no early reply is missed.
        /// GetVer(null) then queries the version at once. If the reply arrives after GetVer's 1 ms
        /// wait, it stays queued and a later GetPosIndex can still decode it into Ver.
        /// </summary>
        private void InitDev()
        {
            if (CurUsbDevice != null)
            {
                writer = CurUsbDevice.OpenEndpointWriter(LibUsbDotNet.Main.WriteEndpointID.Ep01);
                reader = CurUsbDevice.OpenEndpointReader(LibUsbDotNet.Main.ReadEndpointID.Ep01, 512, LibUsbDotNet.Main.EndpointType.Interrupt);
                reader.DataReceived += OnRxEndPointData;
                reader.DataReceivedEnabled = true;
                GetVer(null);
            }
        }
        /// <summary>
        /// Filled on the reader's event thread and drained one buffer at a time by Read. Nothing is
        /// removed except by Read, so unread replies build up in arrival order.
        /// </summary>
        private ConcurrentQueue<byte[]> rxList = new ConcurrentQueue<byte[]>();
        private void OnRxEndPointData(object sender, EndpointDataEventArgs e)
        {
            try
            {
                rxList.Enqueue(e.Buffer);
            }
            catch { }

        }
        /// <summary>
        /// Event delivery is disabled and the handler detached before the reader is disposed, so no
        /// buffer is queued mid-dispose. The fields are nulled so that Send then returns
        /// WriterUnavailable instead of throwing. Exceptions are logged, not rethrown.
        /// </summary>
        public void CloseUSB()
        {
            try
            {
                lock (lockObj)
                {
                    if (reader != null)
                    {
                        reader.DataReceivedEnabled = false;
                        reader.DataReceived -= OnRxEndPointData;
                        reader.Dispose();
                        reader = null;
                    }
                    if (writer != null)
                    {
                        writer.Dispose();
                        writer = null;
                    }
                    if (CurUsbDevice != null)
                    {
                        CurUsbDevice.Close();
                        CurUsbDevice = null;
                    }
                }
            }
            catch (Exception e)
            {
                Loger.Ins.Error(e);
            }
        }

        /// <summary>
        /// Takes neither lock and detaches no handler, since RF readers never have one. Nulling
        /// CurUsbDevice makes the next RfSend or RfRead reopen the dongle through the static
        /// lookup.
        /// </summary>
        static private void CloseRFUsb(WinUsb usb)
        {
            try
            {
                if (usb.reader != null)
                {
                    usb.reader.Dispose();
                    usb.reader = null;
                }
                if (usb.writer != null)
                {
                    usb.writer.Dispose();
                    usb.writer = null;
                }
                if (usb.CurUsbDevice != null)
                {
                    usb.CurUsbDevice.Close();
                    usb.CurUsbDevice = null;
                }
            }
            catch (Exception e)
            {
                Loger.Ins.Error(e);
            }
        }


        private readonly object lockObj = new object();
        /// <summary>
        /// Null or empty input returns false without sending. The image flag sends the packet
        /// through CheckImg, which consumes one queued reply.
        /// </summary>
        public bool PushJpg(byte[] bytes)
        {
            lock (lockObj)
            {
                if (bytes != null && bytes.Length > 0)
                {
                    var ec = Send(CmdType.MSG_QREEN_CMD_RV0_JPG, bytes, true);
                    if (ec == LibUsbDotNet.Main.ErrorCode.Success)
                    {
                        return true;
                    }
                }
                return false;
            }
        }






        /// <summary>
        /// With no payload the packet is 512 bytes, just the encrypted header. A 3000-byte payload
        /// gives max(102400, 3512) = 102400 bytes, with the payload at 512..3511 and the rest zero;
        /// a 200000-byte payload gives 200512 bytes.
        /// </summary>
        public LibUsbDotNet.Main.ErrorCode Send(CmdType cmd, byte[] bytes = null, bool IsImg = false)
        {

            int len = 512;

            int rLen = 0;
            if (bytes != null)
            {
                len = Math.Max(102400, 512 + bytes.Length);
                rLen = bytes.Length;
            }
            byte[] buf = new byte[len];
            byte[] cmdBuf = GetBaseCmdBuf((byte)cmd, out long t);
            if (bytes != null)
            {
                // Payload length in big-endian order: 3000 = 0x00000BB8 is stored as 00 00 0B B8
                // in bytes 8 to 11.
                cmdBuf[8] = (byte)(rLen >> 24);
                cmdBuf[9] = (byte)((rLen & 0xff0000) >> 16);
                cmdBuf[10] = (byte)((rLen & 0xff00) >> 8);
                cmdBuf[11] = (byte)(rLen & 0xff);
                Buffer.BlockCopy(bytes, 0, buf, 512, bytes.Length);
            }
            try
            {
                // The 504-byte header encrypts to exactly 512 bytes, which fills the gap up to the
                // payload. Encrypt returns null on failure, so CopyTo then throws and this method
                // returns SendFailed.
                Encrypt(cmdBuf).CopyTo(buf, 0);
                return Send(buf, t, IsImg);
            }
            catch (Exception)
            {
                return SendFailed;
            }


        }

        /// <summary>
        /// Reopening goes through the static lookup, which refreshes this instance when it is the
        /// singleton. A failed write waits 500 ms and closes the matching singleton, so the next
        /// call starts from a fresh open. Returns the library code, or RfWriterUnavailable when no
        /// writer could be opened.
        /// </summary>
        public LibUsbDotNet.Main.ErrorCode RfSend(byte[] bytes)
        {
            if (CurUsbDevice == null)
            {
                if (Pid == RFReceiverPid)
                    WinUsb.GetRFReciver();
                else
                    WinUsb.GetRFSender();
            }
            if (writer == null || writer.EndpointInfo == null)
            {
                InitRFDev();
            }
            if (writer != null)
            {
                lock (_lock)
                {
                    // The write uses a 100 ms timeout, and the byte count actually sent is not
                    // checked.
                    ErrorCode ec = writer.Write(bytes, 100, out int txlen);
                    if (ec != LibUsbDotNet.Main.ErrorCode.Success)
                    {
                        System.Threading.Thread.Sleep(500);
                        //重置
                        if (Pid == RFReceiverPid)
                            WinUsb.CloseRFUsb(winUsbReciver);
                        else
                             CloseRFUsb(winUsbSender);
                    }
                    return ec;
                }
            }
            return RfWriterUnavailable;
        }
        /// <summary>
        /// Stale data is flushed before the read, so only bytes arriving after the call are
        /// returned. The result is null unless exactly read_len bytes arrived: asking for 64 and
        /// getting 32 returns null. A read error also closes the singleton after 500 ms.
        /// </summary>
        public byte[] RfRead(int read_len, int timeout = 100)
        {
            if (CurUsbDevice == null)
            {
                if (Pid == RFReceiverPid)
                {
                    System.Threading.Thread.Sleep(100);
                    WinUsb.GetRFReciver();
                }
                else
                {
                    System.Threading.Thread.Sleep(100);
                    WinUsb.GetRFSender();
                }
            }

            if (reader == null)
            {
                InitRFDev();
            }
            if (reader != null)
            {
                lock (_lock)
                {
                    byte[] buf = new byte[read_len];
                    reader.Flush();
                    reader.ReadBufferSize = read_len;

                    var ec = reader.Read(buf, timeout, out int rlen);
                    if (ec != LibUsbDotNet.Main.ErrorCode.Success)
                    {
                        System.Threading.Thread.Sleep(500);
                        if (Pid == RFReceiverPid)
                            WinUsb.CloseRFUsb(winUsbReciver);
                        else
                             CloseRFUsb(winUsbSender);

                    }
                    if (rlen != read_len)
                    {
                        return null;
                    }
                    return buf;
                }
            }
            return null;
        }

        /// <summary>
        /// read_len is not used. Returns the oldest queued reply, or null when the queue is empty
        /// or the reader has been closed.
        /// </summary>
        public byte[] Read(int read_len = 512)
        {
            if (reader != null)//读回来
            {
                if (rxList.Count == 0)
                {
                    return null;
                }
                rxList.TryDequeue(out byte[] buf);
                return buf;
            }
            return null;
        }

       
        /// <summary>
        /// The condition reads as (retries &gt; 30 and GroupIndex is 1 to 10) or retries &gt; 60,
        /// because &amp;&amp; binds tighter than ||. On write failures the counter is increased
        /// before the check, so with GroupIndex 3 the 31st consecutive failure reports offline and
        /// resets the counter to 0. UsbState is left unchanged when going offline.
        /// </summary>
        public LibUsbDotNet.Main.ErrorCode Send(byte[] bytes, long t, bool isImg = false)
        {
            try
            {
                if (writer == null || writer.IsDisposed)
                {

                    // On this path the check runs before the increment, so going offline takes one
                    // call more than on the write-failure path.
                    if (ConsecutiveRetries > 30 && GroupIndex > 0 && GroupIndex < 11 || ConsecutiveRetries > 60)
                    {
                        Loger.Ins.Error("device write error ，writer writer == null || writer.IsDisposed");
                        ConsecutiveRetries = 0;
                        _IsOnline = false;
                        IsOnline?.Invoke(false);
                        System.Threading.Thread.Sleep(50);
                    }
                    ConsecutiveRetries++;
                    return WriterUnavailable;
                }
                // The write uses a 50 ms timeout. t matters only to the image check below.
                ErrorCode ec = writer.Write(bytes, 50, out int txlen);
                if (ec != LibUsbDotNet.Main.ErrorCode.Success)
                {
                    ConsecutiveRetries++;
                    if (ConsecutiveRetries > 30 && GroupIndex > 0 && GroupIndex < 11 || ConsecutiveRetries > 60)
                    {
                        ConsecutiveRetries = 0;
                        _IsOnline = false;
                        IsOnline?.Invoke(false);
                        Loger.Ins.Error($"device write error ，ec={ec}");
                        System.Threading.Thread.Sleep(50);
                    }
                }
                else
                {
                    // IsOnline(true) is raised only when the device was offline, not on every
                    // success.
                    if (!_IsOnline)
                    {
                        _IsOnline = true;
                        UsbState = USBStatus.UP;
                        IsOnline?.Invoke(true);
                    }
                    ConsecutiveRetries = 0;
                    iTryNum = 0;
                }
                // The image acknowledgement step runs only after a successful write.
                if (isImg && ec == LibUsbDotNet.Main.ErrorCode.Success)
                {
                    return CheckImg(bytes, t);
                }
                return ec;
            }
            catch (Exception ex)
            {
                Loger.Ins.Error(ex);
                return SendFailed;
            }

        }

        /// <summary>
        /// Shared by the writer-missing and write-failure paths, and reset on success or when
        /// offline is reported.
        /// </summary>
        private int ConsecutiveRetries = 0;
        private int iTryNum = 0;
        /// <summary>
        /// Takes one queued reply, if any, and returns Success whatever it contains, including when
        /// nothing is queued.
        /// </summary>
        private LibUsbDotNet.Main.ErrorCode CheckImg(byte[] bytes, long t)
        {
            Read(512);
            return LibUsbDotNet.Main.ErrorCode.Success;
        }

        /// <summary>
        /// Closes and reopens the device by serial before resending the same packet. A count of
        /// zero or less returns SendFailed without touching the device.
        /// </summary>
        private LibUsbDotNet.Main.ErrorCode TrySendAgain(byte[] bytes, int TrySendNum)
        {
            if (TrySendNum > 0)
            {
                TrySendNum--;
                CloseUSB();
                Init(SN);
                System.Threading.Thread.Sleep(2);
                var ret = Send(bytes, TrySendNum);
                Console.WriteLine($"TrySendAgain=>{ret}");
                return ret;
            }
            return SendFailed;
        }



        /// <summary>
        /// Sends only the 512-byte encrypted header, with the parameter in byte 8. For example,
        /// SetFrameRate(30) puts 0x1E there. Returns true only on Success.
        /// </summary>
        public bool Send(CmdType cmdType, byte b)
        {
            byte[] rWriteBuf = GetBaseCmdBuf((byte)cmdType, out long t);
            rWriteBuf[8] = b;
            byte[] buf = Encrypt(rWriteBuf);
            return Send(buf, t) == LibUsbDotNet.Main.ErrorCode.Success;
        }

        /// <summary>
        /// 时间戳 ms
        /// </summary>
        public long GetTimeStamp()
        {
            // Measures milliseconds from midnight of the day before this instance was created,
            // using UtcNow against that date. A clock 25 hours past that base gives 90,000,000 ms.
            return Convert.ToInt64((DateTime.UtcNow - appStartTime).TotalMilliseconds);
        }

        private DateTime appStartTime = DateTime.Today.AddDays(-1);
        /// <summary>
        /// 获取标准的数据包序列
        /// </summary>
        /// <param name="cmd"></param>
        /// <returns></returns>
        private byte[] GetBaseCmdBuf(byte cmd, out long t)
        {
            // Byte 0 holds the command, bytes 2 and 3 fixed markers, and bytes 4 to 7 the
            // timestamp; command-specific fields start at byte 8 and the rest stays zero. The size
            // 504 is chosen so that padded encryption yields exactly 512 bytes.
            byte[] rWriteBuf = new byte[504];
            rWriteBuf[0x00] = cmd;
            rWriteBuf[0x02] = 0x1a;
            rWriteBuf[0x03] = 0x6d;
            t = GetTimeStamp();
            // Only the first four BitConverter bytes are kept, which are the low-order bytes on
            // little-endian hardware, so the value wraps after about 49.7 days from the base.
            Array.Copy(BitConverter.GetBytes(t), 0, rWriteBuf, 4, 4);
            return rWriteBuf;
        }



        /// <summary>
        /// Uses a fixed 8-byte key, which the overload below also uses as the IV.
        /// </summary>
        private byte[] Encrypt(byte[] content)
        {
            return Encrypt(new byte[] { 0x4B, 0x45, 0x59, 0x5F, 0x48, 0x45, 0x52, 0x45 }, content);
        }

        /// <summary>
        /// DES加密
        /// </summary>
        /// <param name="key"></param>
        /// <param name="inputByteArray"></param>
        /// <returns></returns>
        private static byte[] Encrypt(byte[] key, byte[] inputByteArray)
        {
            // CBC with the provider's default PKCS7 padding adds a full 8-byte block to input that
            // is already a multiple of 8, so 504 bytes become 512. Any exception is swallowed and
            // null is returned.
            byte[] result = null;
            try
            {
                DESCryptoServiceProvider des = new DESCryptoServiceProvider();
                des.Mode = CipherMode.CBC;
                des.Key = key;
                des.IV = key;
                MemoryStream mStream = new MemoryStream();
                CryptoStream cStream = new CryptoStream(mStream, des.CreateEncryptor(), CryptoStreamMode.Write);
                cStream.Write(inputByteArray, 0, inputByteArray.Length);
                cStream.FlushFinalBlock();
                result = mStream.ToArray();
            }
            catch (System.Exception)
            {

            }
            return result;
        }

        #region 重要方法

        /// <summary>
        /// Uploads the file to a fixed path on the device and then sends the reboot command.
        /// </summary>
        public bool FirmwareUpdate(string filePath)
        {
            return UpdateFile(filePath, "/usr/data/update.app");
        }
        /// <summary>
        /// Loads the embedded resource named after the version: for example, curVer 12 gives
        /// "UpdateLCDFW.slv3_12". A missing resource returns false without sending anything.
        /// </summary>
        public bool FirmwareUpdate(int curVer)
        {
            var assembly = Assembly.GetExecutingAssembly();
            using (var stream = assembly.GetManifestResourceStream($"UpdateLCDFW.slv3_{curVer}"))
            {
                if (stream != null)
                    return UpdateFile(stream, "/usr/data/update.app");
            }
            return false;
        }
        /// <summary>
        /// Sends the whole file as one packet behind the header. A file over 102400 - 512 bytes
        /// grows the buffer instead. Any exception (missing file, or a path over 488 characters,
        /// which overflows the header) closes the device and returns false.
        /// </summary>
        public bool UpdateFile(string filePath, string targetFile)
        {
            lock (lockObj)
            {

                byte[] readBuf = new byte[102400];
                try
                {
                    int writeLen;
                    using (var fs = File.OpenRead(filePath))
                    {
                        // A 150000-byte file grows the buffer to 150512 bytes and lands at offset
                        // 512.
                        Array.Resize(ref readBuf, Math.Max(readBuf.Length, 512 + (int)fs.Length));
                        writeLen = fs.Read(readBuf, 512, (int)fs.Length);
                    }
                    byte[] cmdBuf = GetBaseCmdBuf((byte)CmdType.MSG_QERRN_CMD_RV0_FILE_START, out long t);
                    // Path length in big-endian order: "/usr/data/update.app" is 20 characters,
                    // stored as 00 00 00 14.
                    cmdBuf[8] = (byte)((targetFile.Length >> 24) & 0xff);
                    cmdBuf[9] = (byte)((targetFile.Length >> 16) & 0xff);
                    cmdBuf[10] = (byte)((targetFile.Length >> 8) & 0xff);
                    cmdBuf[11] = (byte)(targetFile.Length & 0xff);

                    // The file length is written the same way: 150000 = 0x000249F0. This uses the
                    // byte count actually read, not the stream length.
                    cmdBuf[12] = (byte)((writeLen >> 24) & 0xff);
                    cmdBuf[13] = (byte)((writeLen >> 16) & 0xff);
                    cmdBuf[14] = (byte)((writeLen >> 8) & 0xff);
                    cmdBuf[15] = (byte)(writeLen & 0xff);


                    byte[] pathBytes = Encoding.ASCII.GetBytes(targetFile);
                    Array.Copy(pathBytes, 0, cmdBuf, 16, pathBytes.Length);
                    this.Encrypt(cmdBuf).CopyTo(readBuf, 0);
                    // Success leads into Reboot, which closes the device, so Init must run again
                    // before this instance is used.
                    if (Send(readBuf, t) == ErrorCode.Success)
                    {
                        return Reboot();
                    }
                    else
                    {
                        return false;
                    }
                }
                catch (Exception ex)
                {
                    CloseUSB();
                    Loger.Ins.Error(ex);
                    return false;
                }
            }
        }

        /// <summary>
        /// Reads from the stream's current position. A stream already advanced therefore yields a
        /// smaller writeLen, and that smaller value is what goes in the header.
        /// </summary>
        public bool UpdateFile(Stream fs, string targetFile)
        {
            lock (lockObj)
            {

                byte[] readBuf = new byte[102400];
                try
                {
                    Array.Resize(ref readBuf, Math.Max(readBuf.Length, 512 + (int)fs.Length));
                    int writeLen = fs.Read(readBuf, 512, (int)fs.Length);
                    byte[] cmdBuf = GetBaseCmdBuf((byte)CmdType.MSG_QERRN_CMD_RV0_FILE_START, out long t);
                    cmdBuf[8] = (byte)((targetFile.Length >> 24) & 0xff);
                    cmdBuf[9] = (byte)((targetFile.Length >> 16) & 0xff);
                    cmdBuf[10] = (byte)((targetFile.Length >> 8) & 0xff);
                    cmdBuf[11] = (byte)(targetFile.Length & 0xff);

                    cmdBuf[12] = (byte)((writeLen >> 24) & 0xff);
                    cmdBuf[13] = (byte)((writeLen >> 16) & 0xff);
                    cmdBuf[14] = (byte)((writeLen >> 8) & 0xff);
                    cmdBuf[15] = (byte)(writeLen & 0xff);


                    byte[] pathBytes = Encoding.ASCII.GetBytes(targetFile);
                    Array.Copy(pathBytes, 0, cmdBuf, 16, pathBytes.Length);
                    this.Encrypt(cmdBuf).CopyTo(readBuf, 0);
                    if (Send(readBuf, t) == ErrorCode.Success)
                    {
                        return Reboot();
                    }
                    else
                    {
                        return false;
                    }
                }
                catch (Exception ex)
                {
                    CloseUSB();
                    Loger.Ins.Error(ex);
                    return false;
                }
            }
        }
        /// <summary>
        /// Monitor locks are re-entrant, so UpdateFile can call this while already holding lockObj.
        /// The device stays open if the command fails.
        /// </summary>
        internal bool Reboot()
        {
            lock (lockObj)
            {
                var ret = Send(CmdType.MSG_QERRN_CMD_RV0_MCU_UPDATE) == LibUsbDotNet.Main.ErrorCode.Success;
                if (ret)
                {
                    CloseUSB();
                }
                return ret;
            }
        }
        /// <summary>
        /// Stores the callback, sends the query and, after a 1 ms wait, takes one queued reply. A
        /// base-information reply has bytes 8 to 39 decoded as UTF-8 with trailing NULs trimmed
        /// into Ver. Any other reply is consumed and discarded, and the callback is not invoked
        /// when nothing is queued.
        /// </summary>
        public void GetVer(Action<string> act)
        {
            lock (lockObj)
            {
                GetVerAct = act;
                Send(CmdType.MSG_QERRN_CMD_BASE_INFORMATION);
                System.Threading.Thread.Sleep(1);
                var buf = Read();
                if (buf != null)
                {
                    if (buf[0] == (byte)CmdType.MSG_QERRN_CMD_BASE_INFORMATION)
                    {
                        // 32 bytes are copied into a 40-byte array; the 8 extra zero bytes are
                        // removed by TrimEnd.
                        byte[] newBuf = new byte[40];
                        Array.Copy(buf, 8, newBuf, 0, 32);
                        var getStr = Encoding.UTF8.GetString(newBuf);
                        getStr = getStr.TrimEnd('\0');
                        Ver = getStr;
                        GetVerAct?.Invoke(getStr);
                    }

                }
            }
        }

        public bool SetFrameRate(byte FrameRate)
        {
            return
              Send(CmdType.MSG_QERRN_CMD_FRAME_RATE, FrameRate);
        }

        /// <summary>
        /// Runs the same exchange as GetVer without taking lockObj and without invoking the
        /// callback. Returns an empty string when the send fails, when no reply is queued, or when
        /// the reply is of another type.
        /// </summary>
        public string SendHeartBeat()
        {
            if (Send(CmdType.MSG_QERRN_CMD_BASE_INFORMATION) == LibUsbDotNet.Main.ErrorCode.Success)
            {
                System.Threading.Thread.Sleep(1);
                var buf = Read();
                if (buf != null)
                {
                    if (buf[0] == (byte)CmdType.MSG_QERRN_CMD_BASE_INFORMATION)
                    {
                        byte[] newBuf = new byte[40];
                        Array.Copy(buf, 8, newBuf, 0, 32);
                        var getStr = Encoding.UTF8.GetString(newBuf);
                        getStr = getStr.TrimEnd('\0');
                        Ver = getStr;
                        return getStr;
                    }

                }
                return "";
            }
            else
            {
                return "";
            }
        }

        /// <summary>
        /// Returns {GroupIndex, PosIndex}, where GroupIndex comes from byte 8 of the reply and
        /// PosIndex is the value already held; every failure returns {0, 0}. A new GroupIndex also
        /// changes Send's offline threshold.
        /// </summary>
        internal int[] GetPosIndex()
        {
            lock (lockObj)
            {
                if (Send(CmdType.MSG_LCD_CMD_ROTATE_SWITCHER_V2) != LibUsbDotNet.Main.ErrorCode.Success)
                {
                    return new int[2];
                }

                System.Threading.Thread.Sleep(1);
                var buf = Read();
                if (buf != null)
                {
                    if (buf[0] == (byte)CmdType.MSG_LCD_CMD_ROTATE_SWITCHER_V2)
                    {
                        GroupIndex = buf[8];
                        return new int[] { GroupIndex, PosIndex };
                    }
                    else if (buf[0] == (byte)CmdType.MSG_QERRN_CMD_BASE_INFORMATION)
                    {
                        byte[] newBuf = new byte[40];
                        Array.Copy(buf, 8, newBuf, 0, 32);
                        var getStr = Encoding.UTF8.GetString(newBuf);
                        getStr = getStr.TrimEnd('\0');
                        Ver = getStr;
                        GetVerAct?.Invoke(getStr);
                    }
                }
                return new int[2];
            }
        }
        #endregion
    }
}
