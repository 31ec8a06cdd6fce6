/*
 * Implements the system commands on top of System.Diagnostics.Process. It can start a program in
 * its own folder, stop processes by name and folder, read memory use and list processes. Shell and
 * systemd service commands go through a shared Run helper that captures output and throws on a
 * non-zero exit code. StopProcess combines GetProcessInfos and StopProcessById.
 */
using ZALVIRIO.SCADC.MonitorCommon.Models;
using System.Diagnostics;

namespace ZALVIRIO.SCADC.MonitorCommon.Command
{
    /// <summary>
    /// Linux系统命令
    /// </summary>
    public class LinuxCommand : BaseCommand
    {
        public override string GetMELLARIAInstallPath() => CommonHelper.GetMELLARIAMainPath();

        public override decimal GetProcessMemoryUsage(string processId, string processPath)
        {
            using var process = Process.GetProcessById(Convert.ToInt32(processId));
            // WorkingSet64 is in bytes, and dividing twice by 1024 gives megabytes: 104857600
            // becomes 100. A processId that is not a number, or whose process has ended, throws.
            return process.WorkingSet64 / 1024m / 1024m;
        }

        /// <summary>
        /// 在程序所在目录启动程序，返回进程Id
        /// </summary>
        public override string StartProcess(string processPath, params string[] args)
        {
            // The working directory is the program's own folder, so relative paths inside the
            // program resolve there.
            var info = new ProcessStartInfo(processPath, args ?? Array.Empty<string>())
            {
                WorkingDirectory = Path.GetDirectoryName(processPath),
                UseShellExecute = false
            };
            // A null from Process.Start becomes an exception. Disposing the Process object does
            // not end the started program.
            using var process = Process.Start(info) ?? throw new Exception($"启动进程失败：{processPath}");
            return process.Id.ToString();
        }

        /// <summary>
        /// 结束目录processPath下名为processName的进程
        /// </summary>
        public override void StopProcess(string processName, string processPath)
        {
            // The folder is made absolute and its trailing slashes are dropped, so it matches
            // Path.GetDirectoryName of an executable path. The comparison ignores case, and
            // processes whose path could not be read are skipped.
            var dir = Path.GetFullPath(processPath).TrimEnd('/', '\\');
            foreach (var info in GetProcessInfos(processName).Where(t => t.ProcessPath != null && string.Equals(Path.GetDirectoryName(t.ProcessPath), dir, StringComparison.OrdinalIgnoreCase)))
            {
                StopProcessById(info.ProcessId);
            }
        }

        public override void StopProcessById(int processId)
        {
            using var process = Process.GetProcessById(processId);
            // Kill(true) ends the whole process tree, then the call waits up to ten seconds for
            // the exit.
            process.Kill(true);
            process.WaitForExit(10 * 1000);
        }

        public override List<ProcessInfo> GetProcessInfos(string processName)
        {
            var infos = new List<ProcessInfo>();
            foreach (var process in Process.GetProcessesByName(processName))
            {
                string path = null;
                try
                {
                    path = process.MainModule?.FileName;
                }
                catch (Exception)
                {
                    //进程已退出或无权限读取
                }
                // A process whose path could not be read is still listed, with ProcessPath null.
                infos.Add(new ProcessInfo { ProcessId = process.Id, ProcessName = process.ProcessName, ProcessPath = path });
                process.Dispose();
            }
            return infos;
        }

        public override string ExcuteCmd(string commandStr) => Run("/bin/bash", "-c", commandStr);

        public override void StartService(string serviceName) => Run("systemctl", "start", serviceName);

        public override void StopService(string serviceName) => Run("systemctl", "stop", serviceName);

        /// <summary>
        /// 执行命令，返回标准输出
        /// </summary>
        internal static string Run(string fileName, params string[] args)
        {
            var info = new ProcessStartInfo(fileName, args) { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
            using var process = Process.Start(info) ?? throw new Exception($"执行命令失败：{fileName}");
            // Standard error is read asynchronously while standard output is read to the end, so
            // neither pipe can fill up and block the child.
            var error = process.StandardError.ReadToEndAsync();
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            if (process.ExitCode != 0)
            {
                // The message carries the command line, the exit code, then stderr and stdout.
                throw new Exception($"{fileName} {string.Join(" ", args)} 执行失败({process.ExitCode})：{error.Result}{output}");
            }
            return output;
        }
    }
}
