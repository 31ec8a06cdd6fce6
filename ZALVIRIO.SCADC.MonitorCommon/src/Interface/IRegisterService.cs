/*
 * Declares the registry of monitored processes. Entries can be read, added, edited, deleted,
 * enabled and disabled by id. The registry records registrations and heartbeats reported with a
 * program's path, process id and version, and SaveProcessInfo persists the list.
 */
using ZALVIRIO.SCADC.MonitorCommon.Models;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace ZALVIRIO.SCADC.MonitorCommon.Interface
{
    /// <summary>
    /// 进程注册服务
    /// </summary>
    public interface IRegisterService
    {
        ConcurrentDictionary<string, ConcurrentDictionary<long, int?>> GetTaskDic();

        List<RegisterInfo> GetAllRegisterInfos();

        RegisterInfo GetRegisterInfoById(string id);

        void AddProcessInfo(RegisterInfo item);

        void EditProcessInfo(RegisterInfo item);

        void DelProcessInfos(bool isDeleteProcess, params string[] ids);

        void EnableProcessInfos(params string[] ids);

        void DisableProcessInfos(params string[] ids);

        void RegisterProcessInfo(string processPath, int processId, string version, string status);

        void Heartbeat(string processPath, int processId, string version);

        void SaveProcessInfo();

        MonitorConfig GetMonitorConfig();

        void EnableMultiProcess();

        void DisableMultiProcess();
    }
}
