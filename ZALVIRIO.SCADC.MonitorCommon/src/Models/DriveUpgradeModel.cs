/*
 * Applies a driver upgrade and records the outcome. Update looks among the registered processes
 * for the one whose path matches SourcePath with "/DriveUpdateTemp" removed, disables it, and
 * moves every top-level file of SourcePath into TargetPath. It then re-enables the process in a
 * finally block and writes an IOTResponseModel as JSON to a file named "response" under
 * UpdateResPath. A failure, either overall or for a single file, sets the report's code to "400"
 * and stores the error text.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog.Fluent;
using ZALVIRIO.SCADC.MonitorCommon.Helper;
using ZALVIRIO.SCADC.MonitorCommon.Interface;
using System;
using System.IO;
using System.Threading.Tasks;

namespace ZALVIRIO.SCADC.MonitorCommon.Models
{
    public class DriveUpgradeModel
    {
        public int ProcessId { get; set; }
        public string SourcePath { get; set; }
        public string TargetPath { get; set; }
        public string UpdateResPath { get; set; }
        public string Reporter { get; set; }
        public string RequestID { get; set; }

        public void Update(IRegisterService registerService)
        {
            Task.Delay(1000).Wait();
            RegisterInfo registerInfo = null;
            // The report starts with code 201 and progress 100; any failure, a single file's
            // copy included, changes it to 400.
            IOTResponseModel ackResult = new IOTResponseModel(Reporter, RequestID, process: 100, code:"201" ,
                funType: "DriveUpgradeAck");
            try
            {
                var all = registerService.GetAllRegisterInfos();
                // Backslashes become forward slashes first, so the "/DriveUpdateTemp" match works
                // for Windows paths: "D:\Drv\A\DriveUpdateTemp" becomes "D:/Drv/A". Replace
                // removes every occurrence of the segment, not only a trailing one.
                var targetPath = SourcePath.Replace("\\", "/").Replace("/DriveUpdateTemp", "");
                NLogHelper.Info("驱动升级路径：" + targetPath);
                foreach (var item in all)
                {
                    NLogHelper.Info($"item path:{item.ProcessPath} pid:{item.ProcessId}");
                    // A registration with a null ProcessPath compares as null and never matches.
                    // The break keeps the first match when several registrations share a path.
                    if (targetPath == item.ProcessPath?.Replace("\\","/"))
                    {
                        registerInfo = item;
                        NLogHelper.Info("找到驱动升级进程：" + JsonConvert.SerializeObject(item));
                        break;
                    }
                }
                if (registerInfo != null)
                {
                    // The process is disabled by Id before any file is touched. The finally block
                    // below turns it back on, even when copying fails.
                    registerService.DisableProcessInfos(new string[] { registerInfo.Id });
                }
                else
                {
                    // Without a match the upgrade still goes ahead, and no process is disabled or
                    // re-enabled.
                    NLogHelper.Info($"未找到驱动升级进程：{ProcessId} path:{SourcePath}");
                }

                Task.Delay(5000).Wait();
                // Only files directly in SourcePath are handled; subfolders are not copied. A
                // missing SourcePath throws here and is reported by the outer catch as a 400.
                var files = Directory.GetFiles(SourcePath);
                if (files != null)
                {
                    foreach (var file in files)
                    {
                        try
                        {
                            var fileName = Path.GetFileName(file);
                            var targetFile = Path.Combine(TargetPath, fileName);
                            // Each file is overwritten in the target, then removed from the
                            // source. A failed file turns the report to 400; the other files are
                            // still copied.
                            File.Copy(file, targetFile, true);
                            NLogHelper.Info("升级驱动：" + targetFile);
                            File.Delete(file);
                        }
                        catch (Exception ex)
                        {
                            string errMsg = $"驱动升级{file}失败：{ex}";
                            NLogHelper.Error(errMsg);
                            // Params is a JObject, so the string is stored as a JValue and
                            // replaces the "201" set by the constructor.
                            ackResult.Data.Params["code"] = "400";
                            ackResult.Data.Params["error"] = errMsg;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                string errMsg = $"驱动升级{RequestID} {SourcePath}失败：{ex}";
                NLogHelper.Error(errMsg);
                ackResult.Data.Params["code"] = "400";
                ackResult.Data.Params["error"] = errMsg;
            }
            finally
            {
                // registerInfo is still null if the lookup failed or found nothing, so nothing is
                // re-enabled in that case.
                if (registerInfo != null)
                {
                    registerService.EnableProcessInfos(new string[] { registerInfo.Id });
                }
            }

            // This runs after the try/finally whatever the outcome, so a response file is written
            // for both success and failure. Each run overwrites the previous file.
            if (!Directory.Exists(UpdateResPath))
            {
                Directory.CreateDirectory(UpdateResPath);
            }
            File.WriteAllText(Path.Combine(UpdateResPath, "response"), JsonConvert.SerializeObject(ackResult));
        }
    }
}
