/*
 * Drives a running monitor service over HTTP through the shared ServiceFixture and checks the
 * results on disk. Covered are the file server's upload, listing, zip download and delete
 * endpoints, and the local side's comparison, backup, replacement and sync. It also covers
 * upgrading a runtime through Iot/Upgrade by url with an MD5 check, and driver updates from
 * DriveUpdateTemp to Drivers. All tests share one service and WorkDir through the "service"
 * collection, and each uses its own file names, project names and ports.
 */
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using Newtonsoft.Json.Linq;
using Xunit;
using static MonitorService.Tests.ServiceFixture;

namespace MonitorService.Tests
{
    /// <summary>Driver update, upgrade, the file service's local side and server side.</summary>
    [Collection("service")]
    public class FileServiceTests
    {
        private readonly ServiceFixture service;
        public FileServiceTests(ServiceFixture service) => this.service = service;

        /// <summary>
        /// Each file is a part named Files carrying its file name. Its folder and description go in
        /// ExtraData[i] fields, where i matches the file's position in the form.
        /// </summary>
        private JObject Publish(params (string name, string content, string dir, string desc)[] files)
        {
            using var form = new MultipartFormDataContent();
            for (var i = 0; i < files.Length; i++)
            {
                form.Add(new StringContent(files[i].content), "Files", files[i].name);
                form.Add(new StringContent(files[i].name), $"ExtraData[{i}].FileName");
                form.Add(new StringContent(files[i].dir), $"ExtraData[{i}].FileDir");
                form.Add(new StringContent(files[i].desc), $"ExtraData[{i}].Desc");
            }
            return JObject.Parse(service.Http.PostAsync("api/FileServer/UploadFiles", form).Result.Content.ReadAsStringAsync().Result);
        }

        [Fact]
        public void File_server_publishes_lists_zips_by_root_paths_deletes_and_hands_out_its_data()
        {
            // The listing holds both uploads and also default entries such as
            // ZALVIRIO.SCADA.Tag.dll flagged isDefault. An uploaded description appears at the end
            // of desc.
            Assert.True((bool)Publish(("srvA.dll", "a1", "根目录", "first"), ("srvB.dll", "b1", "根目录/Modules", "second"))["isSuccess"]);
            var infos = (JArray)service.Get("api/FileServer/GetServerFileInfos")["data"];
            Assert.Contains(infos, t => (string)t["fileName"] == "srvB.dll" && ((string)t["desc"]).EndsWith("备注：second"));
            Assert.Contains(infos, t => (string)t["fileName"] == "ZALVIRIO.SCADA.Tag.dll" && (bool)t["isDefault"]);

            // The zip comes back base64 in fileContent. Entries follow the listed folder below
            // 根目录, so srvB.dll under 根目录/Modules becomes Modules/srvB.dll.
            var zip = service.Post("api/FileServer/DownloadFiles", "[\"srvA.dll\",\"srvB.dll\"]")["data"];
            using (var archive = new ZipArchive(new MemoryStream(Convert.FromBase64String((string)zip["fileContent"]))))
            {
                Assert.Equal(new[] { "Modules/srvB.dll", "srvA.dll" }, archive.Entries.Select(e => e.FullName).OrderBy(n => n));
            }
            // A name with no stored file gives a message naming that file.
            Assert.Equal("文件ZALVIRIO.SCADA.HMI.dll不存在！", (string)service.Post("api/FileServer/DownloadFiles", "[\"ZALVIRIO.SCADA.HMI.dll\"]")["msg"]);

            service.Post("api/FileServer/DelFileInfos", "[{\"fileName\":\"srvA.dll\",\"filePath\":\"根目录\"}]");
            Assert.DoesNotContain((JArray)service.Get("api/FileServer/GetServerFileInfos")["data"], t => (string)t["fileName"] == "srvA.dll");
            // The server data returns the stored files together with FileInfos.scfg, and the
            // deleted srvA.dll is gone from it.
            var data = ((JArray)service.Post("api/FileServer/DownLoadServerData", "")["data"]).Select(t => (string)t["fileName"]).ToList();
            Assert.Contains("srvB.dll", data);
            Assert.Contains("FileInfos.scfg", data);
            Assert.DoesNotContain("srvA.dll", data);

            // a file listed under 根目录/Modules is still stored in ServerFiles itself
            service.Post("api/FileServer/DelFileInfos", "[{\"fileName\":\"srvB.dll\",\"filePath\":\"根目录/Modules\"}]");
            Assert.False(File.Exists(Path.Combine(service.WorkDir, "ServerFiles", "srvB.dll")));

            // a file without its extra data is listed under the root
            using var form = new MultipartFormDataContent { { new StringContent("c1"), "Files", "srvC.dll" } };
            Assert.True((bool)JObject.Parse(service.Http.PostAsync("api/FileServer/UploadFiles", form).Result.Content.ReadAsStringAsync().Result)["isSuccess"]);
            Assert.Equal("根目录", (string)((JArray)service.Get("api/FileServer/GetServerFileInfos")["data"]).Single(t => (string)t["fileName"] == "srvC.dll")["filePath"]);
        }

