using System;

namespace ZALVIRIO.SCADC.MonitorCommon.Models
{
    /// <summary>
    /// Monitor thresholds and options; the values are decimals, not fractions of 1.
    /// </summary>
    public class MonitorConfig
    {
        /// <summary>
        /// CPU最高使用率
        /// </summary>
        public decimal CpuUpperLimit { get; set; }
        /// <summary>
        /// 绘图软件（工作设置的）最高使用率
        /// </summary>
        public decimal WorkSettingUpperLimit { get; set; }
        /// <summary>
        /// 心跳时间
        /// </summary>
        public int Beat { get; set; }
        /// <summary>
        /// 是否可以启动多个进程
        /// </summary>
        public bool EnableMultiProcess { get; set; }
        /// <summary>
        /// 版本
        /// </summary>
        public string Version { get; set; }
        /// <summary>
        /// 环境（MELLARIA11或iotAPI）
        /// </summary>
        public bool IsMELLARIA11 { get; set; }
    }
}
