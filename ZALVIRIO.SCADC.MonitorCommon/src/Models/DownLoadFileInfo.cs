using Newtonsoft.Json;
using ZALVIRIO.SCADC.MonitorCommon.Enum;
using System;

namespace ZALVIRIO.SCADC.MonitorCommon.Models
{
    /// <summary>
    /// One record of a downloaded update package; the MD5 is the key UpdateService stores it under.
    /// </summary>
    public class DownLoadFileInfo
    {
        /// <summary>
        /// 下载Url
        /// </summary>
        public string DownloadUrl { get; set; }

        /// <summary>
        /// A public field, not a property, so Json.NET writes it out as an empty object.
        /// </summary>
        public object Lockobj = new object();

        /// <summary>
        /// 文件名
        /// </summary>
        public string FileName { get; set; }

        /// <summary>
        /// 文件 md5
        /// </summary>
        public string MD5 { get; set; }

        /// <summary>
        /// 下载状态
        /// </summary>
        public DownloadStatus DownloadStatus { get; set; }

        public DateTime DownloadTime { get; set; }
    }
}