        [Fact]
        public void Local_side_marks_differences_replaces_files_of_a_stopped_runtime_and_syncs_the_server()
        {
            // Nothing is expected to answer on port 1, so SyncServer reports the connection
            // failure. The config is then pointed at this service on 7696, which serves as the
            // file server for the rest of the test.
            service.Post("File/SaveConfig", "{\"ip\":\"127.0.0.1\",\"port\":1}");
            Assert.Equal("远程服务器ip:127.0.0.1:1连接失败", (string)service.Post("File/SyncServer", "")["msg"]);
            Assert.True((bool)service.Post("File/SaveConfig", "{\"ip\":\"127.0.0.1\",\"port\":7696}")["isSuccess"]);
            Assert.Equal("127.0.0.1", (string)service.Get("File/GetConfig")["data"]["ip"]);
            // The three files set up the three cases: same content, changed content, and a file
            // missing locally.
            Publish(("locSame.dll", "same", "根目录/Modules", ""), ("locNew.dll", "new", "根目录/Modules", ""), ("locAbsent.dll", "x", "根目录", ""));
            service.Add("local", service.MakeProject("local", 8191), 8191);
            var dir = Path.Combine(service.WorkDir, "local");
            Directory.CreateDirectory(Path.Combine(dir, "Modules"));
            File.WriteAllText(Path.Combine(dir, "Modules", "locSame.dll"), "same");
            File.WriteAllText(Path.Combine(dir, "Modules", "locNew.dll"), "old");

            // Equality is judged by content: locSame matches, locNew differs, and locAbsent has no
            // local MD5.
            var diff = (JArray)service.Get($"File/GetDifferenceData?dir={dir}")["data"];
            Assert.False((bool)diff.Single(t => (string)t["fileName"] == "locSame.dll")["isDifference"]);
            Assert.True((bool)diff.Single(t => (string)t["fileName"] == "locNew.dll")["isDifference"]);
            Assert.Null((string)diff.Single(t => (string)t["fileName"] == "locAbsent.dll")["localFileMd5"]);
            var fileInfos = Path.Combine(service.WorkDir, "Config", "FileInfos.scfg");
            var saved = File.ReadAllText(fileInfos);
            // A corrupted FileInfos.scfg makes GetDifferenceData report failure. The saved text is
            // then restored so later steps see a valid list.
            File.WriteAllText(fileInfos, "[{");
            Assert.False((bool)service.Get($"File/GetDifferenceData?dir={dir}")["isSuccess"]);
            File.WriteAllText(fileInfos, saved);

            // This project's runtime is not enabled, so the file is replaced directly and the old
            // content goes to Backup below the project folder.
            Assert.True((bool)service.Post("File/UpdateFiles", new JObject { ["dir"] = dir, ["files"] = new JArray("locNew.dll") }.ToString())["isSuccess"]);
            Assert.Equal("new", File.ReadAllText(Path.Combine(dir, "Modules", "locNew.dll")));
            Assert.Equal("old", File.ReadAllText(Directory.GetFiles(Path.Combine(dir, "Backup"), "locNew.dll", SearchOption.AllDirectories).Single()));

            Assert.True((bool)service.Post("File/SyncServer", "")["isSuccess"]);
            Assert.Equal("same", File.ReadAllText(Path.Combine(service.WorkDir, "ServerFiles", "locSame.dll")));

            Assert.True((bool)service.Get($"File/CheckMellariaInstallPath?path=/usr/MELLARIARunnerCore")["isSuccess"]);
            Assert.False((bool)service.Get($"File/CheckMellariaInstallPath?path={service.WorkDir}")["isSuccess"]);
            Assert.Equal("/usr/MELLARIARunnerCore", (string)service.Get("File/GetMellariaInstallPath")["data"]);
        }

