/*
 * Exposes HTTP endpoints that keep a local program folder in step with a remote file server. The
 * server address is stored as JSON in Config/FileServerConfig.scfg under the working directory:
 * SaveConfig writes it, and GetServerAddress reads it for GetDifferenceData, UpdateFiles and
 * SyncServer. Uploads are saved to tmpUploads, and UpdateLocalFiles later copies them to their
 * target folders. GetDifferenceData compares the server's MD5 values with the local files.
 * UpdateFiles downloads a package into DownLoadPackages and applies it to a program folder, and
 * SyncServer mirrors the server's files into ServerFiles.
 */
using ZALVIRIO.SCADA.FileService.Models;
using ZALVIRIO.SCADC.MonitorCommon;
using ZALVIRIO.SCADC.MonitorCommon.Helper;
using ZALVIRIO.SCADC.MonitorCommon.Interface;
using ZALVIRIO.SCADC.MonitorCommon.Models;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using ZALVIRIO.SCADC.MonitorCommon.UI;
using System.Security.AccessControl;

namespace ZALVIRIO.SCADA.FileService.Controllers
{
    [ApiController]
    [Route("[controller]")]
    public class FileController : ControllerBase
    {
        IRegisterService _registerService;
        /// <summary>
        /// Only GetWebApiPort is used here, to find the local web API port of the runtime in a
        /// program folder.
        /// </summary>
        private IUpdateService _updateService;
        /// <summary>
        /// OS-specific command set, chosen once per controller instance; UpdateFiles uses it to
        /// detect the runtime variant and to stop and start processes.
        /// </summary>
        private IOSCommand osCommand;
        public FileController(IRegisterService registerService,IUpdateService updateService)
        {
            _registerService = registerService;
            _updateService = updateService;
            this.osCommand = BaseCommand.GetOSCommand();
        }


        /// <summary>
        /// Saves each non-empty uploaded file to tmpUploads under the working directory, replacing
        /// any file of the same name, and reads its version resources. Only the last non-empty
        /// file's name, extension and versions are returned. If every file is empty, the call still
        /// succeeds with empty strings.
        /// </summary>
        [HttpPost("UploadFiles")]
        public async Task<ApiResult> UploadFiles(List<IFormFile> files)
        {
            try
            {
                if(files == null || files.Count == 0)
                {
                    return new ApiResult() { IsSuccess = false, Msg="必须上传文件"};
                }

                string filename = string.Empty;
                string fileExtension = string.Empty;
                string fileVersion = string.Empty;
                string productVersion = string.Empty;
                foreach (IFormFile file in files)
                {
                    if (file.Length > 0)
                    {
                        filename = Path.GetFileName(file.FileName);
                        fileExtension = Path.GetExtension(file.FileName);


                        // 本地文件路径
                        var uploadDir = Path.Combine(Environment.CurrentDirectory, "tmpUploads");
                        var filePath = Path.Combine(uploadDir,filename).Replace("\\", "/");
                        uploadDir =uploadDir.Replace("\\", "/");
                        //创建文件夹
                        if (!Directory.Exists(uploadDir))
                        {
                            Directory.CreateDirectory(uploadDir);
                        }
                        //删除原文件
                        if (System.IO.File.Exists(filePath))
                        {
                            // FileMode.CreateNew below throws if the file already exists, so an
                            // earlier upload with the same name has to be removed first.
                            System.IO.File.Delete(filePath);
                        }

                        // 读取流文件写到本地磁盘
                        using (var stream = new FileStream(filePath, FileMode.CreateNew))
                        {
                            await file.CopyToAsync(stream);
                        }

                        // Version resources are read from the saved copy; for files without them,
                        // FileVersion and ProductVersion can come back null.
                        var versionInfo = FileVersionInfo.GetVersionInfo(filePath);
                        fileVersion = versionInfo.FileVersion;
                        productVersion = versionInfo.ProductVersion;
                    }
                }
                return new ApiResult() { IsSuccess = true, Msg = "上传成功" ,Data=new { FileName=filename,FileExtension= fileExtension,FileVersion= fileVersion,ProductVersion= productVersion }};
            }
            catch (Exception ex)
            {
                // Failures are returned inside the result rather than as an HTTP error status,
                // with the exception object placed in Data.
                return new ApiResult() { IsSuccess = false,Data=ex ,Msg=ex.Message};
            }
           
        }


