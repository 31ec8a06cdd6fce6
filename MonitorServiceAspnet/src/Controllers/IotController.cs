/*
 * Exposes a GET endpoint that upgrades a program directory from a zip package. It checks the
 * directory and takes the package from a local path, or else downloads it and checks its MD5. It
 * then stops the MELLARIARun process running from that directory, backs up the files the package
 * will replace, extracts the package over the directory and starts the runtime again. Downloads
 * are tracked through IUpdateService by MD5, so a package already downloaded and verified is
 * reused. Any failure is logged and returned as an ApiResult with IsSuccess false and the
 * exception message, not as an HTTP error.
 */
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using System.IO.Compression;
using ZALVIRIO.SCADC.MonitorCommon;
using ZALVIRIO.SCADC.MonitorCommon.Enum;
using ZALVIRIO.SCADC.MonitorCommon.Helper;
using ZALVIRIO.SCADC.MonitorCommon.Interface;
using ZALVIRIO.SCADC.MonitorCommon.Models;
using ZALVIRIO.SCADC.MonitorCommon.UI;

namespace MonitorService.Controllers
{
    /// <summary>
    /// IOT升级
    /// </summary>
    [ApiController]
    [Route("[controller]")]
    public class IotController : ControllerBase
    {
        private readonly IUpdateService _updateService;
        private readonly IOSCommand osCommand = BaseCommand.GetOSCommand();

        public IotController(IUpdateService updateService)
        {
            _updateService = updateService;
        }

        /// <summary>
        /// 用升级包（本地路径，或下载地址+MD5）升级SMDC程序目录：停止运行时、备份、解压、启动运行时
        /// </summary>
        /// <param name="programPath">SMDC程序目录</param>
        /// <param name="processId">请求方的进程Id，仅记录日志</param>
        [HttpGet("Upgrade")]
        public ApiResult Upgrade(string programPath, int processId, string packagePath = null, string downloadUrl = null, string md5 = null, string requestId = null)
        {
            try
            {
                // The directory is checked before anything is downloaded or stopped, so a bad path
                // returns an error with the runtime left running.
                if (string.IsNullOrWhiteSpace(programPath) || !Directory.Exists(programPath))
                {
                    throw new Exception($"程序目录不存在：{programPath}");
                }
                // A local packagePath takes precedence; downloadUrl and md5 are used only when it
                // is null, empty or whitespace.
                if (string.IsNullOrWhiteSpace(packagePath))
                {
                    packagePath = DownloadPackage(downloadUrl, md5);
                }
                NLogHelper.Info($"开始升级{programPath}，升级包：{packagePath}，请求Id：{requestId}，进程Id：{processId}");

                osCommand.StopProcess("MELLARIARun", programPath);
                var helper = new UpgradeHelper(programPath);
                using (var zip = ZipFile.OpenRead(packagePath))
                {
                    // Entries with an empty Name are folder entries. Only bare file names are
                    // passed, so an entry Modules/urlUp.dll backs up every urlUp.dll under
                    // programPath. The zip is closed here before UpdateProcessByPackage opens it
                    // again.
                    helper.BackupFile(zip.Entries.Where(t => !string.IsNullOrEmpty(t.Name)).Select(t => t.Name).ToList());
                }
                helper.UpdateProcessByPackage(packagePath);
                // Reached only when every step above succeeded; an exception after StopProcess
                // leaves the runtime stopped.
                osCommand.StartProcess(Path.Combine(programPath, "MELLARIARun"));
                return new ApiResult() { IsSuccess = true, Msg = "升级成功" };
            }
            catch (Exception ex)
            {
                NLogHelper.Error($"升级{programPath}失败：{ex}");
                return new ApiResult() { IsSuccess = false, Msg = ex.Message };
            }
        }

        /// <summary>
        /// 下载升级包到DownLoadPackages并校验MD5，下载记录写入DownloadPackageLogs.json
        /// </summary>
        private string DownloadPackage(string downloadUrl, string md5)
        {
            // Both values are needed because the MD5 is also the key of the download record.
            if (string.IsNullOrWhiteSpace(downloadUrl) || string.IsNullOrWhiteSpace(md5))
            {
                throw new Exception("升级包路径或下载地址、MD5必填");
            }
            var dir = Path.Combine(Environment.CurrentDirectory, "DownLoadPackages");
            var record = _updateService.GetDownLoadFileByMd5(md5);
            // Reuse needs all three: a record for this MD5, status Downloaded, and the file still
            // on disk. A Failed or Downloading record, or a deleted file, leads to a new download.
            if (record != null && record.DownloadStatus == DownloadStatus.Downloaded && System.IO.File.Exists(Path.Combine(dir, record.FileName)))
            {
                return Path.Combine(dir, record.FileName);
            }

            Directory.CreateDirectory(dir);
            var fileName = Path.GetFileName(new Uri(downloadUrl).LocalPath);
            fileName = string.IsNullOrWhiteSpace(fileName) ? md5 + ".zip" : fileName;
            var filePath = Path.Combine(dir, fileName);
            // A record is added only the first time an MD5 is seen; on a retry only its status
            // changes below.
            if (record == null)
            {
                _updateService.AddDownloadPackage(new DownLoadFileInfo { DownloadUrl = downloadUrl, FileName = fileName, MD5 = md5, DownloadStatus = DownloadStatus.Downloading, DownloadTime = DateTime.Now });
            }
            try
            {
                using (var client = new HttpClient())
                {
                    System.IO.File.WriteAllBytes(filePath, client.GetByteArrayAsync(downloadUrl).GetAwaiter().GetResult());
                }
                var fileMd5 = CommonHelper.GetMD5HashFromFile(filePath);
                // The comparison ignores case. On a mismatch the file is deleted so that it is
                // never reused.
                if (!string.Equals(fileMd5, md5, StringComparison.OrdinalIgnoreCase))
                {
                    System.IO.File.Delete(filePath);
                    throw new Exception($"升级包MD5校验失败，文件MD5：{fileMd5}，要求MD5：{md5}");
                }
                _updateService.EditDownloadPackage(md5, fileName, DownloadStatus.Downloaded);
                return filePath;
            }
            catch (Exception)
            {
                // A download error or an MD5 mismatch marks the record Failed and rethrows, so
                // Upgrade returns the message.
                _updateService.EditDownloadPackage(md5, fileName, DownloadStatus.Failed);
                throw;
            }
            finally
            {
                // Runs on success and on failure alike, rewriting the log with the full record
                // list.
                System.IO.File.WriteAllText(Path.Combine(Environment.CurrentDirectory, "DownloadPackageLogs.json"), JsonConvert.SerializeObject(_updateService.GetDownloadPackageInfos()));
            }
        }
    }
}
