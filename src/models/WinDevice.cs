namespace UpdateLCDFW.models
{
    /// <summary>
    /// A USB device seen by WinUsb: its vendor and product ids, serial and plug state.
    /// </summary>
    public class WinDevice
    {
        public int Vid { get; set; }
        public int Pid { get; set; }
        public string SN { get; set; }
        public USBStatus Status { get; set; }
    }

    /// <summary>
    /// A found LCD panel with the WinUsb that talks to it (GetAllDev sets it).
    /// </summary>
    public class WinDeviceExt : WinDevice
    {
        public WinUsb WinUsb { get; set; }
    }
}
