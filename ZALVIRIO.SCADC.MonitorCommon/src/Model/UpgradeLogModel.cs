using System;

namespace ZALVIRIO.SCADC.MonitorCommon.Model
{
    /// <summary>
    /// 升级日志
    /// </summary>
    public class UpgradeLogModel
    {
        /// <summary>
        /// 升级源文件
        /// </summary>
        public string SourcePath { get; set; }
        /// <summary>
        /// 升级文件备份路径
        /// </summary>
        public string BackupPath { get; set; }
        /// <summary>
        /// 升级时间
        /// </summary>
        public DateTime UpgradeTime { get; set; }
        /// <summary>
        /// 升级结果
        /// </summary>
        public bool UpgradeResult { get; set; }
        /// <summary>
        /// 备注
        /// </summary>
        public string Remark { get; set; }

    }
}