        [HttpGet("GetMellariaInstallPath")]
        public ApiResult GetMellariaInstallPath()
        {
            try {
                // Returns whatever install path the OS command set reports; an exception's message
                // goes into both Msg and Data.
                string mellariaPath = BaseCommand.GetOSCommand().GetMELLARIAInstallPath();
                return new ApiResult() { IsSuccess = true,Data=mellariaPath };

            }
            catch (Exception ex)
            {
                return new ApiResult() { IsSuccess = false ,Msg=ex.Message,Data=ex.Message};
            }
        }


        [HttpGet("CheckMellariaInstallPath")]
        public ApiResult CheckMellariaInstallPath(string path)
        {
            try
            {
                // A folder counts as an install path when it contains the run program, named with
                // .exe on Windows and without an extension elsewhere. A null path makes
                // Path.Combine throw, which is reported as failure.
                string runFilePath = Path.Combine(path, OperatingSystem.IsWindows() ? "MELLARIARun.exe" : "MELLARIARun").Replace("\\", "/");
                return new ApiResult() { IsSuccess = System.IO.File.Exists(runFilePath) };
            }
            catch (Exception ex)
            {
                return new ApiResult() { IsSuccess = false,Msg=ex.Message };
            }
             
        }
      

        /// <summary>
        /// Second step after UploadFiles: copies each named file from tmpUploads into its FileDir,
        /// creating the folder and overwriting any existing target. Files are handled in order, and
        /// the first failure ends the loop, so earlier copies stay in place while later ones are
        /// skipped.
        /// </summary>
        [HttpPost("UpdateLocalFiles")]
        public ApiResult UpdateLocalFiles(List<UpdateFileData> files)
        {
            try
            {
                //把上传到tmpUploads的文件复制到指定目录
                foreach (var file in files)
                {
                    var sourceFile = Path.Combine(Environment.CurrentDirectory, "tmpUploads", file.FileName).Replace("\\", "/");
                    Directory.CreateDirectory(file.FileDir);
                    System.IO.File.Copy(sourceFile, Path.Combine(file.FileDir, file.FileName).Replace("\\", "/"), true);
                }
                return new ApiResult() { IsSuccess = true };
            }
            catch(Exception ex)
            {
                return new ApiResult() { IsSuccess = false ,Msg=ex.Message};
            }
        }


        /// <summary>
        /// Serializes the whole config over any previous content of the same file that GetConfig
        /// and GetServerAddress read.
        /// </summary>
        [HttpPost("SaveConfig")]
        public ApiResult SaveConfig(FileServerConfig config)
        {
            ApiResult result = new ApiResult();
            result.IsSuccess = true;
            try
            {
              
                var localFolder = Path.Combine(Environment.CurrentDirectory, "Config");
                var localFile = Path.Combine(localFolder, "FileServerConfig.scfg");
                localFolder = localFolder.Replace("\\", "/");
                localFile = localFile.Replace("\\", "/");
                //创建文件夹
                if (!Directory.Exists(localFolder))
                {
                    Directory.CreateDirectory(localFolder);
                }
                string content = JsonConvert.SerializeObject(config);
                System.IO.File.WriteAllText(localFile, content);

               
            }
            catch(Exception ex)
            {
                result.IsSuccess = false;
                result.Msg= ex.Message;
                result.Data = ex;
            }

            return result;
        }

        /// <summary>
        /// Returns the stored config, or a new FileServerConfig with an empty Ip and port 7696 when
        /// nothing has been saved yet.
        /// </summary>
        [HttpGet("GetConfig")]
        public ApiResult GetConfig()
        {
            ApiResult result = new ApiResult();
            result.IsSuccess = true;
            try {
                var localFolder = Path.Combine(Environment.CurrentDirectory, "Config");
                var localFile = Path.Combine(localFolder, "FileServerConfig.scfg");
                localFolder = localFolder.Replace("\\", "/");
                localFile = localFile.Replace("\\", "/");

                FileServerConfig config =new FileServerConfig();
                if (System.IO.File.Exists(localFile))
                {
                    string content = System.IO.File.ReadAllText(localFile);
                    config = JsonConvert.DeserializeObject<FileServerConfig>(content);

                }

                result.Data=config;
            }
            catch(Exception ex)
            {
                result.IsSuccess = false;
                result.Msg= ex.Message;
            }
            return result;
        }



