/*
 * Stores uploaded files in a flat ServerFiles folder under the working directory and keeps their
 * metadata (name, target subfolder, MD5, version, update notes) as a JSON list in
 * Config/FileInfos.scfg. Every read goes through GetServerFileInfos, which merges the stored list
 * with a fixed set of default module entries, so callers always see those defaults even before
 * anything is uploaded. Upload and delete both read the merged list, change it, and rewrite the
 * whole config file while holding a shared static semaphore. Downloads either rebuild the recorded
 * folder layout in a temporary directory and return it zipped as Base64, or return every stored
 * file plus the config file as Base64 entries.
 */
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using ZALVIRIO.SCADA.FileService.Models;
using ZALVIRIO.SCADC.MonitorCommon;
using ZALVIRIO.SCADC.MonitorCommon.Models;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.IO;
using System.IO.Compression;
using Microsoft.AspNetCore.Http;
using ZALVIRIO.SCADC.MonitorCommon.Helper;

namespace ZALVIRIO.SCADA.FileService.Controllers
{
    /// <summary>
    /// 文件服务器
    /// </summary>
    [ApiController]
    [Route("api/[controller]")]
    public class FileServerController : ControllerBase
    {
        /// <summary>
        /// 文件服务器路径
        /// </summary>
        public string FileServerPath
        {
            // Created and cached on first access; the cache lives only as long as this controller
            // instance, so the folder check runs again for each new instance.
            get
            {
                if (string.IsNullOrEmpty(_fileServerPath))
                {
                    // Backslashes become forward slashes so paths built from this value use one
                    // separator style.
                    _fileServerPath = Path.Combine(Environment.CurrentDirectory, "ServerFiles").Replace("\\", "/");

                    if (!Directory.Exists(_fileServerPath))
                    {
                        Directory.CreateDirectory(_fileServerPath);
                    }
                }
                return _fileServerPath;
            }
        }
        /// <summary>
        /// Empty string means not yet resolved; the getter fills it in.
        /// </summary>
        private string _fileServerPath = string.Empty;

        /// <summary>
        /// FileInfos.scfg的读改写一次只进行一个
        /// </summary>
        private static readonly SemaphoreSlim fileInfosLock = new SemaphoreSlim(1, 1);

        /// <summary>
        /// 获取列表
        /// </summary>
        [HttpGet("GetServerFileInfos")]
        public ApiResult GetServerFileInfos()
        {
            // Starts as success; only the catch below turns it into a failure carrying the
            // exception message.
            var rt = new ApiResult();
            rt.IsSuccess = true;
            try
            {
                var rts = new List<FileDataInfo>();

                var filePath = Path.Combine(Environment.CurrentDirectory, "Config", "FileInfos.scfg");
                var content = string.Empty;
                // A missing config file is not an error; the result then holds only the default
                // entries.
                if (System.IO.File.Exists(filePath))
                {
                    content = System.IO.File.ReadAllText(filePath);
                }


                if (!string.IsNullOrEmpty(content))
                {
                    rts = JsonConvert.DeserializeObject<List<FileDataInfo>>(content);
                }
                var defaultInfos = GetDefaultFileInfos();
                // UnionBy keeps the first item for each FileName, so stored records win over
                // defaults. A default is added only when no stored record has its name. For
                // example, an uploaded "ZALVIRIO.SCADA.Tag.dll" record replaces the default one
                // with the same name.
                rts = rts.UnionBy(defaultInfos, p => p.FileName).ToList();
                rt.Data = rts;
            }
            catch (Exception ex)
            {
                rt.IsSuccess = false;
                rt.Msg = ex.Message;
            }
            return rt;
        }
        private List<FileDataInfo> GetFileInfos()
        {
            // Because this goes through GetServerFileInfos, the list it returns already includes
            // the default entries. Writers that save it back therefore persist any defaults they
            // touched.
            return GetServerFileInfos().Data.ConvertTo<List<FileDataInfo>>();
        }

