/*
 * Supervises the MELLARIARun processes registered with IRegisterService and keeps them in the
 * state their registrations ask for. Monitor optionally switches the register service to
 * multi-process mode and then starts three self-rescheduling background loops. One drains the
 * per-path queue of edit-status requests every second and starts, stops or restarts the process.
 * One checks every 10 seconds that enabled registrations really have a running process, repairing
 * their status or queueing a start. One launches an IoT connection check per enabled path every 5
 * seconds. Processes are found by listing MELLARIARun processes whose executable sits directly
 * inside the registered directory, and Dispose only clears isStart, which each loop checks before
 * its next round.
 */
using ZALVIRIO.SCADC.MonitorCommon;
using ZALVIRIO.SCADC.MonitorCommon.Enums;
using ZALVIRIO.SCADC.MonitorCommon.Helper;
using ZALVIRIO.SCADC.MonitorCommon.Interface;
using ZALVIRIO.SCADC.MonitorCommon.Models;
using ZALVIRIO.SCADC.MonitorCommon.Services;
using System.Collections.Concurrent;
using Newtonsoft.Json.Linq;
using System.Runtime;

namespace MonitorServiceAspnet
{
    /// <summary>
    /// SMDC监控
    /// </summary>
    public class MELLARIAMonitor : IDisposable
    {
        /// <summary>
        /// SMDC服务名
        /// </summary>
        private const string MELLARIA = "MELLARIARun";

        /// <summary>
        /// 注册服务
        /// </summary>
        private readonly IRegisterService registerService;

        /// <summary>
        /// cpu阈值
        /// </summary>
        public decimal CpuUpperLimit
        {
            get
            {
                // Cached in a static field shared by every instance; zero means not loaded yet,
                // and a configured value of zero or less falls back to 80, e.g. config 0 gives 80
                // and the config is not read again.
                if (cpuUpperLimit == 0)
                {
                    var config = registerService.GetMonitorConfig();
                    if (config.CpuUpperLimit > 0)
                    { cpuUpperLimit = config.CpuUpperLimit; }
                    else
                    { cpuUpperLimit = 80; }
                }
                return cpuUpperLimit;
            }
        }

        /// <summary>
        /// cpu阈值
        /// </summary>
        private static decimal cpuUpperLimit = 0;

        /// <summary>
        /// WorkSetting阈值
        /// </summary>
        public decimal WorkSettingUpperLimit
        {
            get
            {
                // Same lazy rule as CpuUpperLimit: non-positive configured values become 80 and
                // are then cached in the static field.
                if (workSettingUpperLimit == 0)
                {
                    var config = registerService.GetMonitorConfig();
                    if (config.WorkSettingUpperLimit > 0)
                    { workSettingUpperLimit = config.WorkSettingUpperLimit; }
                    else
                    { workSettingUpperLimit = 80; }
                }
                return workSettingUpperLimit;
            }
        }

        /// <summary>
        /// WorkSetting阈值
        /// </summary>
        private static decimal workSettingUpperLimit = 0;

        /// <summary>
        /// 是否是多进程模式
        /// </summary>
        public bool IsMultiProcess
        {
            get
            {
                // Read from the config on every access, unlike the two limits, so a config change
                // is seen by the next start, stop or restart decision.
                return registerService.GetMonitorConfig().EnableMultiProcess;
            }
        }

        /// <summary>
        /// SMDC操作命令
        /// </summary>
        private static readonly IOSCommand osCommand = BaseCommand.GetOSCommand();

        /// <summary>
        /// 启动服务
        /// </summary>
        private bool isStart = true;

        /// <summary>
        /// IIOT任务
        /// </summary>
        private readonly ConcurrentDictionary<string, Task> iiotTaskDic = new ConcurrentDictionary<string, Task>();

        /// <summary>
        /// 构造方法
        /// </summary>
        public MELLARIAMonitor(IRegisterService registerService)
        {
            this.registerService = registerService;
        }