        /// <summary>
        /// Builds a per-file comparison between the server's file list and the local folder dir.
        /// The server address must be configured and dir must exist before any request is made.
        /// Local version and MD5 are filled only when the mapped local file exists, so a missing
        /// file keeps a null local MD5 and counts as different.
        /// </summary>
        [HttpGet("GetDifferenceData")]
        public ApiResult GetDifferenceData(string dir)
        {
            ApiResult result = new ApiResult();
            List<FileDifferenceInfo> differenceList = new List<FileDifferenceInfo>();
            try
            {
                string url = "http://{0}/api/FileServer/GetServerFileInfos";
                string ip = GetServerAddress();
                if (string.IsNullOrEmpty(ip))
                {
                    return new ApiResult() { IsSuccess = false, Msg = "请设置文件服务器地址" };
                }

                if (!Directory.Exists(dir))
                {
                    return new ApiResult() { IsSuccess = false, Msg = dir + "文件目录不存在，查询文件差异数据失败" };
                }

                // {0} becomes the ip:port pair returned by GetServerAddress.
                url = string.Format(url, ip);

                //获取服务器上文件数据
                var apiResult = WebHelper.Get<ApiResult>(url);
                if(apiResult != null && apiResult.IsSuccess)
                {
                     var serverFileInfos = CommonHelper.ConvertTo<List<FileDataInfo>>(apiResult.Data);
                    foreach (var info in serverFileInfos)
                    {


                        // IsDifference is computed from the two MD5 fields, so it is only
                        // meaningful once the local MD5 below has been set or left null.
                        FileDifferenceInfo diffInfo = new FileDifferenceInfo();
                        diffInfo.FileName = info.FileName;
                        diffInfo.ServerFileVersion = info.FileVersion;
                        diffInfo.Desc = info.Desc;
                        diffInfo.FilePath = info.FilePath;
                        diffInfo.IsDefault = info.IsDefault;
                        diffInfo.ServerFileMd5 = info.MD5;
                        diffInfo.LastDesc = info.LastDesc;

                        //获取服务器文件在本地文件夹下的md5
                        string localFile = Path.Combine(info.FilePath, info.FileName).Replace("根目录",dir) ;
                        // The server path uses a root token for the top of the program folder, and
                        // that token is swapped for dir. For example, token/bin plus a.dll under
                        // dir /opt/app gives /opt/app/bin/a.dll. Backslashes then become forward
                        // slashes, so Windows-style server paths resolve on any OS.
                        localFile = localFile.Replace("\\", "/");
                        if (System.IO.File.Exists(localFile))
                        {
                            var fileVersionInfo= FileVersionInfo.GetVersionInfo(localFile);
                            string version = fileVersionInfo.FileVersion;

                            string md5 = CommonHelper.GetMD5HashFromFile(localFile);
                            diffInfo.LocalFileVersion = version;
                            diffInfo.LocalFileMd5 = md5;

                        }
                        differenceList.Add(diffInfo);
                    }


                    //对文件差异数据进行排序
                    differenceList = differenceList.OrderByDescending(x => x.IsDifference).ToList();

                    //修改排序号
                    int seq = 0;
                    // Seq is renumbered from 1 after sorting, so differing files (true sorts
                    // before false) get the lowest numbers. The LINQ sort is stable, so server
                    // order is kept within each group.
                    foreach (var info in differenceList)
                    {
                        seq++;
                        info.Seq = seq;
                    }


                }
                else
                {
                    // Both a null response and an unsuccessful one end here; the server's message
                    // is used when there is one.
                    return new ApiResult() { IsSuccess = false, Msg = apiResult?.Msg ?? "获取文件服务器文件信息失败" };
                }
                result.IsSuccess = true;
                result.Data = differenceList;


            }
            catch(Exception ex)
            {
                result.IsSuccess = false;
                result.Msg=ex.Message;
            }

            return result;
        }


