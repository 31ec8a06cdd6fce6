namespace ZALVIRIO.SCADC.MonitorCommon.Enum
{
    /// <summary>
    /// 升级包下载状态
    /// </summary>
    public enum DownloadStatus
    {
        /// <summary>下载中</summary>
        Downloading = 0,
        /// <summary>下载完成，MD5校验通过</summary>
        Downloaded = 1,
        /// <summary>下载失败或MD5不符</summary>
        Failed = 2
    }
}
