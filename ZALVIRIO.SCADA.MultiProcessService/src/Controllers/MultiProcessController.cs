/*
 * Serves HTTP endpoints under the MultiProcess route for managing the register service's process
 * entries, the monitor configuration and driver upgrades of those processes. Most actions call
 * IRegisterService inside a try block and return an ApiResult; on failure IsSuccess becomes false
 * and Msg holds the exception message. Add and edit requests go through ValidateProcessInfo, which
 * requires an existing main-program entry. Running processes report in through RegisterProcess and
 * Heartbeat and are matched by normalized path. The EnableMultiProcess flag decides which entries
 * are listed and blocks setting the main startup project. Driver-upgrade actions call each
 * process's web API on localhost at its WebApiPort.
 */
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using ZALVIRIO.SCADA.MultiProcessService.Models;
using ZALVIRIO.SCADC.MonitorCommon;
using ZALVIRIO.SCADC.MonitorCommon.Helper;
using ZALVIRIO.SCADC.MonitorCommon.Interface;
using ZALVIRIO.SCADC.MonitorCommon.Models;
using System.Reflection;
using System.Runtime.InteropServices;

namespace ZALVIRIO.SCADA.MultiProcessService.Controllers
{
    /// <summary>
    /// 多进程管理
    /// </summary>
    [ApiController]
    [Route("[controller]")]
    public class MultiProcessController
    {
        /// <summary>
        /// Holds and looks up register entries and the monitor configuration; every action except
        /// GetAllSubfolders goes through it, directly or via a helper.
        /// </summary>
        IRegisterService _registerService;
        IUpdateService _updateService;
        /// <summary>
        /// OS-specific command helper, created once per controller instance; it reads the
        /// IsMELLARIA11 flag and stops the MELLARIARun service.
        /// </summary>
        private readonly IOSCommand osCommand = BaseCommand.GetOSCommand();

        public MultiProcessController(IRegisterService registerService, IUpdateService updateService)
        {
            _registerService = registerService;
            _updateService = updateService;
        }

        /// <summary>
        /// 获取所有进程信息
        /// </summary>
        [HttpGet("GetMultiProcessInfos")]
        public ApiResult GetMultiProcessInfos()
        {
            var monitorConfig = _registerService.GetMonitorConfig();
            var result = new ApiResult() { IsSuccess = true };
            try
            {
                var registerInfos = _registerService.GetAllRegisterInfos();
                // In multi-process mode only the non-main entries are listed; otherwise only
                // main-program entries are shown.
                if (monitorConfig.EnableMultiProcess)
                {
                    registerInfos = registerInfos.Where(t => !t.IsMainProgram).ToList();
                }
                else
                {
                    registerInfos = registerInfos.Where(t => t.IsMainProgram).ToList();
                }
                // In the response, entries without a project name or path are shown blank (empty
                // status, disabled, no process id), whatever values they hold.
                foreach (var item in registerInfos)
                {
                    if (string.IsNullOrEmpty(item.ProjectName) || string.IsNullOrEmpty(item.ProjectPath))
                    {
                        item.Status = string.Empty;
                        item.IsEnable = false;
                        item.ProcessId = null;
                    }
                }
                // Newest CreateTime first.
                registerInfos = registerInfos.OrderByDescending(t => t.CreateTime).ToList();

                result.Data = registerInfos;
            }
            catch (Exception e)
            {
                result.IsSuccess = false;
                result.Msg = e.Message;
            }
            return result;
        }

        /// <summary>
        /// 添加进程信息
        /// </summary>
        [HttpPost("AddProcessInfo")]
        public ApiResult AddProcessInfo(RegisterInfo item)
        {
            // Collapses doubled backslashes before validation and storage, e.g. D:\\Run\\P1
            // becomes D:\Run\P1.
            if(item.ProcessPath!=null)
                item.ProcessPath=item.ProcessPath.Replace("\\\\", "\\");
            var result = new ApiResult() { IsSuccess = true };
            try
            {
                // With isAdd true the process directory must not exist yet.
                ValidateProcessInfo(item, true);

                _registerService.AddProcessInfo(item);
            }
            catch (Exception e)
            {
                NLogHelper.Error(e.ToString());
                result.IsSuccess = false;
                result.Msg = e.Message;
            }
            return result;
        }

