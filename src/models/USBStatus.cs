/*
 * Plug state of a USB device: up, down or removed.
 */
namespace UpdateLCDFW.models
{
    public enum USBStatus
    {
        UP,
        DOWN,
        REMOVED
    }
}