        /// <summary>
        /// 监控处理(MELLARIA、进程状态的监控)
        /// </summary>
        public void Monitor()
        {
            try
            {
                // A failure here is only logged, so the three loops below still start.
                var config = registerService.GetMonitorConfig();
                if (config.EnableMultiProcess == true)
                {
                    NLogHelper.Warn("启动多进程");
                    registerService.EnableMultiProcess();
                }

            }
            catch (Exception ex)
            {
                NLogHelper.Warn("启动多进程错误：" + ex);
            }
            // The returned tasks are not awaited; each loop keeps itself alive by starting a new
            // task from its finally block.
            MonitorMellariaTask();
            MonitorProcessTask();
            MonitorIOTTask();
        }

        /// <summary>
        /// 结束监控
        /// </summary>
        public void Dispose()
        {
            isStart = false;
            NLogHelper.Info("监控程序停止");
        }

        /// <summary>
        /// SMDC任务
        /// </summary>
        private Task MonitorMellariaTask()
        {
            return Task.Run(async () =>
            {
                // Checked once per round; after Dispose the next round does nothing and schedules
                // no successor, which ends the loop.
                if (isStart)
                {
                    try
                    {

                        // On false, the return below still runs the finally block, so polling
                        // continues every second.
                        if (osCommand.IsMELLARIA11())
                        {
                            var pTaskDic = registerService.GetTaskDic();
                            var tasks = new List<Task>();
                            // Outer key is the registered process directory; inner keys are
                            // DateTime ticks of each request and values are the requested
                            // EditStatusEnum as int.
                            foreach (var item in pTaskDic ?? new ConcurrentDictionary<string, ConcurrentDictionary<long, int?>>())  //进程队列的字典 key :processPath    v :进程队列
                            {
                                string processPath = item.Key;   
                                var tasksForProcess = item.Value;    
                                if (!tasksForProcess.IsEmpty)
                                {
                                    // Only the newest request counts: with entries 100 → Normal
                                    // and 200 → Disable, the process is stopped and the Normal
                                    // request is discarded.
                                    var (time, editStatus) = tasksForProcess.MaxBy(t => t.Key);      //MaxBy--获取最大信息 
                                    try
                                    {
                                        MonitorMELLARIA(processPath, editStatus);   //开启关闭或重启进程
                                    }
                                    catch (Exception ex)
                                    {
                                        NLogHelper.Error("监控进程" + processPath + "失败，原因：" + ex); 
                                    }
                                    finally
                                    {
                                        // Only keys up to the handled tick are removed, so a
                                        // request added while this one ran stays for the next
                                        // round; this runs even when MonitorMELLARIA throws, so an
                                        // unsupported status is dropped rather than retried.
                                        var remove = tasksForProcess.Keys.Where(t => t <= time).ToList();   // 把过往的信息全部清除，最后启动的信息才有时效性
                                        remove.ForEach(t => tasksForProcess.TryRemove(t, out _));
                                    }
                                }
                            }
                        }
                        else
                        {
                            return;//没有可管控进程
                        }
                    }
                    catch (Exception ex)
                    {
                        NLogHelper.Error("SMDC任务监控发生异常：" + ex);
                    }
                    finally
                    {
                        // The next round starts through a new Task.Run, so the call stack does not
                        // grow between rounds.
                        await Task.Delay(1000);
                        MonitorMellariaTask();
                    }
                }
            });
        }

        /// <summary>
        /// 监控SMDC
        /// </summary>
        private void MonitorMELLARIA(string processPath, int? editStatus)
        {
            // A null status or any value outside the four handled cases falls through to the
            // exception, which the caller logs.
            if (editStatus.HasValue)
            {
                switch (editStatus.GetValueOrDefault())
                {
                    // Disable and Delete both only stop the process.
                    case (int)EditStatusEnum.Disable:
                    case (int)EditStatusEnum.Delete:
                        NLogHelper.Info($"停止进程：{processPath}  status:{editStatus}");

                        StopMellaria(processPath);
                        return;
                    case (int)EditStatusEnum.Normal:
                        NLogHelper.Info("启动进程：" + processPath);

                        StartMellaria(processPath);
                        return;
                    case (int)EditStatusEnum.Edit:
                        // Edit stops and starts the process even when it is already running.
                        RestartMellaria(processPath);
                        return;
                }
            }
            throw new NotSupportedException($"不支持的编辑状态：{editStatus}");
        }