        [Fact]
        public void Uploaded_local_file_is_copied_to_its_folder()
        {
            // The upload is kept by the service. UpdateLocalFiles then copies it by name into
            // fileDir, a folder the test never creates.
            using var form = new MultipartFormDataContent { { new StringContent("v9"), "files", "upl.cfg" } };
            Assert.True((bool)JObject.Parse(service.Http.PostAsync("File/UploadFiles", form).Result.Content.ReadAsStringAsync().Result)["isSuccess"]);
            var target = Path.Combine(service.WorkDir, "uplTarget");
            Assert.True((bool)service.Post("File/UpdateLocalFiles", $"[{{\"fileName\":\"upl.cfg\",\"fileDir\":\"{target}\"}}]")["isSuccess"]);
            Assert.Equal("v9", File.ReadAllText(Path.Combine(target, "upl.cfg")));
        }

        [Fact]
        public void UpdateFiles_of_a_running_runtime_goes_through_Iot_Upgrade_and_the_runtime_runs_again()
        {
            // UpdateFiles fetches runUp.dll from the server named in this config, which is the
            // service itself.
            service.Post("File/SaveConfig", "{\"ip\":\"127.0.0.1\",\"port\":7696}");
            Publish(("runUp.dll", "run v2", "根目录/Modules", ""));
            service.Add("runUp", service.MakeProject("runUp", 8161), 8161);
            service.Enable("runUp");
            WaitFor(() => (string)service.Info("runUp")["status"] == "正在运行");
            // The current runtime process id, used to tell the restarted process from the old one.
            var before = service.RuntimeIds("runUp").Single();

            // With the runtime running, UpdateFiles goes through Iot/Upgrade, which stops the
            // runtime, replaces the file and starts it again, so a new process id appears.
            var result = service.Post("File/UpdateFiles", new JObject { ["dir"] = Path.Combine(service.WorkDir, "runUp"), ["files"] = new JArray("runUp.dll") }.ToString());
            Assert.True((bool)result["isSuccess"], (string)result["msg"]);
            Assert.Equal("run v2", File.ReadAllText(Path.Combine(service.WorkDir, "runUp", "Modules", "runUp.dll")));
            WaitFor(() => service.RuntimeIds("runUp").Any(id => id != before));
            service.Enable("runUp", false);
        }

        [Fact]
        public void Upgrade_by_url_checks_the_md5_records_the_download_and_applies_only_a_matching_package()
        {
            service.Add("urlUp", service.MakeProject("urlUp", 8181), 8181);
            var dir = Path.Combine(service.WorkDir, "urlUp");
            // The package goes into the service's Web folder, which the url on port 7695 serves.
            // It holds the single entry Modules/urlUp.dll.
            var package = Path.Combine(service.WorkDir, "Web", "urlUp.zip");
            using (var zip = ZipFile.Open(package, ZipArchiveMode.Create))
            using (var writer = new StreamWriter(zip.CreateEntry("Modules/urlUp.dll").Open()))
            {
                writer.Write("url v2");
            }
            // Convert.ToHexString gives upper case and is lowered here, though the controller
            // ignores case.
            var md5 = Convert.ToHexString(MD5.HashData(File.ReadAllBytes(package))).ToLower();
            var url = $"Iot/Upgrade?programPath={dir}&processId=1&downloadUrl=http://localhost:7695/urlUp.zip&md5=";

            // A wrong md5 downloads the file and fails the check before the runtime is stopped, so
            // nothing is backed up or extracted.
            Assert.StartsWith("升级包MD5校验失败", (string)service.Get(url + "badbad")["msg"]);
            Assert.False(File.Exists(Path.Combine(dir, "Modules", "urlUp.dll")));

            // The right md5 has no record yet, since the failed one is keyed by badbad, so the
            // package is downloaded again and applied.
            Assert.True((bool)service.Get(url + md5)["isSuccess"]);
            Assert.Equal("url v2", File.ReadAllText(Path.Combine(dir, "Modules", "urlUp.dll")));
            var log = JArray.Parse(File.ReadAllText(Path.Combine(service.WorkDir, "DownloadPackageLogs.json")));
            // Each md5 keeps its own record: 2 means Failed and 1 means Downloaded.
            Assert.Equal(2, (int)log.Single(t => (string)t["MD5"] == "badbad")["DownloadStatus"]);
            Assert.Equal(1, (int)log.Single(t => (string)t["MD5"] == md5)["DownloadStatus"]);
            // Both downloads used the name urlUp.zip. The mismatched one was deleted, and the
            // verified one stays for reuse.
            Assert.True(File.Exists(Path.Combine(service.WorkDir, "DownLoadPackages", "urlUp.zip")));
            // Upgrade started a runtime in this project folder; these kills end it.
            foreach (var id in service.RuntimeIds("urlUp"))
            {
                System.Diagnostics.Process.GetProcessById(id).Kill();
            }
        }

