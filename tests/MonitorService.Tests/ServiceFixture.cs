/*
 * Starts the monitor once for the whole "service" collection and offers helpers over its
 * MultiProcess HTTP API on port 7696. The constructor prepares a temporary working folder and
 * makes it the process's current directory. It then starts the multi-process app and Program.Main
 * and returns only once GetMonitorConfig answers. Tests create projects with MakeProject, register
 * them with Add, find them with Info and switch them with Enable, while RuntimeIds and WaitFor let
 * them watch runtime processes. Dispose stops both hosts and kills runtimes left in any instance
 * folder.
 */
using System.Net.Http;
using MonitorServiceAspnet;
using Newtonsoft.Json.Linq;
using Xunit;

namespace MonitorService.Tests
{
    /// <summary>
    /// Starts the monitor once per test run the way MonitorWinService.Service does (MultiProcessApp on
    /// 7695/7675, Program.Main on 7696), in a fresh working folder holding Modules/, Web/ and SMDCUI/.
    /// </summary>
    public class ServiceFixture : IDisposable
    {
        /// <summary>
        /// A fresh temp folder per run, so instance folders and Config files from earlier runs do
        /// not interfere.
        /// </summary>
        public string WorkDir { get; } = Directory.CreateTempSubdirectory("monitor-").FullName;
        public HttpClient Http { get; } = new HttpClient { BaseAddress = new Uri("http://localhost:7696/"), Timeout = TimeSpan.FromMinutes(3) };
        private readonly MultiProcessApp multiApp = new MultiProcessApp();

        public ServiceFixture()
        {
            Directory.CreateDirectory(Path.Combine(WorkDir, "Modules"));
            // Copies the Modules files shipped in the test output folder into the working folder.
            foreach (var dll in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "Modules")))
            {
                File.Copy(dll, Path.Combine(WorkDir, "Modules", Path.GetFileName(dll)));
            }
            Directory.CreateDirectory(Path.Combine(WorkDir, "Web"));
            Directory.CreateDirectory(Path.Combine(WorkDir, "SMDCUI"));
            // Changes the current directory for the whole test process; the service's Config
            // folder and the Web and SMDCUI sites are then found under WorkDir.
            Environment.CurrentDirectory = WorkDir;
            multiApp = new MultiProcessApp();
            multiApp.Start();
            // Program.Main blocks, so it runs on a background task and readiness is detected by
            // polling.
            _ = Task.Run(() => Program.Main(default));
            // Polls up to 100 times, 200 ms apart, about 20 s in all, before giving up.
            for (var i = 0; i < 100; i++)
            {
                try
                {
                    Http.GetAsync("MultiProcess/GetMonitorConfig").Result.EnsureSuccessStatusCode();
                    return;
                }
                catch (Exception)
                {
                    Thread.Sleep(200);
                }
            }
            throw new Exception("service did not start on 7696");
        }

        public JObject Get(string url) => JObject.Parse(Http.GetStringAsync(url).Result);

        /// <summary>
        /// Parses the response body whatever the status code, so error answers carrying a msg field
        /// can be asserted.
        /// </summary>
        public JObject Post(string url, string json) =>
            JObject.Parse(Http.PostAsync(url, new StringContent(json, System.Text.Encoding.UTF8, "application/json")).Result.Content.ReadAsStringAsync().Result);

        /// <summary>A project folder with x.sproj and Modules/DataService.scfg on the given port.</summary>
        public string MakeProject(string name, int port)
        {
            var dir = Path.Combine(WorkDir, "projects", name);
            Directory.CreateDirectory(Path.Combine(dir, "Modules"));
            File.WriteAllText(Path.Combine(dir, name + ".sproj"), "{}");
            // For port 8111 this writes
            // {"DataLinks":[{"Name":"WebAPILink","LinkConfig":{"Port":8111}}]}; the doubled braces
            // become literal braces in the interpolated string.
            File.WriteAllText(Path.Combine(dir, "Modules", "DataService.scfg"), $"{{\"DataLinks\":[{{\"Name\":\"WebAPILink\",\"LinkConfig\":{{\"Port\":{port}}}}}]}}");
            return dir;
        }

        /// <summary>
        /// The instance folder is always WorkDir/instance; port becomes the instance's WebApi port,
        /// separate from the port in the project's DataService.scfg.
        /// </summary>
        public JObject Add(string instance, string project, int port) => Post("MultiProcess/AddProcessInfo",
            new JObject { ["processPath"] = Path.Combine(WorkDir, instance), ["editProjectPath"] = project, ["editWebApiPort"] = port }.ToString());

        /// <summary>
        /// Matches on processPath and yields null when no instance has that folder.
        /// </summary>
        public JObject Info(string instance) => (JObject)Get("MultiProcess/GetMultiProcessInfos")["data"]
            .FirstOrDefault(t => (string)t["processPath"] == Path.Combine(WorkDir, instance));

        /// <summary>
        /// Sends a one-element JSON array holding the instance id to the enable or disable
        /// endpoint.
        /// </summary>
        public void Enable(string instance, bool enable = true) =>
            Post(enable ? "MultiProcess/EnableProcessInfos" : "MultiProcess/DisableProcessInfos", $"[\"{Info(instance)["id"]}\"]");

        /// <summary>The process ids of the runtimes running from this instance folder.</summary>
        public int[] RuntimeIds(string instance) => System.Diagnostics.Process.GetProcessesByName("MELLARIARun")
            .Where(p => { try { return Path.GetDirectoryName(p.MainModule.FileName) == Path.Combine(WorkDir, instance); } catch { return false; } })
            .Select(p => p.Id).ToArray();

        /// <summary>
        /// Checks the condition before the deadline, so it runs at least once and a true result
        /// returns at once; otherwise it polls every 500 ms and throws TimeoutException after the
        /// given seconds.
        /// </summary>
        public static void WaitFor(Func<bool> condition, int seconds = 60)
        {
            var end = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.Now > end)
                {
                    throw new TimeoutException("condition not met in " + seconds + " s");
                }
                Thread.Sleep(500);
            }
        }

        public void Dispose()
        {
            Program.Dispose();
            multiApp.Dispose();
            // GetDirectories returns full paths, and Path.Combine in RuntimeIds returns a rooted
            // second argument unchanged, so these match the instance folders directly.
            foreach (var dir in Directory.GetDirectories(WorkDir))
            {
                foreach (var id in RuntimeIds(dir))
                {
                    System.Diagnostics.Process.GetProcessById(id).Kill();
                }
            }
        }
    }

    /// <summary>
    /// xUnit creates one ServiceFixture for every class in the "service" collection and runs those
    /// classes one after another, so they share the same monitor and ports.
    /// </summary>
    [CollectionDefinition("service")]
    public class ServiceCollection : ICollectionFixture<ServiceFixture> { }
}