        /// <summary>
        /// 重启SMDC
        /// </summary>
        private void RestartMellaria(string processPath)
        {
            // GetMellariaProcessId has three outcomes: null for no matching process, -1 for a
            // lookup error, otherwise the pid.
            var id = GetMellariaProcessId(processPath);
            if (id == null)
            {
                // With no running process a restart is a plain start: in multi-process mode the
                // executable in the directory is launched, otherwise the service is started by
                // name.
                if (IsMultiProcess)  // 多进程模式 已经没有进程了(代表进程已经崩溃、被关闭)
                {
                    processPath = Path.Combine(processPath, MELLARIA);
                    osCommand.StartProcess(processPath);  //重启
                }
                else
                {
                    osCommand.StartService(MELLARIA);//重新启动
                }
                return;
            }
            else if (id == -1)
            {
                // The caller has already dequeued this request, so after a lookup error it is not
                // retried.
                NLogHelper.Warn(processPath + " 获取id 出错");
                return;
            }

            if (IsMultiProcess)
            {
                osCommand.StopProcessById(id.Value);
                // Polls up to 30 times at 1 s intervals, and the check that finds the process gone
                // can itself wait 3 s because GetMellariaProcessId retries once; a -1 result
                // counts as still running, and if the process outlives the limit the start is
                // skipped.
                for (var i = 0; GetMellariaProcessId(processPath) != null; i++)  //关闭进程 再启动，最多等30秒
                { if (i == 30) { NLogHelper.Warn(processPath + " 30秒内未停止，取消重启"); return; } Thread.Sleep(1000); }
                // processPath is a directory and the executable is expected at
                // <directory>/MELLARIARun, the same layout IsDirectSubfile matches.
                processPath = Path.Combine(processPath, MELLARIA);  
                osCommand.StartProcess(processPath); //启动
            }
            else
            {
                // In service mode stop and start go by the service name MELLARIARun, while the
                // wait still watches this directory's process.
                osCommand.StopService(MELLARIA);  //重启服务   关闭进程 再启动，最多等30秒
                for (var i = 0; GetMellariaProcessId(processPath) != null; i++)
                { if (i == 30) { NLogHelper.Warn(processPath + " 30秒内未停止，取消重启"); return; } Thread.Sleep(1000); }
                osCommand.StartService(MELLARIA);
            }
        }

        /// <summary>
        /// 启动SMDC
        /// </summary>
        private void StartMellaria(string processPath)
        {
            // A -1 lookup error counts as running, so no start is attempted in that case.
            var status = GetMellariaProcessId(processPath) != null;
            if (!status)//进程未启动
            {
                // The combined path is only used by StartProcess; service mode starts by name.
                processPath = Path.Combine(processPath, MELLARIA);
                if (IsMultiProcess)
                {
                    
                    osCommand.StartProcess(processPath);  //开启
                }
                else//服务启动
                {
                    osCommand.StartService(MELLARIA);
                }
            }
        }

        /// <summary>
        /// 停止进程
        /// </summary>
        private void StopMellaria(string processPath)
        {
            // Null means the lookup failed and an empty sequence means nothing to stop; the query
            // is lazy, so matching actually runs while the foreach enumerates it.
            var pids = GetMellariaProcessIds(processPath);  // 找到进程对应的进程id
            if (pids != null)
            {
                foreach (var pid in pids)  //进程 id
                {
                    try
                    {
                        // The runner of each matching registration is asked over HTTP to exit
                        // before the pid is killed; with several pids the notification repeats for
                        // each.
                        NotifyStop(processPath);
                        osCommand.StopProcessById(pid);//根据进程Id关闭进程
                    }
                    catch (Exception ex)
                    {
                        NLogHelper.Info($"停止{processPath}, id{pid} 失败：{ex}");
                    }
                }
            }
        }