        /// <summary>
        /// 编辑进程信息
        /// </summary>
        [HttpPost("EditProcessInfo")]
        public ApiResult EditProcessInfo(RegisterInfo item)
        {
            var result = new ApiResult() { IsSuccess = true };
            try
            {
                // The Id excludes the entry itself from ValidateProcessInfo's duplicate checks,
                // and the lookup below uses it.
                if (string.IsNullOrWhiteSpace(item.Id))
                {
                    throw new Exception("编辑时，注册信息的Id不能为空");
                }
                ValidateProcessInfo(item);
                // Existence is checked only after validation, so an invalid request for an unknown
                // Id reports the validation error first.
                var info = _registerService.GetRegisterInfoById(item.Id);
                if (info != null)
                {
                    _registerService.EditProcessInfo(item);
                }
                else
                {
                    result.IsSuccess = false;
                    result.Msg = "进程信息不存在";
                }
            }
            catch (Exception e)
            {
                result.IsSuccess = false;
                result.Msg = e.Message;
            }
            return result;
        }

        /// <summary>
        /// 删除指定ID的配置
        /// </summary>
        /// <param name="request"></param>
        [HttpPost("DelProcessInfos")]
        public ApiResult DelProcessInfos(DelProcessRequest request)
        {
            var result = new ApiResult() { IsSuccess = true };
            try
            {
                // A null or empty id list is rejected before the service is called;
                // IsDeleteProcessPath is passed to the service unchanged.
                if (request.Ids == null || request.Ids.Length == 0)
                {
                    throw new Exception("请选择要删除的进程");
                }
                _registerService.DelProcessInfos(request.IsDeleteProcessPath, request.Ids);
            }
            catch (Exception e)
            {
                result.IsSuccess = false;
                result.Msg = e.Message;
            }
            return result;
        }

        /// <summary>
        /// Request body for DelProcessInfos; the JsonProperty names give the camelCase keys when
        /// Newtonsoft.Json binds it. Ids defaults to an empty array, so an omitted key still hits
        /// the empty-list check.
        /// </summary>
        public class DelProcessRequest
        {
            [JsonProperty("isDeleteProcessPath")]
            public bool IsDeleteProcessPath { get; set; }

            [JsonProperty("ids")]
            public string[] Ids { get; set; } = Array.Empty<string>();
        }


        /// <summary>
        /// 启用指定ID的配置
        /// </summary>
        [HttpPost("EnableProcessInfos")]
        public ApiResult EnableProcessInfos(string[] ids)
        {
            var result = new ApiResult() { IsSuccess = true };
            try
            {
                // The ids go straight to the service, which decides how null or empty input is
                // handled.
                _registerService.EnableProcessInfos(ids);
            }
            catch (Exception e)
            {
                result.IsSuccess = false;
                result.Msg = e.Message;
            }
            return result;
        }

        /// <summary>
        /// 禁用指定ID的配置
        /// </summary>
        [HttpPost("DisableProcessInfos")]
        public ApiResult DisableProcessInfos(string[] ids)
        {
            var result = new ApiResult() { IsSuccess = true };
            try
            {
                // Same pass-through as EnableProcessInfos; DisableProgram and DisableMainProgram
                // also call it with a single id.
                _registerService.DisableProcessInfos(ids);
            }
            catch (Exception e)
            {
                result.IsSuccess = false;
                result.Msg = e.Message;
            }
            return result;
        }

