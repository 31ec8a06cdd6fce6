/*
 * Wraps operating-system operations behind one abstract base class. GetOSCommand picks the Windows
 * or Linux subclass at runtime. The base class itself measures a process's CPU use, copies
 * directory trees recursively and checks the version of the installed runtime DLL. Process,
 * service, shell and install-path operations are left abstract for each platform. IsMELLARIA11
 * depends on the subclass's GetMELLARIAInstallPath, so it only gives a meaningful answer once that
 * method is implemented.
 */
using ZALVIRIO.SCADC.MonitorCommon.Command;
using ZALVIRIO.SCADC.MonitorCommon.Interface;
using ZALVIRIO.SCADC.MonitorCommon.Models;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace ZALVIRIO.SCADC.MonitorCommon
{
    public abstract class BaseCommand : IOSCommand
    {
        public static string RootPath
        {
            get
            {
                // This is the process's current working directory, which can differ from the
                // folder holding the executable.
                return Environment.CurrentDirectory;
            }
        }

        public virtual decimal GetProcessCpuUsage(string processName, string processPath = null)
        {
            var ps = Process.GetProcessesByName(processName);
            // Several processes can share a name; without a path, the first one returned is used.
            Process process = ps.FirstOrDefault();
            process?.Refresh();
            if (!string.IsNullOrEmpty(processPath))
            {
                // The path match is case-insensitive because both sides are lowercased, and the
                // match replaces the name-only pick from above.
                process = ps.FirstOrDefault(t => t.MainModule?.FileName?.ToLower() == processPath.ToLower());
            }

            if (process == null)
            {
                throw new Exception($"进程不存在，进程名：{processName},进程路径：{processPath}");
            }

            // The CPU time is sampled twice, 200 ms apart. The CPU-time delta divided by the
            // wall-clock delta gives the number of cores in use, which is divided by the core
            // count and scaled to percent. Example: 100 ms of CPU in 200 ms on 4 cores gives 0.5 /
            // 4 * 100 = 12.5.
            var starttime = DateTime.UtcNow;
            var startcputime = process.TotalProcessorTime;
            Thread.Sleep(200);
            var endtime = DateTime.UtcNow;
            var endcputime = process.TotalProcessorTime;
            return (decimal)((endcputime - startcputime) / (endtime - starttime) / Environment.ProcessorCount * 100);
        }

        /// <summary>
        ///     获取具体的系统命令类
        /// </summary>
        public static BaseCommand GetOSCommand()
        {
            // Windows is checked before Linux, and any other platform throws.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                return new WindowCommand();
            }

            if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                return new LinuxCommand();
            }

            throw new Exception("不支持当前系统，只支持windows、linux系统");
        }

        public virtual void CopyFile(string srcDir, string destDir, List<string> excludeDirName = null)
        {
            // Backslashes are normalised so that the prefix replacement below matches the
            // normalised file paths.
            srcDir = srcDir.Replace("\\","/");
            destDir = destDir.Replace("\\", "/");
            if (!Directory.Exists(srcDir))
            {
                throw new Exception($"{srcDir}文件夹不存在");
            }

            var files = Directory.GetFiles(srcDir) ?? Array.Empty<string>();
            foreach (var filePath in files)
            {
                var fName = filePath.Replace("\\","/");
                // The destination is derived by replacing the source prefix text, e.g.
                // "C:/a/x.txt" with src "C:/a" and dest "D:/b" gives "D:/b/x.txt". Existing files
                // are overwritten.
                var newFName = fName.Replace(srcDir, destDir);
                var directoryName = Path.GetDirectoryName(newFName);
                if (!string.IsNullOrWhiteSpace(directoryName))
                {
                    if (!Directory.Exists(directoryName))
                    {
                        // Folders are created only when a file is copied into them, so empty
                        // source folders do not appear in the destination.
                        Directory.CreateDirectory(directoryName);
                    }

                    File.Copy(fName, newFName, true);
                }
            }

            var dirs = Directory.GetDirectories(srcDir) ?? Array.Empty<string>();
            // An exclusion matches by suffix of the full child path, ignoring case, so "logs"
            // skips both ".../logs" and ".../applogs".
            foreach (var childDir in dirs)
            {
                //排除某些文件夹
                if (excludeDirName != null && excludeDirName.Any(t => childDir.EndsWith(t, StringComparison.OrdinalIgnoreCase))) continue;
                var newDestDir = childDir.Replace(srcDir, destDir);
                CopyFile(childDir, newDestDir, excludeDirName);
            }
        }

        /// <summary>
        /// 判断是否SMDC11及以上版本
        /// </summary>
        /// <returns></returns>
        public virtual bool IsMELLARIA11()
        {
            var flag = false;
            // Returns true only when the DLL exists under the subclass's install path and its file
            // version starts with "11."; a missing file gives false.
            var mellariaAPIPath = Path.Combine(GetMELLARIAInstallPath(), "MELLARIARun.dll").Replace("\\","/");
            if (!File.Exists(mellariaAPIPath))
            {
                flag = false;
            }
            else if (FileVersionInfo.GetVersionInfo(mellariaAPIPath).FileVersion.StartsWith("11."))
            {
                flag = true;
            }
            else
            {
                flag = false;
            }

            return flag;
        }

        #region 抽象方法

        public abstract decimal GetProcessMemoryUsage(string processId, string processPath);

        public abstract string StartProcess(string processPath, params string[] args);

        public abstract void StopProcess(string processName, string processPath);

        public abstract string ExcuteCmd(string commandStr);

        public abstract void StartService(string serviceName);
        public abstract void StopService(string serviceName);

        public abstract string GetMELLARIAInstallPath();

        public abstract void StopProcessById(int processId);
        public abstract List<ProcessInfo> GetProcessInfos(string processName);
        #endregion
    }
}