        /// <summary>
        /// 通知进程停止
        /// </summary>
        /// <param name="processPath"></param>
        private void NotifyStop(string processPath)
        {
            try
            {
                // Matching here uses exact, case-sensitive string equality on ProcessPath, unlike
                // the case-insensitive directory test used to find pids.
                var infos = this.registerService.GetAllRegisterInfos();
                if (infos != null)
                    foreach (var item in infos)
                    {
                        // Each registration has its own try, so one failing POST does not stop the
                        // notices to the others.
                        try
                        {
                            if (processPath==item.ProcessPath)   //比对进程的路径
                            {
                                // Each registration's runner listens on its own local web API
                                // port; the POST's response is ignored.
                                var requestUri = $"http://localhost:{item.WebApiPort}/dataService/webapi/IOTService/ExitRunner";
                                NLogHelper.Error("开始停止进程" + item.ProjectName + " url:" + requestUri);                 
                                var webhelper = new WebApiHelper(requestUri);//通知自动返回的地址
                                webhelper.POST<string>();//向Runner发送停止命令
                                continue;
                            }
                        }
                        catch (Exception ex)
                        {
                            NLogHelper.Error($"停止进程端口：{item.WebApiPort}失败：{ex}");
                        }
                    }
            }
            catch (Exception ex)
            {
                NLogHelper.Error($"通知 {processPath}停止服务失败：{ex}");
            }
        }

        /// <summary>
        /// 进程状态任务
        /// </summary>
        private Task MonitorProcessTask()
        {
            return Task.Run(async () =>
            {
                if (isStart)
                {
                    try
                    {

                        if (osCommand.IsMELLARIA11())
                        {

                            // Repairs registration state from what is actually running, every 10
                            // seconds.
                            var registerInfos = registerService.GetAllRegisterInfos();   // 获取到所有的注册信息
                            var isChangeStatus = false;
                            foreach (var item in registerInfos)
                            {
                                var processPath = item.ProcessPath;
                                // Registrations without a path or not enabled are skipped
                                // entirely.
                                if (!string.IsNullOrWhiteSpace(processPath))
                                {
                                    if (item.IsEnable)
                                    {
                                        var id = GetMellariaProcessId(processPath);  //通过进程路径 调出进程的id
                                        if (id != null)
                                        {
                                            // -1表示获取到了进程，但是没有获取到进程信息
                                            if (id == -1)
                                            {
                                                NLogHelper.Warn($"{item.ProcessPath} 未获取到进程信息");
                                            }
                                            else
                                            {
                                                // Already consistent entries are left untouched, so
                                                // SaveProcessInfo only runs when something was
                                                // repaired.
                                                if (item.Status == "正在运行" && item.RegisterTime.HasValue) //状态与注册时间都正常
                                                {
                                                    continue;
                                                }

                                                // A process alone is not enough: its web API must
                                                // answer IsConnection before the entry is marked
                                                // running, so a process still starting is reconciled
                                                // on a later round.
                                                if (IsWebRunning(item.WebApiPort))  //运行时 把状态 修改成  运行的状态
                                                {
                                                    NLogHelper.Warn($"检测到运行中的进程{id}注册的SMDC运行状态异常({item.Status})或注册时间异常（{item.RegisterTime}），准备修复");
                                                    item.Status = "正在运行";
                                                    item.ProcessId = id;   //进程id
                                                    item.RegisterTime = DateTime.Now; //修改注册时间
                                                    isChangeStatus = true;
                                                }
                                            }
                                        }
                                        else//没有获取到进程
                                        {
                                            NLogHelper.Warn($"检测到启用的进程{item.ProcessId}-{item.ProcessPath}没有运行，准备修复");
                                            item.Status = "停止";

                                            item.ProcessId = null;
                                            // Queues a Normal request keyed by the current ticks;
                                            // MonitorMellariaTask picks it up within about a
                                            // second and starts the process, and GetOrAdd creates
                                            // the per-path queue on first use.
                                            registerService.GetTaskDic().GetOrAdd(item.ProcessPath, new ConcurrentDictionary<long, int?>())[DateTime.Now.Ticks] = (int)EditStatusEnum.Normal;    //重新启动
                                            isChangeStatus = true;
                                        }
                                    }
                                }
                            }
                            if (isChangeStatus)
                            {
                                // One save covers every entry changed in this round.
                                registerService.SaveProcessInfo();  //保存进程的信息
                            }
                        }
                        else
                        {
                            return;//没有可管控进程
                        }
                    }
                    catch (Exception ex)
                    {
                        NLogHelper.Error($"SMDC进程状态监控发生异常：{ex}");
                    }
                    finally
                    {
                        // The pause is counted from the end of the round, so the period stretches
                        // when lookups or their 3 s retries are slow.
                        await Task.Delay(10 * 1000);  //10000毫秒
                        MonitorProcessTask();
                    }
                }
            });
        }

