/*
 * Declares the store of package download records keyed by MD5. IotController reads it to reuse a
 * verified download and updates it when a download succeeds or fails.
 */
using ZALVIRIO.SCADC.MonitorCommon.Enum;
using ZALVIRIO.SCADC.MonitorCommon.Models;
using System.Collections.Generic;

namespace ZALVIRIO.SCADC.MonitorCommon.Interface
{
    /// <summary>
    /// 升级包下载记录服务
    /// </summary>
    public interface IUpdateService
    {
        List<DownLoadFileInfo> GetDownloadPackageInfos();

        void AddDownloadPackage(DownLoadFileInfo downLoadFileInfo);

        void EditDownloadPackage(string md5, string fileName, DownloadStatus status);

        DownLoadFileInfo GetDownLoadFileByMd5(string md5);

        int GetWebApiPort(string processDir);
    }
}