        /// <summary>
        /// Returns "Ip:Port" from the saved config, or an empty string when the file is missing or
        /// empty; GetDifferenceData treats the empty string as not configured. Example: Ip host1
        /// and Port 8080 give host1:8080.
        /// </summary>
        private string GetServerAddress()
        {
            var localFolder = Path.Combine(Environment.CurrentDirectory, "Config");
            var filepath = Path.Combine(localFolder, "FileServerConfig.scfg");
            filepath = filepath.Replace("\\", "/");
            string fileContent = string.Empty;
            if (System.IO.File.Exists(filepath))
            {
               
                fileContent = System.IO.File.ReadAllText(filepath);
            }

            string ip = string.Empty;
            if (!string.IsNullOrEmpty(fileContent))
            {
                var config = JsonConvert.DeserializeObject<FileServerConfig>(fileContent);
                ip = $"{config.Ip}:{config.Port}";
            }
            return ip;
        }

        /// <summary>
        /// Asks the server for a package of the named files, saves it under DownLoadPackages and
        /// applies it to program folder dir. If the runtime in dir answers and IsMELLARIA11 is
        /// true, the package goes to a local upgrade service along with the runtime's process id.
        /// If the runtime answers and that check is false, three processes are stopped, files are
        /// backed up and replaced, and the run program is started again. If the runtime does not
        /// answer, files are backed up and replaced directly. Any exception, including a failed
        /// remote upgrade, becomes a failed result.
        /// </summary>
        [HttpPost("UpdateFiles")]
        public ApiResult UpdateFiles(UpdateFilesModel updateInfo)
        {
            ApiResult result = new ApiResult();
            result.IsSuccess = true;
            var dir = updateInfo.Dir;
            var files = updateInfo.Files;
            try
            {
                string ip = GetServerAddress();
                ApiResult serverResult = WebHelper.Post<ApiResult>($"http://{ip}/api/FileServer/DownloadFiles", files);
                var model = CommonHelper.ConvertTo<DownloadFileModel>(serverResult.Data);
                if (!serverResult.IsSuccess)
                {
                    result.IsSuccess = false;
                    result.Msg = serverResult.Msg;

                    return result;
                }

                //模型转byte
                byte[] fileBuffer = Convert.FromBase64String(model.FileContent);

                //下载文件保存到本地downloadpacks文件夹
                Directory.CreateDirectory(Path.Combine(Environment.CurrentDirectory, "DownLoadPackages"));
                // GetPathInFolder rejects a server-supplied name that resolves outside
                // DownLoadPackages; an existing package with the same name is overwritten.
                string filePath = GetPathInFolder(Path.Combine(Environment.CurrentDirectory, "DownLoadPackages"), model.FileName).Replace("\\","/");
                System.IO.File.WriteAllBytes(filePath, fileBuffer);

                // A runtime that fails its connection check is treated as stopped, so files are
                // replaced without touching any process.
                if (IsProcessRunning(dir))
                {

                    //获取进程的端口
                    int webApiPort = _updateService.GetWebApiPort(dir);

                    //如果是smdc 1.1 则远程更新
                    if(osCommand.IsMELLARIA11())
                    {
                        //启动升级帮助程序
                        int processId = GetMellariaProcessId(webApiPort);

                        // The package path, process id and program folder are each URL-escaped. A
                        // non-success reply is turned into an exception, so the outer catch
                        // reports it.
                        string url = $"http://localhost:7696/Iot/Upgrade?packagePath={Uri.EscapeDataString(filePath)}&processId={processId}&programPath={Uri.EscapeDataString(dir)}";
                        ApiResult upgradeResult = WebHelper.Get<ApiResult>(url);
                        if (!upgradeResult.IsSuccess)
                        {
                            throw new Exception("更新失败，原因：" + upgradeResult.Msg);
                        }
                    }
                    else
                    {
                        // All three processes are stopped before BackupFile and
                        // UpdateProcessByPackage run, and only the run program is started again
                        // afterwards.
                        osCommand.StopProcess("MELLARIADev", dir);
                        osCommand.StopProcess("MELLARIARun", dir);
                        osCommand.StopProcess("MELLARIAListener", dir);
                        UpgradeHelper helper = new UpgradeHelper(dir);
                  

                        helper.BackupFile(files);
                        helper.UpdateProcessByPackage(filePath);
                        string runFilePath = Path.Combine(dir, "MELLARIARun");
                        osCommand.StartProcess(runFilePath);
                    }
                    



                }
                else
                {
                    //直接替换对应文件
                    UpgradeHelper helper = new UpgradeHelper(dir);
                    helper.BackupFile(files);
                    helper.UpdateProcessByPackage(filePath);
                }

               
            }
            catch(Exception ex)
            {
                result.IsSuccess = false;
                result.Msg = ex.Message;
            }
            return result;
        }