        /// <summary>
        /// 定时检测IOT是否需要启动或停止
        /// </summary>
        private Task MonitorIOTTask()
        {
            return Task.Run(async () =>
            {
                if (isStart)
                {
                    try
                    {
                        if (osCommand.IsMELLARIA11())
                        {
                            // 获取到全部已启动进程 逐个进程判断是否为启用状态，若为启用状态，则启动iiot监控
                            var regs = registerService.GetAllRegisterInfos();
                            foreach (var reg in regs)
                            {
                                var processPath = reg.ProcessPath;  //获取到进程的路径
                                if (!string.IsNullOrWhiteSpace(processPath))  //进程路径不能为空才能执行操作
                                {
                                    //进程已启用
                                    if (reg.IsEnable)
                                    {
                                        // At most one IoT task per path is kept; finished tasks
                                        // stay in the dictionary, so a path is checked once per
                                        // enable period until it is disabled and its entry
                                        // removed.
                                        if (!iiotTaskDic.ContainsKey(processPath))   //多进程任务正在进行 则不会重复开启任务
                                        {
                                            iiotTaskDic[processPath] = MonitorIOT(reg);
                                        }
                                    }
                                    else
                                    {
                                        //停止已禁用的进程IIOT任务
                                        if (iiotTaskDic.ContainsKey(processPath))
                                        {
                                            // Removing the entry does not stop a running check; it
                                            // only lets a new one start once the path is enabled
                                            // again.
                                            iiotTaskDic.TryRemove(processPath, out var task);
                                        }
                                    }
                                }
                            }
                        }
                        else
                        {
                            return;//没有可管控进程
                        }

                    }
                    catch (Exception ex)
                    {
                        NLogHelper.Error($"IOT监控发生异常：{ex}");
                    }
                    finally
                    {
                        // Like the other loops, this finally also runs after the early return, so
                        // IoT polling continues every 5 s.
                        await Task.Delay(5 * 1000);   //5000毫秒
                        MonitorIOTTask();

                    }
                }
            });
        }

        /// <summary>
        /// 监控IOT是否已连接
        /// </summary>
        private Task MonitorIOT(RegisterInfo info)
        {
            // Runs on the thread pool because the connection check can block for about 30 s.
            return Task.Run(() =>
            {
                try
                {
                    string projPath = info.ProjectPath;  //获取到工程路径
                    // IoT is skipped when the project's IOTService.scfg has Enable false or cannot
                    // be read.
                    if (!IsEnableIot(projPath)) return;   //若是未启用  则直接返回
                    if (IsIotOfMellariaConnected(info.WebApiPort)) return;          //MELLARIA 若是已经连接了 直接返回
                    // Only reached when the runner reports no MQTT connection after all retries.
                    StartIOT(info);   //启动IOT
                }
                catch (Exception ex)
                {
                    NLogHelper.Error($"IOT防变砖任务发生异常：{ex}");
                }
            });
        }

