/*
 * Keeps a registry of monitored process records in Config/ProcessConfig.json and a monitor
 * settings file in Config/MonitorConfig.json. Every mutating method changes the RegisterSource
 * list and then calls SaveProcessInfo, which backs up the old file, writes the new one and reloads
 * it, so the list and the dictionary are rebuilt from disk after each change. Lookups read a
 * snapshot of the dictionary, not the list. Enable, disable, edit and delete also append an edit
 * status to taskDic under the process path, which callers read through GetTaskDic. Adding or
 * editing a record also rewrites the process's Startup.syscfg and the project's DataService.scfg.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ZALVIRIO.SCADC.MonitorCommon.Enums;
using ZALVIRIO.SCADC.MonitorCommon.Helper;
using ZALVIRIO.SCADC.MonitorCommon.Interface;
using ZALVIRIO.SCADC.MonitorCommon.Models;
using System.Collections.Concurrent;

namespace ZALVIRIO.SCADC.MonitorCommon.Services
{
    public class RegisterService : IRegisterService
    {
        /// <summary>
        /// Builds a new list from the dictionary values on each access, so callers get a snapshot
        /// whose order follows the ConcurrentDictionary and is not the file order.
        /// </summary>
        private List<RegisterInfo> RegisterInfos { get => RegisterInfoDictionary.Values.ToList(); }
        private readonly IOSCommand osCommand;
        private string ConfigPath = string.Empty;
        /// <summary>
        /// The persisted list that SaveProcessInfo serializes; each load replaces it with freshly
        /// deserialized objects, so references taken before a save no longer belong to it.
        /// </summary>
        private List<RegisterInfo> RegisterSource = new List<RegisterInfo>();
        /// <summary>
        /// The loader keys this dictionary by Id, but RegisterMELLARIA and UpdateRegisterMELLARIAInfo
        /// use ProcessPath as the key; the two kinds of key share one map, and RevokedMELLARIA removes
        /// an entry under whichever key it has.
        /// </summary>
        private ConcurrentDictionary<string, RegisterInfo> RegisterInfoDictionary = new ConcurrentDictionary<string, RegisterInfo>();
        /// <summary>
        /// Outer key is a process path, inner key is DateTime ticks of the change, value is an
        /// EditStatusEnum cast to int; entries are only added here, never removed.
        /// </summary>
        private readonly ConcurrentDictionary<string, ConcurrentDictionary<long, int?>> taskDic = new ConcurrentDictionary<string, ConcurrentDictionary<long, int?>>();
        private MonitorConfig _monitorConfig;
        /// <summary>
        /// 查找主程序安装路径的后台循环，同一时间只运行一个
        /// </summary>
        private Task installPathTask;

        public ConcurrentDictionary<string, ConcurrentDictionary<long, int?>> GetTaskDic() => taskDic;
        public RegisterService()
        {
            RegisterInfoDictionaryInit();
            this.osCommand = BaseCommand.GetOSCommand();
        }

        /// <summary>
        /// Runs from the constructor and again at the end of every SaveProcessInfo. With no file,
        /// it seeds one main-program record and saves, which calls this method again; that second
        /// pass finds the file and takes the loading branch.
        /// </summary>
        private void RegisterInfoDictionaryInit()
        {
            ConfigPath = Path.Combine(Environment.CurrentDirectory, "Config", "ProcessConfig.json").Replace("\\", "/");
            if (File.Exists(ConfigPath))
            {
                try
                {
                    var content = File.ReadAllText(ConfigPath);
                    this.RegisterSource = JsonConvert.DeserializeObject<List<RegisterInfo>>(content);
                    // A fresh dictionary replaces the old one, so entries added only through
                    // RegisterMELLARIA do not survive a reload.
                    RegisterInfoDictionary = new ConcurrentDictionary<string, RegisterInfo>();
                    this.RegisterSource?.ForEach(t =>
                    {
                        if (!string.IsNullOrWhiteSpace(t.Id))
                        {
                            // TryAdd keeps the first record when two share an Id and silently
                            // skips the later one.
                            this.RegisterInfoDictionary.TryAdd(t.Id, t);
                        }
                        // A new loop starts only when none is running; since the loop exits only
                        // once an install path is found, later loads while it retries start
                        // nothing new.
                        if (t.IsMainProgram && (installPathTask == null || installPathTask.IsCompleted))
                        {
                            // Loads happen after every save, so the one background loop works on
                            // the main program of the latest load on each pass.
                            installPathTask = Task.Run(() =>
                            {
                                while (true)
                                {
                                    // The record captured from the load that started the loop is
                                    // only the fallback when the current dictionary has no main
                                    // program.
                                    var main = GetMainProgramRegisterInfo() ?? t;
                                    var res = CommonHelper.GetInstallPath();
                                    if (!string.IsNullOrEmpty(res))
                                    {
                                        // A found path is written straight onto the in-memory
                                        // record and is not saved here; it reaches the file only
                                        // with the next SaveProcessInfo.
                                        main.ProcessPath = res;
                                        break;
                                    }
                                    // While no install path is found, an empty ProcessPath gets
                                    // the default main path so the record has something usable
                                    // between retries.
                                    if (string.IsNullOrEmpty(main.ProcessPath))
                                    {
                                        main.ProcessPath = CommonHelper.GetDefaultMainPath();
                                    }
                                    NLogHelper.Info("未获取到SMDC注册表路径，60s后重试");
                                    // Blocks this pool thread for 60 seconds before the next try.
                                    Task.Delay(60000).Wait();
                                }
                            });
                        }
                    });
                }
                catch (Exception ex)
                {
                    NLogHelper.Error("进程注册信息ProcessConfig.json加载失败：" + ex);

                    // On a parse failure the backup replaces the main file and is loaded at once;
                    // it is moved, not copied, so a backup that fails too is not tried again.
                    var copyPath = ConfigPath + ".bak";
                    if (File.Exists(copyPath))
                    {
                        NLogHelper.Error("还原ProcessConfig.json文件");
                        File.Move(copyPath, ConfigPath, true);
                        RegisterInfoDictionaryInit();
                    }
                }
            }
            else
            {
                try
                {
                    // A new Guid in "N" format gives 32 hex digits with no hyphens, the same form
                    // AddProcessInfo and RegisterMELLARIA use.
                    var defaultMain = new RegisterInfo
                    {
                        Id = Guid.NewGuid().ToString("N"),
                        IsMainProgram = true,
                        ProcessPath = CommonHelper.GetMELLARIAMainPath()
                    };
                    this.RegisterSource.Add(defaultMain);
                    this.RegisterInfoDictionary.TryAdd(defaultMain.Id, defaultMain);
                    // If this save throws, the catch below only logs it, and the service keeps the
                    // seeded record in memory without a file.
                    SaveProcessInfo();
                }
                catch (Exception ex)
                {

                    NLogHelper.Error("创建默认注册信息失败：" + ex);
                }
            }
        }
        public List<RegisterInfo> GetAllRegisterInfos()
        {
            return this.RegisterInfos;
        }

        public RegisterInfo GetRegisterInfoById(string id)
        {
            // Searches the snapshot by Id; entries stored under a ProcessPath key are found here
            // too, because the match is on the record, not the key.
            return this.RegisterInfos.FirstOrDefault(t => t.Id == id);
        }
        public List<RegisterInfo> GetRegisterInfosByPath(string processPath)
        {
            // Exact, case-sensitive comparison; unlike Heartbeat, no slash or case normalization
            // is applied.
            return this.RegisterInfos.Where(t => t.ProcessPath == processPath).ToList();
        }

        public RegisterInfo GetMainProgramRegisterInfo()
        {
            // With several main-program records, which one is returned depends on dictionary
            // order.
            return this.RegisterInfos.FirstOrDefault(t => t.IsMainProgram);
        }

        /// <summary>
        /// The record is keyed by its normalized path, e.g. "D:\\Run\\A" becomes "D:/Run/A", and
        /// lives only in the dictionary; it is not added to RegisterSource, so SaveProcessInfo
        /// never writes it.
        /// </summary>
        public void RegisterMELLARIA(int processId, string processPath, string projectPath, int port)
        {
            var value = new RegisterInfo();
            value.Id = Guid.NewGuid().ToString("N");
            value.ProcessId = processId;
            value.ProcessPath = processPath.Replace("\\", "/");
            value.EditProjectPath = projectPath;
            value.EditWebApiPort = port;
            if (!this.RegisterInfoDictionary.ContainsKey(value.ProcessPath))
            {
                this.RegisterInfoDictionary.TryAdd(value.ProcessPath, value);
            }
            else
            {
                throw new Exception("SMDC进程信息已注册，ProcessPath:" + value.ProcessPath);
            }
        }

        /// <summary>
        /// The caller's path is used as given, so it must already be in the forward-slash form
        /// RegisterMELLARIA stored, or the lookup throws.
        /// </summary>
        public void UpdateRegisterMELLARIAInfo(int processId, string processPath)
        {
            if (this.RegisterInfoDictionary.ContainsKey(processPath))
            {
                this.RegisterInfoDictionary.TryGetValue(processPath, out RegisterInfo registerInfo);
                registerInfo.ProcessId = processId;
                // The record was already changed in place above, so TryUpdate compares the stored
                // value with itself and swaps in the same object.
                this.RegisterInfoDictionary.TryUpdate(registerInfo.ProcessPath, this.RegisterInfoDictionary[registerInfo.ProcessPath], registerInfo);
            }
            else
            {
                throw new Exception("SMDC进程信息不存在，ProcessPath:" + processPath);
            }
        }

        public void RevokedMELLARIA(string id)
        {
            var removeTarget = GetRegisterInfoById(id);
            if (removeTarget != null)
            {
                // Removes the key-value pair whose value is the same object found by Id, whether
                // that entry was keyed by Id or by ProcessPath; First throws if the record left
                // the dictionary in between.
                this.RegisterInfoDictionary.TryRemove(this.RegisterInfoDictionary.First(t => t.Value == removeTarget));
            }
            else
            {
                throw new Exception("SMDC进程信息不存在，Id:" + id);
            }
        }
        /// <summary>
        /// Order matters: the record is saved before the config edits, so if the project or port
        /// step throws, the new record is already on disk with status New.
        /// </summary>
        public void AddProcessInfo(RegisterInfo item)
        {
            item.Id = Guid.NewGuid().ToString("N");
            item.CreateTime = DateTime.Now;
            item.EditStatus = (int)EditStatusEnum.New;
            this.RegisterSource.Add(item);
            // Copies the main program folder, leaving out CacheData, only when the target folder
            // does not exist yet.
            CopyMainProgram(item);
            SaveProcessInfo();
            SetProjectPath(item);
            SetWebapiPort(item);
        }
        public void EditProcessInfo(RegisterInfo item)
        {
            NLogHelper.Info("开始修改进程信息： " + JsonConvert.SerializeObject(item));
            // Records are matched by exact ProcessPath, so the path itself cannot be changed
            // through this method.
            var registerInfo = this.RegisterSource.FirstOrDefault(t => t.ProcessPath == item.ProcessPath);
            if (registerInfo == null)
            {
                NLogHelper.Info("未找到修改进程信息： " + JsonConvert.SerializeObject(item));
                return;
            }

            registerInfo.Remark = item.Remark;
            registerInfo.ModifiedTime = DateTime.Now;
            registerInfo.EditProjectPath = item.EditProjectPath;
            registerInfo.EditWebApiPort = item.EditWebApiPort;
            registerInfo.EditStatus = (int)EditStatusEnum.Edit;
            // After this save the list is reloaded, so registerInfo is a detached copy; it is
            // still read below only for its path, time and status.
            SaveProcessInfo();
            SetProjectPath(item);
            SetWebapiPort(item);
            if (!string.IsNullOrWhiteSpace(registerInfo.ProcessPath))
            {
                NLogHelper.Info($"进程状态修改： {registerInfo.ProcessPath}：{registerInfo.EditStatus}");
                // The modified time's ticks become the inner key, so two edits of one path in the
                // same tick overwrite each other.
                this.taskDic.GetOrAdd(registerInfo.ProcessPath, new ConcurrentDictionary<long, int?>())[registerInfo.ModifiedTime.Ticks] = registerInfo.EditStatus;
            }

        }
        /// <summary>
        /// Status "停止" or a blank status marks the process as not running by clearing RegisterTime
        /// and ProcessId; any other status records the id and time and sets EditStatus back to
        /// Normal.
        /// </summary>
        public void RegisterProcessInfo(string processPath, int processId, string version, string status)
        {
            // Both sides become forward-slash, trimmed and lower-case; the incoming path first has
            // doubled backslashes collapsed, so "C:\\\\Run\\\\A " and "c:/run/a" match.
            var processInfo = this.RegisterSource.FirstOrDefault(t => !string.IsNullOrWhiteSpace(t.ProcessPath) && t.ProcessPath.Trim().Replace("\\", "/").ToLower() == processPath.Trim().Replace("\\\\", "/").Replace("\\", "/").ToLower());
            if (processInfo == null)
            {
                return;
            }
            // Version and Status below are stored in both branches, and the file is always saved.
            if (status == "停止" || string.IsNullOrWhiteSpace(status))
            {
                processInfo.RegisterTime = null;
                processInfo.ProcessId = null;
            }
            else
            {
                processInfo.RegisterTime = DateTime.Now;
                processInfo.ProcessId = processId;
                processInfo.EditStatus = (int)EditStatusEnum.Normal;
            }

            processInfo.Version = version;
            processInfo.Status = status;
            SaveProcessInfo();
        }

        /// <summary>
        /// Uses the same path matching as RegisterProcessInfo, but writes the file only when
        /// process id, version or the running status differs, so repeated unchanged heartbeats
        /// cause no disk writes.
        /// </summary>
        public void Heartbeat(string processPath, int processId, string version)
        {
            var processInfo = this.RegisterSource.FirstOrDefault(t => !string.IsNullOrWhiteSpace(t.ProcessPath) && t.ProcessPath.Trim().Replace("\\", "/").ToLower() == processPath.Trim().Replace("\\\\", "/").Replace("\\", "/").ToLower());
            if (processInfo == null)
            {
                return;
            }
            if (processInfo.ProcessId != processId
                || processInfo.Version != version
                || processInfo.Status != "正在运行")
            {
                processInfo.ProcessId = processId;
                processInfo.Version = version;
                processInfo.Status = "正在运行";
                SaveProcessInfo();
            }
        }

        /// <summary>
        /// The whole call is refused before anything is removed if any listed record is still
        /// enabled; unknown ids are ignored.
        /// </summary>
        public void DelProcessInfos(bool isDeleteProcess, params string[] ids)
        {
            if (ids == null || ids.Length == 0)
            {
                return;
            }
            if (this.RegisterSource.Count(t => ids.Contains(t.Id) && t.IsEnable) > 0)
            {
                throw new Exception("请先停用进程");
            }
            var deleteProcessInfos = this.RegisterSource.Where(t => ids.Contains(t.Id)).ToList();
            foreach (var process in deleteProcessInfos)
            {

                if (!string.IsNullOrWhiteSpace(process.ProcessPath))
                {
                    NLogHelper.Info("进程状态修改： " + process.ProcessPath + "：2");
                    // Records a Delete status for the path before the record is dropped, so a
                    // consumer of taskDic can still see the removal.
                    this.taskDic.GetOrAdd(process.ProcessPath, new ConcurrentDictionary<long, int?>())[DateTime.Now.Ticks] = (int)EditStatusEnum.Delete;
                }
                this.RegisterSource.Remove(process);


                // With isDeleteProcess the process folder is removed recursively; the file is
                // saved only after the loop, so an exception here leaves the file unchanged.
                if (isDeleteProcess && Directory.Exists(process.ProcessPath))
                {
                    Directory.Delete(process.ProcessPath, true);
                }

            }

            SaveProcessInfo();
        }

        public void EnableProcessInfos(params string[] ids)
        {
            if (ids == null || ids.Length == 0)
            {
                return;
            }
            // A deferred query: the second loop re-runs it after SaveProcessInfo has replaced
            // RegisterSource, so it reads the reloaded records, whose saved values match those set
            // in the first loop.
            var existed = this.RegisterSource.Where(t => ids.Contains(t.Id));

            foreach (var process in existed)
            {
                process.IsEnable = true;
                process.ModifiedTime = DateTime.Now;
                process.EditStatus = (int)EditStatusEnum.Normal;
            }
            SaveProcessInfo();
            foreach (var process in existed)
            {
                if (!string.IsNullOrWhiteSpace(process.ProcessPath))
                {
                    NLogHelper.Info($"进程状态修改： {process.ProcessPath}：{process.EditStatus}");
                    this.taskDic.GetOrAdd(process.ProcessPath, new ConcurrentDictionary<long, int?>())[process.ModifiedTime.Ticks] = process.EditStatus;
                }
            }
        }

        public void DisableProcessInfos(params string[] ids)
        {
            if (ids == null || ids.Length == 0)
            {
                return;
            }
            // Deferred like EnableProcessInfos, so the second loop reads the records reloaded by
            // SaveProcessInfo.
            var existed = this.RegisterSource.Where(t => ids.Contains(t.Id));
            foreach (var process in existed)
            {
                process.IsEnable = false;
                // Clearing ProcessId and RegisterTime marks the process as no longer registered as
                // running.
                process.ProcessId = null;
                process.RegisterTime = null;
                process.ModifiedTime = DateTime.Now;
                process.EditStatus = (int)EditStatusEnum.Disable;
            }
            SaveProcessInfo();
            foreach (var process in existed)
            {
                if (!string.IsNullOrWhiteSpace(process.ProcessPath))
                {
                    NLogHelper.Info($"进程状态修改： {process.ProcessPath}：{process.EditStatus}");
                    this.taskDic.GetOrAdd(process.ProcessPath, new ConcurrentDictionary<long, int?>())[process.ModifiedTime.Ticks] = process.EditStatus;
                }
            }
        }

        /// <summary>
        /// Copies the current file to ProcessConfig.json.bak before overwriting it; that backup is
        /// what the loader restores when the new file fails to parse.
        /// </summary>
        public void SaveProcessInfo()
        {
            var directory = Path.GetDirectoryName(ConfigPath);
            if (!string.IsNullOrWhiteSpace(directory) && !Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }
            if (File.Exists(ConfigPath))
            {
                var copyPath = ConfigPath + ".bak";
                File.Copy(ConfigPath, copyPath, true);
            }
            var content = JsonConvert.SerializeObject(this.RegisterSource);
            File.WriteAllText(ConfigPath, content);
            // The reload rebuilds RegisterSource and the dictionary from the file just written,
            // which keeps the two in step and may start the install-path loop.
            RegisterInfoDictionaryInit();

        }

        /// <summary>
        /// Loaded once and cached; later changes to the file on disk are not seen, while
        /// SaveMonitorConfig writes the cached object back.
        /// </summary>
        public MonitorConfig GetMonitorConfig()
        {
            if (_monitorConfig == null)
            {
                _monitorConfig = InitMonitorConfig();
            }
            return _monitorConfig;
        }
        private MonitorConfig InitMonitorConfig()
        {
            var path = Path.Combine(Environment.CurrentDirectory, "Config", "MonitorConfig.json");
            if (File.Exists(path))
            {
                return CommonHelper.LoadJsonConfig<MonitorConfig>(path);
            }
            // Defaults used and written out only when no MonitorConfig.json exists yet.
            var monitorConfig = new MonitorConfig
            {
                CpuUpperLimit = 70,
                WorkSettingUpperLimit = 70,
                Beat = 10,
                EnableMultiProcess = true,
                IsMELLARIA11 = false
            };
            var directory = Path.GetDirectoryName(path);
            if (!Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }
            File.WriteAllText(path, JsonConvert.SerializeObject(monitorConfig));
            return monitorConfig;
        }

        /// <summary>
        /// Turning multi-process on disables the main program record, the reverse of
        /// DisableMultiProcess.
        /// </summary>
        public void EnableMultiProcess()
        {
            var monitorConfig = GetMonitorConfig();
            monitorConfig.EnableMultiProcess = true;
            SaveMonitorConfig(monitorConfig);
            var mainProgram = GetMainProgramRegisterInfo();
            if (mainProgram != null && !string.IsNullOrWhiteSpace(mainProgram.Id))
            {
                DisableProcessInfos(mainProgram.Id);
            }
        }

        public void DisableMultiProcess()
        {
            var monitorConfig = GetMonitorConfig();
            monitorConfig.EnableMultiProcess = false;
            SaveMonitorConfig(monitorConfig);
            // Only enabled non-main records are collected; with none, DisableProcessInfos returns
            // at once without saving.
            var ids = this.RegisterSource.Where(t => !t.IsMainProgram && t.IsEnable).Select(t => t.Id).ToArray();
            DisableProcessInfos(ids);
        }
        /// <summary>
        /// Writes without creating the Config folder; both callers first call GetMonitorConfig,
        /// which creates it when the file was missing.
        /// </summary>
        private static void SaveMonitorConfig(MonitorConfig item)
        {
            File.WriteAllText(Path.Combine(Environment.CurrentDirectory, "Config", "MonitorConfig.json"), JsonConvert.SerializeObject(item));
        }
        private void CopyMainProgram(RegisterInfo item)
        {
            if (Directory.Exists(item.ProcessPath))
            {
                return;
            }
            // Throws only when a copy is needed and no main-program record exists.
            var mainProgram = GetMainProgramRegisterInfo() ?? throw new Exception("主程序目录不存在");
            if (!string.IsNullOrWhiteSpace(mainProgram.ProcessPath) && !string.IsNullOrWhiteSpace(item.ProcessPath))
            {
                this.osCommand.CopyFile(mainProgram.ProcessPath, item.ProcessPath, new List<string> { "CacheData" });
            }
        }
        /// <summary>
        /// Points the process's Startup.syscfg at the first file ending in ".sproj" directly inside
        /// EditProjectPath, not in subfolders, and throws when the folder, project file or
        /// Startup.syscfg is missing.
        /// </summary>
        private static void SetProjectPath(RegisterInfo item)
        {
            if (!Directory.Exists(item.EditProjectPath))
            {
                throw new Exception("工程路径不存在");
            }
            NLogHelper.Info("开始设置工程路径： " + JsonConvert.SerializeObject(item));
            var realProjectPath = Directory.GetFiles(item.EditProjectPath).FirstOrDefault(t => t.EndsWith(".sproj"))?.Replace("\\", "/") ?? throw new Exception("不存在工程文件xxx.sproj");

            var startupPath = Path.Combine(item.ProcessPath, "Startup.syscfg");
            if (!File.Exists(startupPath))
            {
                throw new Exception("Startup.syscfg配置文件不存在");
            }
            var json = JsonConvert.DeserializeObject<JObject>(File.ReadAllText(startupPath));
            json["CurrentProject"] = realProjectPath;
            NLogHelper.Info("设置工程路径： " + json);
            File.WriteAllText(startupPath, json.ToString());
        }
        /// <summary>
        /// Looks for Modules/DataService.scfg beside the folder of ProjectPath and sets
        /// LinkConfig.Port on the DataLinks entry named "WebAPILink" to EditWebApiPort; a null
        /// ProjectPath gives a null parent and the first exception.
        /// </summary>
        private static void SetWebapiPort(RegisterInfo item)
        {
            var parent = Path.GetDirectoryName(item.ProjectPath) ?? throw new Exception("工程路径必须在文件夹内");

            var dataServicePath = Path.Combine(parent, "Modules", "DataService.scfg");
            if (!File.Exists(dataServicePath))
            {
                throw new Exception("DataService.scfg配置文件不存在");
            }
            var json = JsonConvert.DeserializeObject<JObject>(File.ReadAllText(dataServicePath));
            (json["DataLinks"].Where(t => t["Name"].ToString() == "WebAPILink").FirstOrDefault() ?? throw new Exception("WebApi配置信息不存在"))["LinkConfig"]["Port"] = item.EditWebApiPort;
            File.WriteAllText(dataServicePath, json.ToString());
        }
    }
}