        [Fact]
        public void Driver_update_is_listed_copied_to_the_target_and_reported_with_a_millisecond_ts()
        {
            service.Add("drive", service.MakeProject("drive", 8171), 8171);
            var dir = Path.Combine(service.WorkDir, "drive");
            // The runtime reports whatever files sit in DriveUpdateTemp as a pending driver
            // update, so Modbus.dll is placed there before the project is enabled.
            Directory.CreateDirectory(Path.Combine(dir, "DriveUpdateTemp"));
            File.WriteAllText(Path.Combine(dir, "DriveUpdateTemp", "Modbus.dll"), "modbus v2");
            service.Enable("drive");
            WaitFor(() => (string)service.Info("drive")["status"] == "正在运行");

            // Each running project is listed with the pending file names and the id used to
            // approve the update.
            var update = ((JArray)JToken.Parse(service.Http.GetStringAsync("MultiProcess/GetDriveUpdateInfos").Result)).Single(t => (string)t["projectName"] == "drive");
            Assert.Equal("Modbus.dll", (string)update["name"]);
            // Approving with isUpdate true makes the runtime post the files to
            // MultiProcess/DriveUpdate, which copies them into Drivers and writes a report into
            // DriveUpdateRes.
            var request = new JArray(new JObject { ["processId"] = update["processId"], ["id"] = update["id"], ["isUpdate"] = true });
            Assert.True((bool)service.Post("MultiProcess/DriveUpdateModels", request.ToString())["isSuccess"]);

            var report = Path.Combine(dir, "DriveUpdateRes", "response");
            WaitFor(() => File.Exists(report));
            Assert.Equal("modbus v2", File.ReadAllText(Path.Combine(dir, "Drivers", "Modbus.dll")));
            // ts must be Unix time in milliseconds. A value in seconds would be about a thousand
            // times smaller and fall outside the two-minute window.
            var ts = (long)JObject.Parse(File.ReadAllText(report))["ts"];
            Assert.InRange(ts, DateTimeOffset.UtcNow.AddMinutes(-2).ToUnixTimeMilliseconds(), DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
            // After the update, the project is enabled with exactly one runtime process.
            WaitFor(() => (bool)service.Info("drive")["isEnable"] && service.RuntimeIds("drive").Length == 1);
            service.Enable("drive", false);

            // a driver file that cannot be copied is reported as a failure
            var locked = Path.Combine(service.WorkDir, "driveLocked");
            Directory.CreateDirectory(Path.Combine(locked, "DriveUpdateTemp"));
            // A folder named Locked.dll inside Drivers makes copying the file Locked.dll there
            // fail.
            Directory.CreateDirectory(Path.Combine(locked, "Drivers", "Locked.dll"));
            File.WriteAllText(Path.Combine(locked, "DriveUpdateTemp", "Locked.dll"), "v2");
            // Posted directly, without a process id or request id. The report is written as
            // response inside UpdateResPath.
            var body = new JObject { ["SourcePath"] = Path.Combine(locked, "DriveUpdateTemp"), ["TargetPath"] = Path.Combine(locked, "Drivers"), ["UpdateResPath"] = locked };
            service.Http.PostAsync("MultiProcess/DriveUpdate", new StringContent(body.ToString(), System.Text.Encoding.UTF8, "application/json")).Result.EnsureSuccessStatusCode();
            WaitFor(() => File.Exists(Path.Combine(locked, "response")));
            // The failed copy is reported with code 400 under data.params.
            Assert.Equal("400", (string)JObject.Parse(File.ReadAllText(Path.Combine(locked, "response")))["data"]["params"]["code"]);
        }
    }
}
