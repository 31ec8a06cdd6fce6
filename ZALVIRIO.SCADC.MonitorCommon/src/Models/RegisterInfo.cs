/*
 * Describes one registered process. Several of its properties are recomputed from files on disk
 * each time they are read. ProjectPath and ProjectName come from Startup.syscfg in ProcessPath,
 * and WebApiPort comes from Modules/DataService.scfg beside the project file. Because these are
 * getters, every serialization reads those files again. Status is read and written under a lock
 * and shows as empty while the entry is disabled, and IsEnableStr lets an edit state take
 * precedence over the enabled flag.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ZALVIRIO.SCADC.MonitorCommon.Enums;
using ZALVIRIO.SCADC.MonitorCommon.Helper;
using System;
using System.IO;
using System.Linq;
using System.Runtime.ConstrainedExecution;
using System.Web;

namespace ZALVIRIO.SCADC.MonitorCommon.Models
{
    public class RegisterInfo
    {
        /// <summary>
        /// Backing field for Status, accessed only under lockObject.
        /// </summary>
        private string _status;

        /// <summary>
        /// 服务编码
        /// </summary>
        [JsonProperty("id")]
        public string Id { get; set; }
        /// <summary>
        /// 进程编号
        /// </summary>
        [JsonProperty("processId")]
        public int? ProcessId { get; set; }
        /// <summary>
        /// 工程运行路径
        /// </summary>
        [JsonProperty("processPath")]
        public string ProcessPath { get; set; }
        /// <summary>
        /// 编辑进程路径
        /// </summary>
        [JsonProperty("editProjectPath")]
        public string EditProjectPath { get; set; }
        /// <summary>
        /// 工程路径
        /// </summary>
        [JsonProperty("projectPath")]
        public string ProjectPath => GetProjectPath();
        /// <summary>
        /// 项目名称，通过路径从工程文件中分析
        /// </summary>
        [JsonProperty("projectName")]
        public string ProjectName
        {
            // Example: the project path "D:/Proj/Line1.sproj" gives "Line1", and "pkg.v2.sproj"
            // gives "pkg.v2". A name like ".cfg" has its dot at index 0, which is not > 0, so it
            // is kept whole.
            get
            {
                var projectPath = GetProjectPath();
                if (string.IsNullOrEmpty(projectPath))
                {
                    return string.Empty;
                }
                var projectName = Path.GetFileName(projectPath);
                var lastIndex = projectName.LastIndexOf('.');
                if (lastIndex > 0)
                {
                    projectName = projectName.Substring(0, lastIndex);
                }
                return projectName;
            }
        }

        /// <summary>
        /// Guards only _status; the other properties are not locked.
        /// </summary>
        private readonly object lockObject = new object();

        /// <summary>
        /// 进程状态监控，为了防止锁死间隔，开启异线程（在创建为新进程确保监控自动刷新，但会涉及WebApiPort获取，为了确保延时创建时也能读取到WebApi，在读取方法中添加监控状态的变换）
        /// </summary>
        [JsonIgnore]
        public int MonitorStatus { get; set; }
        /// <summary>
        /// WebApi端口
        /// </summary>
        [JsonProperty("webApiPort")]
        public int WebApiPort => GetWebApiPort();
        /// <summary>
        /// 编辑监控成功的WebApi端口
        /// </summary>
        [JsonProperty("editWebApiPort")]
        public int EditWebApiPort { get; set; }
        /// <summary>
        /// 工程版本
        /// </summary>
        [JsonProperty("version")]
        public string Version { get; set; }
        /// <summary>
        /// 是否开启通讯监控
        /// </summary>
        [JsonProperty("isEnable")]
        public bool IsEnable { get; set; }
        /// <summary>
        /// 是否开启通讯监控
        /// </summary>
        [JsonProperty("isEnableStr")]
        public string IsEnableStr
        {
            // Delete is checked before Edit, and both are checked before IsEnable. A null
            // EditStatus matches neither, because int? == int is false for null, so it falls
            // through to the enabled text.
            get
            {
                if (EditStatus == (int)EditStatusEnum.Delete)
                {
                    return "删除中";
                }
                if (EditStatus == (int)EditStatusEnum.Edit)
                {
                    return "重启中";
                }
                return IsEnable ? "启用" : "停用";
            }
        }

        /// <summary>
        /// 0 无状态 1编辑-启用  2编辑-删除
        /// </summary>
        public int? EditStatus { get; set; } = 0;


        [JsonProperty("status")]
        public string Status
        {
            get
            {
                lock (lockObject)
                {
                    // While disabled, the getter returns "" but the stored value is kept, so
                    // re-enabling shows the previous status again.
                    return IsEnable ? _status : "";
                }
            }
            set
            {
                lock (lockObject)
                {
                    _status = value;
                }
            }
        }

        /// <summary>
        /// 备注
        /// </summary>
        [JsonProperty("remark")]
        public string Remark { get; set; }

        /// <summary>
        /// 是否主控
        /// </summary>
        [JsonProperty("isMainProgram")]
        public bool IsMainProgram { get; set; }

        
        /// <summary>
        /// 修改时间
        /// </summary>
        [JsonProperty("modifiedTime")]
        public DateTime ModifiedTime { get; set; }
        /// <summary>
        /// 修改时间
        /// </summary>
        [JsonProperty("modifiedTimeStr")]
        public string ModifiedTimeStr => ModifiedTime.ToString("yyyy-MM-dd HH:mm:ss");

        /// <summary>
        /// 创建时间
        /// </summary>
        [JsonProperty("createTime")]
        public DateTime CreateTime { get; set; }/// <summary>
        /// 创建时间
        /// </summary>
        [JsonProperty("createTimeStr")]
        public string CreateTimeStr => CreateTime.ToString("yyyy-MM-dd HH:mm:ss");
        /// <summary>
        /// 注册时间
        /// </summary>
        [JsonProperty("registerTime")]
        public DateTime? RegisterTime { get; set; }
        /// <summary>
        /// 注册时间
        /// </summary>
        [JsonProperty("registerTimeStr")]
        public string RegisterTimeStr => RegisterTime?.ToString("yyyy-MM-dd HH:mm:ss") ?? "";

        /// <summary>
        /// Reads the JSON in ProcessPath/Startup.syscfg and prefers CurrentProject, falling back to
        /// DefaultProject when CurrentProject is missing or empty. Any exception is logged and
        /// returned as an empty string.
        /// </summary>
        public string GetProjectPath()
        {
            try
            {
                if (string.IsNullOrEmpty(ProcessPath)) //没有路径
                {
                    return string.Empty;
                }
                var sysFilePath = Path.Combine(ProcessPath, "Startup.syscfg");
                if (!File.Exists(sysFilePath))
                {
                    return string.Empty;
                }
                var data = CommonHelper.LoadJsonConfig<JObject>(sysFilePath);

                var defaultProjectPath = data["DefaultProject"].ToString();
                var projectPath = data["CurrentProject"]?.ToString();

                return string.IsNullOrEmpty(projectPath) ? defaultProjectPath : projectPath;
            }
            catch (Exception ex)
            {
                NLogHelper.Error("获取工程项目地址失败：" + ex.Message);
                return string.Empty;
            }
        }

        /// <summary>
        /// Every failure ends in the catch and yields 7666, so a caller cannot tell the fallback
        /// apart from a configured port of 7666.
        /// </summary>
        public int GetWebApiPort()
        {
            try
            {
                var projectPath = GetProjectPath();
                // An empty project path cannot reach the file checks: either this call throws or
                // the null check below does, and both end in the fallback.
                var projectDir = Path.GetDirectoryName(projectPath);
                if (projectDir == null)
                {
                    throw new Exception("工程必须在文件夹中");
                }
                // Example: the project "D:/Proj/Line1.sproj" leads to
                // "D:/Proj/Modules/DataService.scfg".
                var dataModuleFile = Path.Combine(projectDir, "Modules", "DataService.scfg");
                if (!File.Exists(dataModuleFile))
                {
                    throw new Exception("DataService.scfg配置文件不存在");
                }
                var dataModel = JsonConvert.DeserializeObject<JObject>(File.ReadAllText(dataModuleFile));
                
                // DataLinks must be a list of objects that each have a Name; only the first one
                // named exactly "WebAPILink" is used. A missing DataLinks or Name throws and falls
                // back.
                JToken webApiLink = dataModel["DataLinks"].Where(t => t["Name"].ToString() == "WebAPILink").FirstOrDefault();
                if (webApiLink == null)
                {
                    throw new Exception("WebApi配置信息不存在");
                }
                // The port is read as text and converted, so a non-numeric value throws
                // FormatException and gives 7666.
                return Convert.ToInt32(webApiLink["LinkConfig"]["Port"].ToString());
            }
            catch (Exception ex)
            {
                NLogHelper.Error("获取WebApi接口出错,返回7666，原因：" + ex.Message);
                return 7666;
            }
        }
    }
}
