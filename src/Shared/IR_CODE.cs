namespace Shared
{
    /// <summary>
    /// Codes read through RM_IR_COMMAND. The EE_ members are also written as cell ids, so each
    /// carries the value of the STORAGE_CELL_ID_TX cell it names; IR_DEVICE_REGION has a code of
    /// its own outside the cell ids.
    /// </summary>
    public enum IR_CODE
    {
        EE_FIXED_FREQUENCY_ON_OFF_ADDR = (int)STORAGE_CELL_ID_TX.RF_FREQ,
        EE_BANDWIDTH_ADDR = (int)STORAGE_CELL_ID_TX.CHANNEL_BANDWIDTH_MODE,
        EE_SBUS_RATE_ADDR = (int)STORAGE_CELL_ID_TX.SBUS_RATE_USEC,
        EE_DEVICE_SUBREGION = (int)STORAGE_CELL_ID_TX.SUB_REGION,
        IR_DEVICE_SUBREGION = (int)STORAGE_CELL_ID_TX.SUB_REGION,
        EE_FAIL_SAFE_TIMEOUT = (int)STORAGE_CELL_ID_TX.SBUS_FAILSAFE_TIMEOUT_SEC,
        EE_FAIL_SAFE_CHANNELS_UPDATE = (int)STORAGE_CELL_ID_TX.SBUS_FAILSAFE_CH_UPDATE_TYPE,
        EE_FAIL_SAFE_CHANNELS = (int)STORAGE_CELL_ID_TX.SBUS_FAILSAFE_CHANNELS_DATA,
        IR_DEVICE_REGION = 0x400,
    }
}