        /// <summary>
        /// Resolves fileName against folder and throws unless the full path lies inside folder. The
        /// prefix keeps a trailing separator, so a sibling such as /data/pkgs2 does not pass as
        /// inside /data/pkgs. Example: folder /data/pkgs with a/b.zip gives /data/pkgs/a/b.zip,
        /// while ../x.zip resolves to /data/x.zip and throws. A null or empty name resolves to the
        /// folder itself, which lacks the trailing separator and also throws.
        /// </summary>
        internal static string GetPathInFolder(string folder, string fileName)
        {
            string baseFull = Path.GetFullPath(folder);
            string fullPath = Path.GetFullPath(Path.Combine(baseFull, fileName ?? string.Empty));
            string prefix = Path.EndsInDirectorySeparator(baseFull) ? baseFull : baseFull + Path.DirectorySeparatorChar;
            if (!fullPath.StartsWith(prefix, StringComparison.Ordinal))
            {
                throw new Exception("文件名无效：" + fileName);
            }
            return fullPath;
        }

        /// <summary>
        /// Calls the runtime's IsConnection endpoint on the port found for dir. An
        /// HttpRequestException is logged and counted as not running, while any other exception is
        /// rethrown to the caller.
        /// </summary>
        private bool IsProcessRunning(string dir)
        {
            try
            {
                int port = _updateService.GetWebApiPort(dir);

                return WebHelper.Get<bool>($"http://localhost:{port}/DataService/WebApi/IsConnection");

            }
            catch (HttpRequestException ex)
            {
                NLogHelper.Info($"smdc程序{dir}的web运行时没有启动");
                //smdcrun 程序没有启动
                return false;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Reads the runtime's own process id from its web API for the upgrade service URL. An
        /// HttpRequestException is rethrown as an exception naming the URL.
        /// </summary>
        private int GetMellariaProcessId(int port)
        {
            string url = $"http://localhost:{port}/DataService/WebApi/GetCurProcessId";
            try
            {
                return WebHelper.Get<int>(url);
            }
            catch (HttpRequestException ex)
            {

                throw new Exception("无法从url:" + url + "获取运行时的进程id");
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Replaces the local ServerFiles folder with the files the server returns; the old folder
        /// is deleted first, so files the server no longer sends disappear. A failed server reply
        /// is returned as-is, and a connection failure is reported with the server address.
        /// </summary>
        [HttpPost("SyncServer")]
        public ApiResult SyncServer()
        {
            ApiResult result = new ApiResult();
            result.IsSuccess = true;

            string ip = GetServerAddress();

            try
            {
             
                //获取服务器上的文件,设置为远程文件服务器
                ApiResult serverResult = WebHelper.Post<ApiResult>($"http://{ip}/api/FileServer/DownLoadServerData");
                if (!serverResult.IsSuccess)
                {
                    return serverResult;
                }

                List<DownloadFileModel> files = CommonHelper.ConvertTo<List<DownloadFileModel>>(serverResult.Data);

                //将文件放置在根目录ServerFiles文件夹下
                string serverDataFolder = Path.Combine(Environment.CurrentDirectory, "ServerFiles");
                //如果存在目录,先删除
                if (Directory.Exists(serverDataFolder))
                {
                    Directory.Delete(serverDataFolder, true);
                }

                Directory.CreateDirectory(serverDataFolder);

                foreach (DownloadFileModel model in files)
                {
                    byte[] fileBuffer = Convert.FromBase64String(model.FileContent);
                    string localFile = GetPathInFolder(serverDataFolder, model.FileName);
                    // The containment check above has already run, and this one file name is then
                    // redirected into the Config folder instead of ServerFiles.
                    if(model.FileName== "FileInfos.scfg")
                    {
                        localFile= Path.Combine(Environment.CurrentDirectory, "Config", model.FileName);
                    }
                   

                    System.IO.File.WriteAllBytes(localFile, fileBuffer);
                }

            }
            catch(HttpRequestException ex)
            {
                NLogHelper.Warn($"远程服务器ip:{ip}连接失败");
                result.IsSuccess= false;
                result.Msg = $"远程服务器ip:{ip}连接失败";

            }
            catch(Exception ex)
            {
                result.IsSuccess = false;
                result.Msg=ex.Message;
            }

            return result;
        }
    }
}
