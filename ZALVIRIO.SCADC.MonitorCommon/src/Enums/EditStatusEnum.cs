namespace ZALVIRIO.SCADC.MonitorCommon.Enums
{
    /// <summary>
    /// 进程编辑状态，值由 MELLARIAMonitor.MonitorMELLARIA 与 RegisterInfo.IsEnableStr 读取
    /// </summary>
    public enum EditStatusEnum
    {
        /// <summary>停用</summary>
        Disable = -1,
        /// <summary>新建</summary>
        New = 0,
        /// <summary>启用</summary>
        Normal = 1,
        /// <summary>删除</summary>
        Delete = 2,
        /// <summary>编辑（重启）</summary>
        Edit = 3
    }
}
