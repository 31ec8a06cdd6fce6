namespace ZALVIRIO.SCADC.MonitorCommon.Enum
{
    /// <summary>
    /// IOT平台下发指令类型
    /// </summary>
    public enum IOTCooperateType
    {
        /// <summary>固件升级</summary>
        FirmwareUpgrade
    }
}
