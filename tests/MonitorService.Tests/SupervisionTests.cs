/*
 * Exercises the instance register of the MultiProcess API: validation on add, supervision of
 * enabled runtimes, editing, deleting, switching to the single main-program mode, and the folder
 * browser. Each test creates its own projects and instance folders under the fixture's WorkDir
 * with distinct ports. It enables only what it needs and disables it again, because the monitor
 * and its register are shared with the other test classes. The installation folder
 * /usr/MELLARIARunnerCore holds the main program, and the single-mode test rewrites its
 * Startup.syscfg and restores it afterwards.
 */
using System.Net.Http;
using Newtonsoft.Json.Linq;
using Xunit;
using static MonitorService.Tests.ServiceFixture;

namespace MonitorService.Tests
{
    /// <summary>The instance register, its modes and the supervision loop, against the runtime stand-in installed in /usr/MELLARIARunnerCore.</summary>
    [Collection("service")]
    public class SupervisionTests
    {
        private readonly ServiceFixture service;
        public SupervisionTests(ServiceFixture service) => this.service = service;

        [Fact]
        public void Add_copies_the_main_program_and_writes_project_and_port_and_each_rule_answers_its_message()
        {
            var project = service.MakeProject("addA", 8111);
            // The instance gets WebApi port 8112 while the project's DataService link uses 8111;
            // the register reports the port passed to Add.
            Assert.True((bool)service.Add("addA", project, 8112)["isSuccess"]);
            var dir = Path.Combine(service.WorkDir, "addA");
            // Add copies the MELLARIARun executable into the new instance folder.
            Assert.True(File.Exists(Path.Combine(dir, "MELLARIARun")));
            // CurrentProject joins the project folder and the .sproj file name with a forward
            // slash.
            Assert.Equal(project + "/addA.sproj", (string)JObject.Parse(File.ReadAllText(Path.Combine(dir, "Startup.syscfg")))["CurrentProject"]);
            Assert.Equal(8112, (int)service.Info("addA")["webApiPort"]);

            var other = service.MakeProject("addB", 8113);
            // WorkDir has no .sproj file, so it is refused as a project path.
            Assert.Equal("工程路径不存在", (string)service.Add("addB", service.WorkDir, 8113)["msg"]);
            // Each check here breaks one rule against the registered addA: port 0, a port above
            // 65535, the existing folder name addA, addA's port 8112 and addA's project.
            Assert.Equal("WebApi端口必填", (string)service.Add("addB", other, 0)["msg"]);
            Assert.Equal("端口范围1-65535", (string)service.Add("addB", other, 70000)["msg"]);
            Assert.Equal("当前目录存在相同的文件名称，请重新命名", (string)service.Add("addA", other, 8113)["msg"]);
            Assert.Equal("WebApi端口重复", (string)service.Add("addB", other, 8112)["msg"]);
            Assert.Equal("工程路径重复", (string)service.Add("addB", project, 8113)["msg"]);
            // Leaves out processPath entirely.
            Assert.Equal("SMDC程序目录必填", (string)service.Post("MultiProcess/AddProcessInfo", $"{{\"editProjectPath\":\"{other}\",\"editWebApiPort\":8113}}")["msg"]);
            // An instance folder inside the installation folder is refused.
            Assert.Equal("多进程目录不能在SMDC安装目录下", (string)service.Post("MultiProcess/AddProcessInfo",
                new JObject { ["processPath"] = "/usr/MELLARIARunnerCore/x", ["editProjectPath"] = other, ["editWebApiPort"] = 8113 }.ToString())["msg"]);
        }