        /// <summary>
        /// 进程注册
        /// </summary>
        [HttpGet("RegisterProcess")]
        public ApiResult RegisterProcess(string processPath, int processId, string version, string status)
        {
            var result = new ApiResult() { IsSuccess = true };
            try
            {
                // Matches ignoring case, surrounding spaces and separator style. In the stored
                // path each backslash becomes a slash; in the incoming path doubled backslashes
                // become a slash, then single ones do. So a stored C:\Run\P1 and a request
                // C:\\Run\\P1 both compare as c:/run/p1. An unknown path fails before the service
                // is touched.
                var info = _registerService.GetAllRegisterInfos().FirstOrDefault(t => !string.IsNullOrWhiteSpace(t.ProcessPath) && t.ProcessPath.Trim().Replace("\\", "/").ToLower() == processPath.Trim().Replace(@"\\", "/").Replace(@"\", "/").ToLower()) ?? throw new Exception($"找不到路径为{processPath}的进程注册信息");

                // The service gets the raw processPath, not the normalized form used for the
                // lookup above.
                _registerService.RegisterProcessInfo(processPath, processId, version, status);
                NLogHelper.Info($"项目{info.ProjectName}注册，进程号{processId}，版本号{version}，进程状态{info.Status}");
            }
            catch (Exception e)
            {
                result.IsSuccess = false;
                result.Msg = e.Message;
            }
            return result;
        }

        /// <summary>
        /// 心跳
        /// </summary>
        [HttpGet("Heartbeat")]
        public ApiResult Heartbeat(string processPath, int processId, string version)
        {
            var result = new ApiResult() { IsSuccess = true };
            try
            {
                // Same path lookup as RegisterProcess; an unregistered caller gets IsSuccess
                // false.
                var info = _registerService.GetAllRegisterInfos().FirstOrDefault(t => !string.IsNullOrWhiteSpace(t.ProcessPath) && t.ProcessPath.Trim().Replace("\\", "/").ToLower() == processPath.Trim().Replace(@"\\", "/").Replace(@"\", "/").ToLower()) ?? throw new Exception($"找不到路径为{processPath}的进程注册信息");

                _registerService.Heartbeat(processPath, processId, version);
                NLogHelper.Debug($"项目{info.ProjectName}心跳，进程号{processId}，版本号{version}");
            }
            catch (Exception e)
            {
                result.IsSuccess = false;
                result.Msg = e.Message;
                // Heartbeat failures are also logged, at warning level and with the full
                // exception.
                NLogHelper.Warn(e.ToString());
            }
            return result;
        }


        /// <summary>
        /// 禁用进程
        /// </summary>
        /// <param name="processPath">进程路径</param>
        [HttpGet("DisableProgram")]
        public ApiResult DisableProgram(string processPath, int processId)
        {
            var result = new ApiResult() { IsSuccess = true };
            try
            {
                var registerInfo = _registerService.GetAllRegisterInfos().FirstOrDefault(t => !string.IsNullOrWhiteSpace(t.ProcessPath) && t.ProcessPath.Trim().Replace("\\", "/").ToLower() == processPath.Trim().Replace(@"\\", "/").Replace(@"\", "/").ToLower()) ?? throw new Exception($"找不到路径为{processPath}的进程注册信息");
                // An entry found without an Id is left unchanged, and the call still reports
                // success.
                if (registerInfo.Id != null)
                {
                    _registerService.DisableProcessInfos(new string[] { registerInfo.Id });
                }
            }
            catch (Exception e)
            {
                result.IsSuccess = false;
                result.Msg = e.Message;
            }
            return result;
        }

        /// <summary>
        /// 禁用主程序
        /// </summary>
        [HttpGet("DisableMainProgram")]
        public ApiResult DisableMainProgram()
        {
            var result = new ApiResult() { IsSuccess = true };
            try
            {
                // Only the first main-program entry is considered; if there is none, the caller is
                // told to install the runtime first.
                var registerInfo = _registerService.GetAllRegisterInfos().FirstOrDefault(t => t.IsMainProgram) ?? throw new Exception("请先安装SMDC运行时");
                if (!string.IsNullOrWhiteSpace(registerInfo.Id))
                {
                    _registerService.DisableProcessInfos(new string[] { registerInfo.Id });
                }
            }
            catch (Exception e)
            {
                result.IsSuccess = false;
                result.Msg = e.Message;
            }
            return result;
        }

        /// <summary>
        /// 启用多进程模式
        /// </summary>
        [HttpPost("EnableMultiProcess")]
        public ApiResult EnableMultiProcess()
        {
            var result = new ApiResult() { IsSuccess = true };
            try
            {
                _registerService.EnableMultiProcess();
            }
            catch (Exception e)
            {
                result.IsSuccess = false;
                result.Msg = e.Message;
            }
            return result;
        }

        /// <summary>
        /// 禁用多进程模式
        /// </summary>
        [HttpPost("DisableMultiProcess")]
        public ApiResult DisableMultiProcess()
        {
            var result = new ApiResult() { IsSuccess = true };
            try
            {
                _registerService.DisableMultiProcess();
            }
            catch (Exception e)
            {
                result.IsSuccess = false;
                result.Msg = e.Message;
            }
            return result;
        }

        /// <summary>
        /// 获取配置信息
        /// </summary>
        [HttpGet("GetMonitorConfig")]
        public ApiResult GetMonitorConfig()
        {
            var result = new ApiResult() { IsSuccess = true };
            try
            {
                // A missing configuration is replaced by defaults, so the version and flag can
                // still be filled in.
                var config = _registerService.GetMonitorConfig() ?? new MonitorConfig();
                // Version of the running service assembly; null when the assembly carries no
                // version.
                config.Version = Assembly.GetExecutingAssembly().GetName().Version?.ToString();
                config.IsMELLARIA11 = osCommand.IsMELLARIA11();
                result.Data = config;
            }
            catch (Exception e)
            {
                result.IsSuccess = false;
                result.Msg = e.Message;
            }
            return result;
        }

        /// <summary>
        /// 设置主程序开机启动配置
        /// </summary>
        [HttpGet("SetMainProgramStartConfig")]
        public ApiResult SetMainProgramStartConfig(string path)
        {
            try
            {
                var config = _registerService.GetMonitorConfig();
                // Setting the startup project is refused while multi-process mode is on.
                if (config.EnableMultiProcess)
                {
                    return new ApiResult()
                    {
                        IsSuccess = false,
                        Msg = "多进程模式，不支持开发时启动运行时程序"
                    };
                }
                // The original argument is kept for CurrentProject, while EditProjectPath gets the
                // folder. For D:/Proj/A.sproj, EditProjectPath becomes D:/Proj and CurrentProject
                // stays D:/Proj/A.sproj; a folder path is used as given for both.
                string tempPath = path;
                var registerInfo = _registerService.GetAllRegisterInfos().FirstOrDefault(t => t.IsMainProgram);
                if (registerInfo != null)
                {
                    if (path.EndsWith(".sproj"))
                    {
                        path = Path.GetDirectoryName(path);
                    }
                    registerInfo.EditProjectPath=path;
                    var startUp = new StartUp(tempPath);
                    // Writes Startup.syscfg as JSON into the main program's process directory with
                    // an empty DefaultProject, overwriting any existing file, before the entry is
                    // enabled and the service stopped.
                    File.WriteAllText(Path.Combine(registerInfo.ProcessPath, "Startup.syscfg"), JsonConvert.SerializeObject(startUp));

                    // Enables the main entry, then stops the MELLARIARun service through the OS
                    // helper.
                    _registerService.EnableProcessInfos(new string[] { registerInfo.Id });
                    osCommand.StopService("MELLARIARun");
                    return new ApiResult()
                    {
                        IsSuccess = true
                    };
                }
                else
                {
                    return new ApiResult()
                    {
                        IsSuccess = false,
                        Msg = "没有检查到SMDCV11运行时"
                    };
                }
            }
            catch (Exception e)
            {
                return new ApiResult()
                {
                    IsSuccess = false,
                    Msg = e.Message
                };
            }
        }

        /// <summary>
        /// 获取指定目录的子目录
        /// </summary>
        [HttpPost("GetAllSubfolders")]
        public ApiResult GetAllSubfolders([FromBody] string folderPath)
        {
            var result = new ApiResult() { IsSuccess = true };
            try
            {
                // An empty or nonexistent folder starts browsing at the top: drives on Windows,
                // the root directory elsewhere.
                if (string.IsNullOrEmpty(folderPath) || !Directory.Exists(folderPath))
                {
                    // The top node has an empty DirPath, and each ready drive becomes a child
                    // named like C:\; drives that are not ready are left out.
                    if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                    {
                        //获取磁盘驱动器
                        var disk = new DirInfo()
                        {
                            Name = "此电脑",
                            DirPath = ""
                        };
                        var drives = DriveInfo.GetDrives();
                        foreach (DriveInfo drive in drives)
                        {
                            if (drive.IsReady)
                            {
                                var dirPath = drive.RootDirectory.FullName;
                                var dirInfo = new DirInfo()
                                {
                                    Name = drive.Name,
                                    DirPath = dirPath
                                };
                                disk.ChildDir.Add(dirInfo);
                            }
                        }
                        result.Data = disk;
                    }
                    else
                    {
                        var disk = new DirInfo()
                        {
                            Name = "/",
                            DirPath = "/",
                        };
                        var dir = Directory.GetDirectories("/");
                        foreach (var item in dir)
                        {
                            var name = Path.GetFileName(item);
                            // Entries whose file name is blank are skipped.
                            if (string.IsNullOrWhiteSpace(name))
                            {
                                continue;
                            }
                            var dirInfo = new DirInfo()
                            {
                                Name = name,
                                DirPath = item,
                            };
                            disk.ChildDir.Add(dirInfo);
                        }
                        result.Data = disk;
                    }
                }
                else
                {
                    // For a root such as C:\ or a path ending in a separator, GetFileName returns
                    // an empty string, so the full path is used as the name.
                    var name = Path.GetFileName(folderPath);
                    var disk = new DirInfo()
                    {
                        Name = string.IsNullOrEmpty(name)?folderPath:name,
                        DirPath = folderPath,
                    };
                    // Only one level is listed and children carry empty ChildDir lists; going
                    // deeper takes another call with a child's DirPath.
                    var dirs = Directory.GetDirectories(folderPath);
                    foreach (var item in dirs)
                    {
                        var dirInfo = new DirInfo()
                        {
                            Name = Path.GetFileName(item),
                            DirPath = item
                        };
                        disk.ChildDir.Add(dirInfo);
                    }

                    result.Data = disk;
                }
            }
            catch (Exception e)
            {
                // A folder that cannot be read, for example for lack of access rights, ends here
                // with its exception message.
                result.IsSuccess = false;
                result.Msg = e.Message;
            }
            return result;
        }

        /// <summary>
        /// 验证进程信息
        /// </summary>
        private void ValidateProcessInfo(RegisterInfo item, bool isAdd = false)
        {
            // The checks run in this order and stop at the first failure; its message becomes the
            // calling action's Msg.
            if (string.IsNullOrWhiteSpace(item.ProcessPath))
            {
                throw new Exception("SMDC程序目录必填");
            }
            // For an add, the process directory must not exist yet. For an edit, an existing
            // directory must hold exactly one MELLARIARun executable at its top level
            // (MELLARIARun.exe on Windows); a directory that does not exist passes this step.
            if (Directory.Exists(item.ProcessPath))
            {
                if (isAdd)
                {
                    throw new Exception("当前目录存在相同的文件名称，请重新命名");
                }
                else
                {
                    var fileNames = Directory.GetFiles(item.ProcessPath, RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? "MELLARIARun.exe" : "MELLARIARun");
                    if (fileNames?.Length != 1)
                    {
                        throw new Exception("该目录不是SMDC程序目录，请指定新程序目录");
                    }
                }
            }

            if (string.IsNullOrWhiteSpace(item.EditProjectPath))
            {
                throw new Exception("SMDC程序目录必填");
            }

            // A null list from the service is treated as empty, so the duplicate checks below
            // pass.
            var registerInfos = _registerService.GetAllRegisterInfos() ?? new List<RegisterInfo>();

            // Duplicates are checked only within the same group (main or not), skipping the
            // entry's own Id; the raw paths are compared exactly and case-sensitively.
            if (registerInfos.Any(t => t.ProcessPath == item.ProcessPath && t.IsMainProgram == item.IsMainProgram && t.Id != item.Id))
            {
                throw new Exception("SMDC程序目录已存在，请重新输入");
            }
            // Every add or edit needs a main-program entry with a process path to exist.
            var mainInfo = registerInfos.FirstOrDefault(t => t.IsMainProgram) ?? throw new Exception("请先安装SMDC运行时");

            if (string.IsNullOrWhiteSpace(mainInfo.ProcessPath))
            {
                throw new Exception("SMDC运行时异常，请重新安装SMDC运行时");
            }

            // A plain prefix test on the raw strings; it applies only to non-main entries.
            if (item.ProcessPath.StartsWith(mainInfo.ProcessPath) && !item.IsMainProgram)
            {
                throw new Exception("多进程目录不能在SMDC安装目录下");
            }

            // Zero counts as not given; other out-of-range values are caught by the range check
            // further down.
            if (item.EditWebApiPort == 0)
            {
                throw new Exception("WebApi端口必填");
            }
            
            // Separators become slashes, and a relative ./ path is resolved against the process
            // directory: with ProcessPath D:/Run1, .\Proj becomes ./Proj, then D:/Run1/Proj.
            item.EditProjectPath=item.EditProjectPath.Replace("\\", "/");
            if (item.EditProjectPath.StartsWith("./"))
            {
                item.EditProjectPath = Path.Combine(item.ProcessPath, item.EditProjectPath.Substring(2, item.EditProjectPath.Length - 2)).Replace("\\", "/");
            }

            if (string.IsNullOrEmpty(item.EditProjectPath))
            {
                throw new Exception("工程路径必填");
            }

            // The project folder must directly contain a .sproj file; if the folder is missing,
            // GetFiles throws and that exception's message is returned instead.
            if (Directory.GetFiles(item.EditProjectPath).FirstOrDefault(t => t.EndsWith(".sproj")) == null)
            {
                throw new Exception("工程路径不存在");
            }

            // Each stored ProjectPath is compared by its parent folder with slash separators
            // against the normalized EditProjectPath, within the same group and excluding the
            // entry itself.
            if (registerInfos.Any(t => Path.GetDirectoryName(t.ProjectPath)?.Replace("\\", "/") == item.EditProjectPath && t.IsMainProgram == item.IsMainProgram && t.Id != item.Id))
            {
                throw new Exception("工程路径重复");
            }

            // 1 to 65535 is the valid TCP port range.
            if (item.EditWebApiPort < 1 || item.EditWebApiPort > 65535)
            {
                throw new Exception("端口范围1-65535");
            }

            // WebApiPort must be unique within the same group, excluding the entry itself.
            if (registerInfos.Any(t => t.WebApiPort == item.EditWebApiPort && t.IsMainProgram == item.IsMainProgram && t.Id != item.Id))
            {
                throw new Exception("WebApi端口重复");
            }
        }

        /// <summary>
        /// 获取驱动升级信息
        /// </summary>
        [HttpGet("GetDriveUpdateInfos")]
        public List<DriveUpdateModel> GetDriveUpdateModels()
        {
            var driveUpdateInfos = new List<DriveUpdateModel>();
            var registerinfos=_registerService.GetAllRegisterInfos();
            foreach (var registerinfo in registerinfos)
            {
                // Returns a bare list rather than an ApiResult, and disabled entries are never
                // queried.
                if (!registerinfo.IsEnable)
                {
                    //没启用的跳过
                    continue;
                }
               
                try
                {
                    var httpResult = new WebApiHelper($"http://127.0.0.1:{registerinfo.WebApiPort}/dataService/webapi/IOTService/QueryHasDriveUpdate").POST<DriveUpdateModel>();
                    if (!string.IsNullOrEmpty(httpResult))
                    {
                        var updateinfo = JsonConvert.DeserializeObject<DriveUpdateModel>(httpResult);
                        // Only replies with both Version and Id count as pending updates. Each is
                        // stamped with the entry's project name and process id, which
                        // DriveUpdateModels later uses to find the entry again.
                        if (updateinfo!=null&&!string.IsNullOrEmpty(updateinfo.Version)&&!string.IsNullOrEmpty(updateinfo.Id))
                        {
                            updateinfo.ProjectName = registerinfo.ProjectName;
                            updateinfo.ProcessId = registerinfo.ProcessId.Value;
                            driveUpdateInfos.Add(updateinfo);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A failing process is logged and skipped, so the remaining processes are
                    // still reported.
                    NLogHelper.Error(ex.ToString());
                    continue;
                }
                
            }
            return driveUpdateInfos;
        }

        /// <summary>
        /// 驱动升级
        /// </summary>
        [HttpPost("DriveUpdateModels")]
        public ApiResult DriveUpdateModels([FromBody]List<DriveUpdateInfo> updateInfos)
        {
            var apiResult = new ApiResult() { IsSuccess = true };
            // A null list does nothing and reports success.
            if (updateInfos != null)
            {
                foreach (var updateInfo in updateInfos)
                {
                    try
                    {
                        // The process id from GetDriveUpdateModels locates the entry and, through
                        // it, the WebApiPort to call.
                        var registerInfo = GetRegisterInfo(updateInfo.ProcessId);
                        var url = $"http://localhost:{registerInfo.WebApiPort}/dataService/webapi/IOTService/DriveUpdate";
                        NLogHelper.Info("驱动升级url:" + url);
                        new WebApiHelper(url).POST<DriveUpdateModel>(updateInfo.Id, updateInfo.IsUpdate);
                    }
                    catch (Exception ex)
                    {
                        // One failure marks the whole result failed and appends the full exception
                        // text to Msg, but the remaining items are still sent; several failures
                        // are joined without a separator.
                        apiResult.IsSuccess = false;
                        apiResult.Msg += ex?.ToString();
                        NLogHelper.Error(ex.ToString());
                    }
                }
            }
            return apiResult;
        }

        /// <summary>
        /// 获取多进程信息
        /// </summary>
        private RegisterInfo GetRegisterInfo(int processId)
        {
            // Matches only entries that currently have a process id set; the first match wins.
            return _registerService.GetAllRegisterInfos().FirstOrDefault(t => t.ProcessId.HasValue&& t.ProcessId.Value==processId) ?? throw new Exception($"找不到路径为{processId}的进程注册信息");
        }

        /// <summary>
        /// 进行驱动升级
        /// </summary>
        [HttpPost("DriveUpdate")]
        public bool DriveUpdate([FromBody] DriveUpgradeModel driveUpgradeModel)
        {
            if (driveUpgradeModel != null)
            {
                NLogHelper.Info("开始升级驱动：" + JsonConvert.SerializeObject(driveUpgradeModel));
                // The upgrade runs on a background task, and its outcome or any exception is not
                // reported back to this request.
                Task.Factory.StartNew(() =>
                {
                    driveUpgradeModel.Update(_registerService);
                });
            }
            // True is returned at once, even for a null model.
            return true;
        }

    }
}