        /// <summary>
        /// 上传文件
        /// </summary>
        [HttpPost("UploadFiles")]
        public async Task<ApiResult> UploadFiles([FromForm] PublishFileData content)
        {
            try
            {
                // Held until the finally block, so no other upload or delete can read the config
                // file between this read and the rewrite below.
                await fileInfosLock.WaitAsync();
                var files = content.Files;
                var extraData = content.ExtraData;
                // The early return still reaches the finally block, so the semaphore is released.
                if (files == null || files.Count == 0)
                {
                    return new ApiResult() { IsSuccess = false, Msg = "必须上传文件" };
                }

                var fileName = string.Empty;
                var ext = string.Empty;
                var version = string.Empty;
                var fileUpdateDesc = string.Empty;

                var fileList = GetFileInfos();
                foreach (var formFile in files)
                {
                    // Empty uploads are skipped and create no record.
                    if (formFile.Length > 0)
                    {
                        // Only the bare file name is kept, so all uploads land directly in
                        // ServerFiles. Two files with the same name overwrite each other.
                        fileName = Path.GetFileName(formFile.FileName);
                        ext = Path.GetExtension(formFile.FileName);


                        var filePath = Path.Combine(FileServerPath, fileName).Replace("\\", "/");

                        if (!Directory.Exists(FileServerPath))
                        {
                            Directory.CreateDirectory(FileServerPath);
                        }
                        // FileMode.CreateNew throws if the file exists, so any earlier copy is
                        // deleted first.
                        if (System.IO.File.Exists(filePath))
                        {
                            System.IO.File.Delete(filePath);
                        }

                        using (var stream = new FileStream(filePath, FileMode.CreateNew))
                        {
                            await formFile.CopyToAsync(stream);
                        }

                        // Version and hash are read back from the saved file, not from the upload
                        // stream.
                        version = FileVersionInfo.GetVersionInfo(filePath).FileVersion;
                        var md5Str = CommonHelper.GetMD5HashFromFile(filePath);
                        // Records are matched by file name alone. A first upload of a default
                        // module finds its default entry here and keeps that entry's preset
                        // FilePath.
                        var find = fileList.FirstOrDefault(t => t.FileName == fileName);
                        // Optional per-file extra data, matched by name, supplies the description
                        // and target subfolder.
                        var newInfo = extraData?.FirstOrDefault(t => t.FileName == fileName);

                        if (find != null)
                        {
                            find.MD5 = md5Str;
                            find.FileVersion = version;
                            find.AddUpdateDesc(newInfo?.Desc);
                            // The target subfolder changes only when the extra data gives a
                            // FileDir; otherwise the old value stays.
                            find.FilePath = newInfo?.FileDir ?? find.FilePath;
                        }
                        else
                        {
                            var newfile = new FileDataInfo();
                            newfile.MD5 = md5Str;
                            newfile.FileName = fileName;
                            newfile.FileVersion = version;
                            // "根目录" is the root marker that DownloadFiles later replaces with the
                            // package folder.
                            newfile.FilePath = newInfo?.FileDir ?? "根目录";
                            newfile.AddUpdateDesc(newInfo?.Desc);

                            fileList.Add(newfile);
                        }
                    }
                }
                // The whole merged list is written once after the loop, defaults included.
                System.IO.File.WriteAllText(Path.Combine(Environment.CurrentDirectory, "Config", "FileInfos.scfg"), JsonConvert.SerializeObject(fileList));

                return new ApiResult() { IsSuccess = true, Msg = "上传成功" };

            }
            catch (Exception ex)
            {
                return new ApiResult() { IsSuccess = false, Data = ex, Msg = ex.Message };
            }
            finally
            {
                fileInfosLock.Release();
            }
        }

        /// <summary>
        /// 删除上传记录
        /// </summary>
        [HttpPost("DelFileInfos")]
        public ApiResult DelFileInfos(List<FileDifferenceInfo> data)
        {
            var rt = new ApiResult { IsSuccess = true };

            try
            {
                // Synchronous wait on the same semaphore UploadFiles uses, so deletes and uploads
                // never interleave their read-modify-write.
                fileInfosLock.Wait();
                var serverInfos = GetFileInfos();

                var delData = new List<FileDataInfo>();

                foreach (var item in data)
                {
                    // Names with no matching record are ignored, and the request still reports
                    // success.
                    var find = serverInfos.FirstOrDefault(t => t.FileName == item.FileName);
                    if (find != null)
                    {
                        delData.Add(find);
                        //文件服务器上的文件都存放在ServerFiles下
                        var filePath = Path.Combine(FileServerPath, find.FileName).Replace("\\", "/");

                        if (System.IO.File.Exists(filePath))
                        {
                            System.IO.File.Delete(filePath);
                        }
                    }
                }

                // Records are removed after the loop. Because listings merge defaults back in, a
                // removed default entry reappears later without its MD5 or version.
                foreach (var item in delData)
                {
                    serverInfos.Remove(item);
                }


                System.IO.File.WriteAllText(Path.Combine(Environment.CurrentDirectory, "Config", "FileInfos.scfg"), JsonConvert.SerializeObject(serverInfos));
            }
            catch (Exception ex)
            {
                rt.IsSuccess = false;
                rt.Msg = ex.Message;
            }
            finally
            {
                fileInfosLock.Release();
            }

            return rt;
        }