        [Fact]
        public void Enabled_runtime_registers_is_restarted_when_killed_and_stops_when_disabled()
        {
            service.Add("life", service.MakeProject("life", 8121), 8121);
            service.Enable("life");
            // Waits until the runtime has registered itself: running status and a processId equal
            // to the actual MELLARIARun process; FirstOrDefault gives 0 while none runs yet.
            WaitFor(() => (string)service.Info("life")["status"] == "正在运行" && (int?)service.Info("life")["processId"] == service.RuntimeIds("life").FirstOrDefault());
            // The version comes from the running runtime's registration.
            Assert.Equal("11.0.0.0", (string)service.Info("life")["version"]);
            // RegisterProcess for a folder with no register entry is answered with an error naming
            // the path.
            Assert.Equal("找不到路径为/no/such的进程注册信息", (string)service.Get("MultiProcess/RegisterProcess?processPath=/no/such&processId=1&version=1&status=x")["msg"]);

            var first = service.RuntimeIds("life").Single();
            System.Diagnostics.Process.GetProcessById(first).Kill();
            // Supervision counts as working once a runtime with a different id appears after the
            // kill.
            WaitFor(() => service.RuntimeIds("life").Any(id => id != first));

            // DisableProgram is called over GET with the folder and processId 0.
            service.Get($"MultiProcess/DisableProgram?processPath={service.WorkDir}/life&processId=0");
            WaitFor(() => service.RuntimeIds("life").Length == 0);
            // Waits another 12 s and checks again, so a disabled runtime must stay down, not
            // merely stop once.
            Thread.Sleep(12000);
            Assert.Empty(service.RuntimeIds("life"));
            Assert.Equal("停用", (string)service.Info("life")["isEnableStr"]);
        }

        [Fact]
        public void Edit_writes_the_new_project_and_port_and_restarts_the_runtime_on_it()
        {
            service.Add("edit", service.MakeProject("edit1", 8131), 8131);
            service.Enable("edit");
            WaitFor(() => (string)service.Info("edit")["status"] == "正在运行");
            // The new project's own port 1 does not matter; the edit sets the instance's port to
            // 8132.
            var newProject = service.MakeProject("edit2", 1);
            var result = service.Post("MultiProcess/EditProcessInfo", new JObject
            {
                ["id"] = service.Info("edit")["id"], ["processPath"] = Path.Combine(service.WorkDir, "edit"), ["editProjectPath"] = newProject, ["editWebApiPort"] = 8132
            }.ToString());
            Assert.True((bool)result["isSuccess"], (string)result["msg"]);
            // A processPath without the main program in it is refused, and the earlier edit stays
            // in effect.
            Assert.Equal("该目录不是SMDC程序目录，请指定新程序目录", (string)service.Post("MultiProcess/EditProcessInfo", new JObject
            {
                ["id"] = service.Info("edit")["id"], ["processPath"] = newProject, ["editProjectPath"] = newProject, ["editWebApiPort"] = 8133
            }.ToString())["msg"]);
            Assert.Equal(newProject, (string)service.Info("edit")["editProjectPath"]);
            using var http = new HttpClient();
            // The restarted runtime answers IsConnection with "true" on the new port 8132.
            WaitFor(() => { try { return http.GetStringAsync("http://localhost:8132/DataService/WebApi/IsConnection").Result == "true"; } catch { return false; } });
            service.Enable("edit", false);
        }

        [Fact]
        public void Delete_is_refused_while_enabled_and_removes_the_folder_once_disabled()
        {
            service.Add("del", service.MakeProject("del", 8141), 8141);
            service.Enable("del");
            var id = (string)service.Info("del")["id"];
            var request = $"{{\"isDeleteProcessPath\":true,\"ids\":[\"{id}\"]}}";
            // Deleting an enabled instance is refused.
            Assert.Equal("请先停用进程", (string)service.Post("MultiProcess/DelProcessInfos", request)["msg"]);
            service.Enable("del", false);
            // Waits for the runtime to exit before deleting, so its folder is no longer in use.
            WaitFor(() => service.RuntimeIds("del").Length == 0);
            // isDeleteProcessPath true removes the instance folder as well as the register entry.
            Assert.True((bool)service.Post("MultiProcess/DelProcessInfos", request)["isSuccess"]);
            Assert.Null(service.Info("del"));
            Assert.False(Directory.Exists(Path.Combine(service.WorkDir, "del")));
        }

