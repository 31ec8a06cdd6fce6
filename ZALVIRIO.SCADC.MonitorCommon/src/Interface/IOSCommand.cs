/*
 * Declares the operating-system commands the monitor uses: process start, stop and listing,
 * service start and stop, and folder copying. IotController restarts the runtime through them.
 */
using ZALVIRIO.SCADC.MonitorCommon.Models;
using System.Collections.Generic;

namespace ZALVIRIO.SCADC.MonitorCommon.Interface
{
    /// <summary>
    /// 系统命令（进程、服务、文件）
    /// </summary>
    public interface IOSCommand
    {
        bool IsMELLARIA11();

        void CopyFile(string srcDir, string destDir, List<string> excludeDirName = null);

        string StartProcess(string processPath, params string[] args);

        void StopProcess(string processName, string processPath);

        void StopProcessById(int processId);

        List<ProcessInfo> GetProcessInfos(string processName);

        void StartService(string serviceName);

        void StopService(string serviceName);
    }
}