        /// <summary>
        /// 下载文件包
        /// </summary>
        [HttpPost("DownloadFiles")]
        public ApiResult DownloadFiles(List<string> fileNames)
        {
            var rt = new ApiResult();
            rt.IsSuccess = true;

            try
            {

                // Requested names with no record are silently dropped; only recorded files are
                // packaged.
                var fileInfos = GetFileInfos().Where(t => fileNames.Contains(t.FileName)).ToList();

                var notExistsFiles = new List<string>();

                var sourceFilePath = new List<string>();
                var targetFilePath = new List<string>();

                // Each request gets its own timestamped staging folder under TempFiles, named to
                // the second.
                var targetDir = Path.Combine(Environment.CurrentDirectory, "TempFiles", DateTime.Now.ToString("yyMMddHHmmss")).Replace("\\", "/");

                fileInfos.ForEach(t =>
                {
                    var sourceFile = Path.Combine(FileServerPath, t.FileName).Replace("\\", "/");

                    if (!System.IO.File.Exists(sourceFile))
                    {
                        notExistsFiles.Add(t.FileName);
                    }
                    else
                    {
                        // Turns the stored relative folder into a real one. For example, FilePath
                        // "根目录/Modules" for "ZALVIRIO.SCADA.HMI.dll" becomes targetDir +
                        // "/Modules", then the file name is appended and the path passes through
                        // FileController.GetPathInFolder with targetDir.
                        var target = t.FilePath.Replace("根目录", targetDir).Replace("\\", "/");
                        target = FileController.GetPathInFolder(targetDir, Path.Combine(target, t.FileName)).Replace("\\", "/");

                        // Source and target are added together, one pair for each file found.
                        sourceFilePath.Add(sourceFile);
                        targetFilePath.Add(target);
                    }
                });

                // All missing files are collected first, so the error lists every one of them and
                // nothing is copied.
                if (notExistsFiles.Count > 0)
                {
                    throw new Exception("文件" + string.Join(",", notExistsFiles) + "不存在！");
                }

                if (!System.IO.Directory.Exists(targetDir))
                {
                    System.IO.Directory.CreateDirectory(targetDir);
                }
                foreach (var targetFile in targetFilePath)
                {
                    var targetFileDir = Path.GetDirectoryName(targetFile);

                    if (!Directory.Exists(targetFileDir))
                    {
                        Directory.CreateDirectory(targetFileDir);
                    }
                    // The source is looked up by file name rather than by position. This works
                    // because ServerFiles is flat, so each name appears once there.
                    System.IO.File.Copy(sourceFilePath.FirstOrDefault(t => Path.GetFileName(t) == Path.GetFileName(targetFile)), targetFile, true);
                }

                // The zip sits beside the staging folder, not inside it, so zipping does not
                // include the archive itself.
                var zipFile = targetDir + ".zip";
                ZipHelper.Zip(targetDir, zipFile);
                var result = new DownloadFileModel();
                result.FileName = Path.GetFileName(zipFile);
                var content = System.IO.File.ReadAllBytes(zipFile);

                // The package travels inside the JSON result as Base64 rather than as a file
                // stream.
                result.FileContent = Convert.ToBase64String(content);

                rt.Data = result;
                // The zip and the staging folder are removed once the bytes are in memory.
                System.IO.File.Delete(zipFile);
                System.IO.Directory.Delete(targetDir, true);
            }
            catch (Exception ex)
            {
                rt.IsSuccess = false;
                rt.Msg = ex.Message;
            }




            return rt;
        }