        [Fact]
        public void Single_mode_lists_the_main_program_and_runs_it_as_the_MELLARIARun_service()
        {
            // The installation's Startup.syscfg is global state; it is saved here and written back
            // in finally.
            var startup = "/usr/MELLARIARunnerCore/Startup.syscfg";
            var saved = File.ReadAllText(startup);
            try
            {
                service.Add("mode", service.MakeProject("mode", 8151), 8151);
                service.Enable("mode");
                // In single mode the list holds just the main program, even though "mode" was
                // enabled.
                service.Post("MultiProcess/DisableMultiProcess", "");
                Assert.False((bool)service.Get("MultiProcess/GetMonitorConfig")["data"]["enableMultiProcess"]);
                var listed = (JArray)service.Get("MultiProcess/GetMultiProcessInfos")["data"];
                Assert.True((bool)listed.Single()["isMainProgram"]);

                var project = service.MakeProject("main", 8152);
                // The path is passed as a query parameter, and the call writes it to the
                // installation's Startup.syscfg as CurrentProject.
                Assert.True((bool)service.Get($"MultiProcess/SetMainProgramStartConfig?path={project}/main.sproj")["isSuccess"]);
                Assert.Equal(project + "/main.sproj", (string)JObject.Parse(File.ReadAllText(startup))["CurrentProject"]);
                Func<JToken> main = () => ((JArray)service.Get("MultiProcess/GetMultiProcessInfos")["data"]).Single();
                WaitFor(() => (string)main()["status"] == "正在运行");
                service.Get("MultiProcess/DisableMainProgram");
                // Path.Combine returns a rooted instance argument unchanged, so RuntimeIds looks
                // at runtimes in the installation folder.
                WaitFor(() => service.RuntimeIds("/usr/MELLARIARunnerCore").Length == 0);
                Assert.False((bool)main()["isEnable"]);
                // EnableProcessInfos also starts the main program, which is addressed by its
                // listed id.
                service.Post("MultiProcess/EnableProcessInfos", $"[\"{main()["id"]}\"]");
                WaitFor(() => service.RuntimeIds("/usr/MELLARIARunnerCore").Length == 1);

                // Switching back to multi mode stops the main program, drops it from the list and
                // leaves the earlier instance marked disabled, as in the lifecycle test.
                service.Post("MultiProcess/EnableMultiProcess", "");
                Assert.True((bool)service.Get("MultiProcess/GetMonitorConfig")["data"]["enableMultiProcess"]);
                WaitFor(() => service.RuntimeIds("/usr/MELLARIARunnerCore").Length == 0);
                Assert.DoesNotContain((JArray)service.Get("MultiProcess/GetMultiProcessInfos")["data"], t => (bool)t["isMainProgram"]);
                Assert.Equal("停用", (string)service.Info("mode")["isEnableStr"]);
            }
            finally
            {
                // Runs even if an assertion failed, so later tests find multi mode on and the
                // original start config.
                service.Post("MultiProcess/EnableMultiProcess", "");
                File.WriteAllText(startup, saved);
            }
        }

        [Fact]
        public void Folder_browser_lists_children_or_the_root_for_an_empty_or_missing_path()
        {
            service.MakeProject("browse", 1);
            // The body is a JSON string literal holding the folder to list; MakeProject created
            // projects/browse under it.
            var data = service.Post("MultiProcess/GetAllSubfolders", $"\"{service.WorkDir}/projects\"")["data"];
            Assert.Contains(data["childDir"], t => (string)t["name"] == "browse");
            // An empty path and a missing path both fall back to listing the root "/".
            Assert.Equal("/", (string)service.Post("MultiProcess/GetAllSubfolders", "\"\"")["data"]["dirPath"]);
            Assert.Equal("/", (string)service.Post("MultiProcess/GetAllSubfolders", "\"/no/such/dir\"")["data"]["dirPath"]);
        }
    }
}