        /// <summary>
        /// 启动进程IOT监控
        /// </summary>
        private static void StartIOT(RegisterInfo info)
        {
            try
            {
                var processPath = info.ProcessPath;  //获取到进程路径
                if (string.IsNullOrWhiteSpace(processPath))  
                {
                    throw new Exception("程序路径为空");
                }
                var iotServiceConfig = GetIotServiceConfig(info.ProjectPath);

                // A missing or malformed value, such as a non-numeric MqttPort, throws and is
                // logged below.
                string MqttServer = iotServiceConfig["MqttServer"].ToString();           
                int MqttPort = Convert.ToInt32(iotServiceConfig["MqttPort"].ToString());
                string MqttID = iotServiceConfig["MqttID"].ToString();                
                string MqttAccount = iotServiceConfig["MqttAccount"].ToString();        
                string MqttPassword = iotServiceConfig["MqttPassword"].ToString();      
                string GatewaySN = iotServiceConfig["GatewaySN"].ToString();          
                // IOTService gets the runner's web API port and directory; the started instance is
                // not kept here.
                new IOTService(MqttServer, MqttPort, MqttID, MqttAccount, MqttPassword, info.WebApiPort, processPath).Start();
            }
            catch (Exception ex)
            {
                NLogHelper.Error("启动IOT监控任务失败：" + ex);
            }
        }

        /// <summary>
        /// 检查此端口的Iot是否已连接
        /// </summary>
        private static bool IsIotOfMellariaConnected(int webApiPort)
        {
            try
            {
                string url = $"http://localhost:{webApiPort}/dataService/webapi/IOTService/MqttIsConnected/1";
                //最多检测10次，每次间隔3秒
                bool status = false;
                int i = 0;
                // Up to 10 attempts with 3 s pauses: a true answer returns at once, while ten
                // false answers or refused connections give false after about 30 s.
                do
                {
                    try
                    {
                        status = WebHelper.Post<bool>(url);
                        if (!status)
                        {
                            Thread.Sleep(3000);
                            i++;
                        }
                    }
                    catch (Exception ex)
                    {
                        //"由于目标计算机积极拒绝，无法连接"
                        Thread.Sleep(3000);
                        i++;
                    }
                }
                while (!status && i < 10);
                return status;
            }
            catch (Exception ex)
            {
                NLogHelper.Info($"检查SMDC的IOT连接结果发生异常：{ex}");
                return false;
            }
        }

        /// <summary>
        /// 是否web局访问
        /// </summary>
        public static bool IsWebRunning(int webApiPort)
        {
            bool running;
            try
            {
                string localUrl = $"http://localhost:{webApiPort}/DataService/WebApi/IsConnection?api_key=isconnect";
                // Any exception, such as a refused connection or a body that is not a boolean,
                // yields false.
                running = WebHelper.Get<bool>(localUrl);
            }
            catch (Exception)
            {
                running = false;
            }
            return running;
        }

        /// <summary>
        /// 获取SMDC进程Id
        /// </summary>
        /// <param name="processPath"></param>
        /// <returns></returns>
        private static int? GetMellariaProcessId(string processPath)
        {
            try
            {
                // A blank path throws into the catch below, so callers see -1 rather than null.
                if (string.IsNullOrWhiteSpace(processPath))
                {
                    throw new Exception("进程注册信息的进程路径为空");
                }
                
                var process = GetProcessInfo(processPath);  // 获取到程序的信息
                // One retry after 3 s covers a momentary miss; a process that stays absent costs
                // every caller this delay.
                if (process == null)
                {
                    NLogHelper.Warn("获取进程 " + processPath + " 失败，3s后重试");
                    Thread.Sleep(3000);
                    process = GetProcessInfo(processPath);
                }

                return process?.ProcessId;
            }
            catch (Exception ex)   
            {
                NLogHelper.Warn($"获取进程信息失败，异常信息：{ex}");
                // -1 separates a failed lookup from null, which means no matching process.
                return -1;//发生错误报-1
            }
        }