        /// <summary>
        /// 下载服务端文件
        /// </summary>
        [HttpPost("DownLoadServerData")]
        public ApiResult DownLoadServerData()
        {
            var rt = new ApiResult();
            rt.IsSuccess = true;
            try
            {
                // Built directly instead of through FileServerPath, so a missing folder is
                // reported as uninitialized rather than created.
                var fileServerDir = Path.Combine(Environment.CurrentDirectory, "ServerFiles");
                if (!Directory.Exists(fileServerDir))
                {
                    throw new Exception("文件服务器未初始化，请发布标准文件到服务器完成初始化");
                }
                // Only files directly in ServerFiles are included, not subfolders.
                var serverFiles = Directory.GetFiles(fileServerDir).ToList();
                var serverData = Path.Combine(Environment.CurrentDirectory, "Config", "FileInfos.scfg");
                if (!System.IO.File.Exists(serverData))
                {
                    throw new Exception("文件服务器未初始化，请发布标准文件到服务器完成初始化");
                }
                // The config file is sent along with the stored files, so the receiver gets both
                // the files and their metadata.
                serverFiles.Add(serverData);

                var result = new List<DownloadFileModel>();

                foreach (var item in serverFiles)
                {
                    var info = new DownloadFileModel();

                    info.FileName = Path.GetFileName(item);
                    var content = System.IO.File.ReadAllBytes(item);

                    info.FileContent = Convert.ToBase64String(content);
                    result.Add(info);
                }
                rt.Data = result;
            }
            catch (Exception ex)
            {
                rt.IsSuccess = false;
                rt.Msg = ex.Message;
            }
            return rt;
        }

        /// <summary>
        /// Builds the 18 entries that listings always show: one file at the root and seventeen
        /// under "根目录/Modules", each marked IsDefault and without MD5 or version until uploaded.
        /// </summary>
        private List<FileDataInfo> GetDefaultFileInfos()
        {
            var infos = new List<FileDataInfo>();
            infos.Add(new FileDataInfo() { FileName = "MELLARIARun.dll", FilePath = "根目录", IsDefault = true }); ;
            infos.Add(new FileDataInfo() { FileName = "ZALVIRIO.SCADA.Alarm.dll", FilePath = "根目录/Modules", IsDefault = true });
            infos.Add(new FileDataInfo() { FileName = "ZALVIRIO.SCADA.Cache.dll", FilePath = "根目录/Modules", IsDefault = true });
            infos.Add(new FileDataInfo() { FileName = "ZALVIRIO.SCADA.Database.dll", FilePath = "根目录/Modules", IsDefault = true });
            infos.Add(new FileDataInfo() { FileName = "ZALVIRIO.SCADA.DataCheck.dll", FilePath = "根目录/Modules", IsDefault = true });
            infos.Add(new FileDataInfo() { FileName = "ZALVIRIO.SCADA.DataService.dll", FilePath = "根目录/Modules", IsDefault = true });
            infos.Add(new FileDataInfo() { FileName = "ZALVIRIO.SCADA.Event.dll", FilePath = "根目录/Modules", IsDefault = true });
            infos.Add(new FileDataInfo() { FileName = "ZALVIRIO.SCADA.Gateway.dll", FilePath = "根目录/Modules", IsDefault = true });
            infos.Add(new FileDataInfo() { FileName = "ZALVIRIO.SCADA.HDA.dll", FilePath = "根目录/Modules", IsDefault = true });
            infos.Add(new FileDataInfo() { FileName = "ZALVIRIO.SCADA.Helper.dll", FilePath = "根目录/Modules", IsDefault = true });
            infos.Add(new FileDataInfo() { FileName = "ZALVIRIO.SCADA.HMI.dll", FilePath = "根目录/Modules", IsDefault = true });
            infos.Add(new FileDataInfo() { FileName = "ZALVIRIO.SCADA.InfluxDB.dll", FilePath = "根目录/Modules", IsDefault = true });
            infos.Add(new FileDataInfo() { FileName = "ZALVIRIO.SCADA.IOCore.dll", FilePath = "根目录/Modules", IsDefault = true });
            infos.Add(new FileDataInfo() { FileName = "ZALVIRIO.SCADA.IOTService.dll", FilePath = "根目录/Modules", IsDefault = true });
            infos.Add(new FileDataInfo() { FileName = "ZALVIRIO.SCADA.Permission.dll", FilePath = "根目录/Modules", IsDefault = true });
            infos.Add(new FileDataInfo() { FileName = "ZALVIRIO.SCADA.Program.dll", FilePath = "根目录/Modules", IsDefault = true });
            infos.Add(new FileDataInfo() { FileName = "ZALVIRIO.SCADA.SuperSocket.dll", FilePath = "根目录/Modules", IsDefault = true });
            infos.Add(new FileDataInfo() { FileName = "ZALVIRIO.SCADA.Tag.dll", FilePath = "根目录/Modules", IsDefault = true });

            return infos;
        }
    }
}
