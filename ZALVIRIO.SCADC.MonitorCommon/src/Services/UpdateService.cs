/*
 * Keeps download-package records in memory, keyed by MD5. The table is seeded once at construction
 * from DownloadPackageLogs.json in the process's current directory. Lookups either scan a snapshot
 * list or use the dictionary key, and edits change the stored record objects in place. The service
 * also resolves a project path and WebApi port from a process directory using the same files as
 * RegisterInfo, except that port errors are thrown to the caller rather than replaced by a
 * default.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog.Fluent;
using ZALVIRIO.SCADC.MonitorCommon;
using ZALVIRIO.SCADC.MonitorCommon.Enum;
using ZALVIRIO.SCADC.MonitorCommon.Helper;
using ZALVIRIO.SCADC.MonitorCommon.Interface;
using ZALVIRIO.SCADC.MonitorCommon.Models;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Web;

namespace ZALVIRIO.SCADC.MonitorCommon.Services
{
    public class UpdateService : IUpdateService
    {
        /// <summary>
        /// Each access builds a new list from a snapshot of the dictionary values. The list is new,
        /// but its elements are the stored records.
        /// </summary>
        private List<DownLoadFileInfo> DownLoadFiles => DownloadInfoDictionary.Values.ToList();

        /// <summary>
        /// 已记录的文件，如果有重复的内容是一样的
        /// </summary>
        private ConcurrentDictionary<string, DownLoadFileInfo> DownloadInfoDictionary = new ConcurrentDictionary<string, DownLoadFileInfo>();

        public UpdateService()
        {
            // Environment.CurrentDirectory is the working directory, so the file is found only
            // when the process starts in the folder that holds it.
            var configFilePath = Path.Combine(Environment.CurrentDirectory, "DownloadPackageLogs.json");
            if (File.Exists(configFilePath))
            {
                var fileContent = File.ReadAllText(configFilePath);
                if (!string.IsNullOrEmpty(fileContent))
                {
                    var fileInfos = JsonConvert.DeserializeObject<List<DownLoadFileInfo>>(fileContent);
                    foreach (var item in fileInfos)
                    {
                        // TryAdd keeps the first record for a given MD5, so later duplicates in
                        // the file are dropped.
                        DownloadInfoDictionary.TryAdd(item.MD5, item);
                    }
                }
            }
        }

        public DownLoadFileInfo GetDownloadInfoByMd5(string md5)
        {
            // Finds the record by scanning its MD5 property rather than by key, and returns null
            // when there is no match.
            return DownLoadFiles.FirstOrDefault(t => t.MD5 == md5);
        }

        public List<DownLoadFileInfo> GetDownloadPackageInfos()
        {
            return DownLoadFiles;
        }

        public void AddDownloadPackage(DownLoadFileInfo downLoadFileInfo)
        {
            // If the MD5 is already present, the existing record stays and this one is silently
            // ignored.
            DownloadInfoDictionary.TryAdd(downLoadFileInfo.MD5, downLoadFileInfo);
        }

        public void DelDownloadPackage(string md5)
        {
            // An unknown MD5 throws, and the message carries the MD5 that was passed.
            var file = GetDownloadInfoByMd5(md5);
            if (file != null)
            {
                DownloadInfoDictionary.TryRemove(file.MD5, out var value);
            }
            else
            {
                throw new Exception("文件不存在，文件名:" + md5);
            }
        }

        public void EditDownloadPackage(string md5, string fileName, DownloadStatus status)
        {
            // Expects md5 to be a key already in the table. The record is changed in place, so
            // anyone holding that same object sees the new status and name.
            var file = GetDownLoadFileByMd5(md5);
            file.DownloadStatus = status;
            file.FileName = fileName;
            DownloadInfoDictionary.TryUpdate(md5, DownloadInfoDictionary[md5], file);
        }

        public DownLoadFileInfo GetDownLoadFileByMd5(string md5)
        {
            // Direct key lookup; returns null when the key is absent.
            if (DownloadInfoDictionary.TryGetValue(md5, out var value))
            {
                return value;
            }
            return null;
        }

        /// <summary>
        /// 获取WebApi
        /// </summary>
        /// <param name="processDir">进程路径</param>
        /// <returns></returns>
        public int GetWebApiPort(string processDir)
        {
            // Unlike RegisterInfo.GetWebApiPort there is no 7666 fallback here: a missing file or
            // link, or a bad port, reaches the caller as an exception.
            try
            {
                var projectPath = GetProjectPath(processDir);

                // An empty project path makes this call or the Combine below throw, and that error
                // propagates.
                var projectDir = Path.GetDirectoryName(projectPath);

                var dataModuleFile = Path.Combine(projectDir, "Modules", "DataService.scfg");
                if (!File.Exists(dataModuleFile))
                {
                    throw new Exception("DataService.scfg配置文件不存在");
                }
                var dataModel = JsonConvert.DeserializeObject<JObject>(File.ReadAllText(dataModuleFile));
                JToken webApiLink = dataModel["DataLinks"].Where(t => t["Name"].ToString() == "WebAPILink").FirstOrDefault();
                if (webApiLink == null)
                {
                    throw new Exception("WebApi配置信息不存在");
                }
                return Convert.ToInt32(webApiLink["LinkConfig"]["Port"].ToString());
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// 从进程路径中获取项目路径
        /// </summary>
        /// <param name="processPath"></param>
        /// <returns></returns>
        public string GetProjectPath(string processPath)
        {
            try
            {
                if (string.IsNullOrEmpty(processPath))
                {
                    return string.Empty;
                }
                // Separators are normalized to forward slashes; File.Exists accepts either kind on
                // Windows.
                var sysFilePath = Path.Combine(processPath, "Startup.syscfg").Replace("\\", "/");
                if (!File.Exists(sysFilePath))
                {
                    return string.Empty;
                }

                var data = CommonHelper.LoadJsonConfig<JObject>(sysFilePath);
                var defaultProjectPath = data["DefaultProject"].ToString();
                var projectPath = data["CurrentProject"]?.ToString();
                // CurrentProject wins when it is set; otherwise DefaultProject is used. A missing
                // path or file, or any read error, returns "".
                return string.IsNullOrEmpty(projectPath) ? defaultProjectPath : projectPath;
            }
            catch (Exception ex)
            {
                NLogHelper.Error("获取工程项目地址失败：" + ex.Message);
                return string.Empty;
            }
        }
    }

}