        /// <summary>
        /// 获取进程信息
        /// </summary>
        private static ProcessInfo? GetProcessInfo(string processPath)
        {
            if (string.IsNullOrWhiteSpace(processPath))
            {
                throw new Exception("进程注册信息的进程路径为空");
            }

            ProcessInfo? processInfo = null;
            // Lists every MELLARIARun process and keeps the first whose executable sits directly
            // in processPath.
            var processInfos = osCommand.GetProcessInfos(MELLARIA);   // 没有匹配到进程路径 processInfo不会被赋值 所以会返回null
            // Whole path segments are compared, so a process in a subfolder or in a sibling folder
            // with a longer name is not matched.
            processInfo = processInfos.FirstOrDefault(t => t.ProcessPath != null && IsDirectSubfile(processPath, t.ProcessPath)); 
                        // MELLARIA 与 MELLARIA_V3_2  processPath是SMDC  t.processPath是SMDC_V3_2   
            return processInfo;
        }

        /// <summary>
        /// 获取SMDC进程Ids
        /// </summary>
        /// <param name="processPath"></param>
        /// <returns></returns>
        private static IEnumerable<int>? GetMellariaProcessIds(string processPath)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(processPath))
                {
                    throw new Exception("进程注册信息的进程路径为空");
                }

                var infos = osCommand.GetProcessInfos(MELLARIA);  //name=MELLARIARun     

                // Same matching as GetProcessInfo but yields every pid, so StopMellaria stops all
                // copies running from the directory.
                return infos.Where(t => t.ProcessPath != null && IsDirectSubfile(processPath, t.ProcessPath)).Select(o => o.ProcessId);
            }
            catch (Exception ex)
            {
                NLogHelper.Warn($"获取进程信息失败，异常信息：{ex}");
                return null;
            }
        }

        /// <summary>
        /// 获取Iot服务配置信息
        /// </summary>
        private static JToken GetIotServiceConfig(string projectPath)  
        {
            try
            {
                // The config sits in a Modules folder beside the project file, e.g. project
                // /p/x.proj gives /p/Modules/IOTService.scfg.
                var projDir = Path.GetDirectoryName(projectPath); // 获取工程目录
                if (string.IsNullOrWhiteSpace(projDir))
                {
                    throw new Exception("工程目录为空");
                }
                var iotServicePath = Path.Combine(projDir ,"Modules","IOTService.scfg");  // 路径下的IOTService.scfg文件
                var root = CommonHelper.LoadJsonConfig<JObject>(iotServicePath);

                // Only the ServerConfig section is returned; IsEnableIot and StartIOT both read
                // their keys from it.
                return root["ServerConfig"];
            }
            catch (Exception ex)
            {
                // Every failure is rethrown as a plain Exception whose message carries the
                // original exception text.
                throw new Exception($"获取工程配置文件IotService.scfg失败，原因：{ex}");
            }
        }

        /// <summary>
        /// 是否启动了IIOT
        /// </summary>
        private static bool IsEnableIot(string projectPath)  
        {
            try
            {
                var iotServiceConfig = GetIotServiceConfig(projectPath);
                // The Enable value's text is parsed, so "True" or "true" enable IoT; text that is
                // not a boolean throws and yields false.
                return Convert.ToBoolean(iotServiceConfig["Enable"].ToString());
            }  
            catch (Exception ex)
            {
                NLogHelper.Error(ex.ToString());
                return false;
            }
        }

        /// <summary>
        /// 路径是否是其的直接子级
        /// </summary>
        private static bool IsDirectSubfile(string parentPath, string childPath)
        {
            // Both paths are made absolute first, so relative paths and . or .. segments compare
            // correctly.
            parentPath = Path.GetFullPath(parentPath);
            childPath = Path.GetFullPath(childPath);
            var parentArray = parentPath.Split(Path.DirectorySeparatorChar);
            var childArray = childPath.Split(Path.DirectorySeparatorChar);
            // The child must have exactly one more segment: "/opt/a" against "/opt/a/MELLARIARun"
            // gives 3 and 4 segments and passes, while "/opt/a/b/MELLARIARun" gives 5 and fails.
            if (childArray.Length != parentArray.Length + 1)
            { return false; }

            for (int i = 0; i < parentArray.Length; i++)
            {
                // Segments compare ignoring case, so "/Opt/A" also matches "/opt/a/MELLARIARun".
                if (!parentArray[i].Equals(childArray[i], StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
            }

            return true;
        }
    }
}
