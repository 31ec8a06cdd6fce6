namespace ZALVIRIO.SCADC.MonitorCommon.Models
{
    /// <summary>
    /// 程序进程信息
    /// </summary>
    public class ProcessInfo
    {
        /// <summary>
        /// 进程Id
        /// </summary>
        public int ProcessId { get; set; }
        /// <summary>
        /// 进程路径
        /// </summary>
        public string ProcessPath { get; set; }
        /// <summary>
        /// 进程名称
        /// </summary>
        public string ProcessName { get; set; }


    }
}
