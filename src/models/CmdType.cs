namespace UpdateLCDFW.models
{
    /// <summary>
    /// Commands sent to the LCD panel in byte 0 of the packet header.
    /// </summary>
    public enum CmdType : byte
    {
        MSG_QERRN_CMD_BASE_INFORMATION = 1,
        MSG_QERRN_CMD_FRAME_RATE = 2,
        MSG_QERRN_CMD_RV0_FILE_START = 3,
        MSG_QERRN_CMD_RV0_MCU_UPDATE = 4,
        MSG_QREEN_CMD_RV0_JPG = 5,
        MSG_LCD_CMD_ROTATE_SWITCHER_V2 = 6
    }
}
