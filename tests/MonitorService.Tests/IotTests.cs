/*
 * Checks that a FirmwareUpgrade command installs a package into an instance folder, once by
 * handing the command text straight to an IOTService and once by sending it through a local IoT
 * platform to the instance's own MQTT client. Both tests build a zip with MakePackage and put its
 * MD5 into the command as the sign. They then read the extracted Modules file back to see the new
 * contents.
 */
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using Newtonsoft.Json.Linq;
using Xunit;
using ZALVIRIO.SCADC.MonitorCommon.Services;
using static MonitorService.Tests.ServiceFixture;

namespace MonitorService.Tests
{
    /// <summary>The IoT watchdog and a FirmwareUpgrade command ending in /Iot/Upgrade.</summary>
    [Collection("service")]
    public class IotTests
    {
        private readonly ServiceFixture service;
        public IotTests(ServiceFixture service) => this.service = service;

        /// <summary>A package with Modules/{name}.dll in the given folder, and its MD5.</summary>
        private static string MakePackage(string path, string name)
        {
            // The archive is closed when both using blocks end, before the hash is taken, so the
            // MD5 covers the finished zip file; it is returned as lowercase hex.
            using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
            using (var writer = new StreamWriter(zip.CreateEntry($"Modules/{name}.dll").Open()))
            {
                // The entry text "{name} v2" is exactly what the tests later read from the
                // extracted dll.
                writer.Write(name + " v2");
            }
            return Convert.ToHexString(MD5.HashData(File.ReadAllBytes(path))).ToLower();
        }

        /// <summary>
        /// Builds the command JSON: type FirmwareUpgrade, request id r1, and data.params holding
        /// the download url, entity id gw and the package MD5 as sign.
        /// </summary>
        private static string Command(string url, string md5) =>
            new JObject { ["type"] = "FirmwareUpgrade", ["requestid"] = "r1", ["data"] = new JObject { ["params"] = new JObject { ["url"] = url, ["entity_id"] = "gw", ["sign"] = md5 } } }.ToString();

        [Fact]
        public void FirmwareUpgrade_command_is_applied_through_Iot_Upgrade()
        {
            // Registers the instance folder WorkDir/iotCmd with a project whose API port is 8201;
            // the instance is not enabled here.
            service.Add("iotCmd", service.MakeProject("iotCmd", 8201), 8201);
            var dir = Path.Combine(service.WorkDir, "iotCmd");
            // The zip goes into WorkDir/Web, which the fixture serves on port 7695, so it can be
            // downloaded at localhost:7695/iotCmd.zip.
            var md5 = MakePackage(Path.Combine(service.WorkDir, "Web", "iotCmd.zip"), "iotCmd");

            // Calls AnalisysMsg directly with the command text, so no MQTT connection is involved;
            // the package is expected to land in the instance folder dir.
            new IOTService("127.0.0.1", 1, "gw", "a", "p", 8201, dir).AnalisysMsg(Command("http://localhost:7695/iotCmd.zip", md5));
            Assert.Equal("iotCmd v2", File.ReadAllText(Path.Combine(dir, "Modules", "iotCmd.dll")));
            // Kills any runtime still running from the instance folder so it does not outlive the
            // test.
            foreach (var id in service.RuntimeIds("iotCmd"))
            {
                System.Diagnostics.Process.GetProcessById(id).Kill();
            }
        }

        [Fact]
        public void Watchdog_connects_an_enabled_instance_without_iot_link_to_the_platform_and_its_command_upgrades_it()
        {
            var packages = Path.Combine(service.WorkDir, "iotPackages");
            Directory.CreateDirectory(packages);
            // Starts the IoT platform in the background with its package folder; port 8096 is used
            // below for its HTTP command and package URLs and also as the MqttPort in the instance
            // config.
            _ = Task.Run(() => IotPlatform.Program.Main(new[] { "8096", "18830", packages }));
            var md5 = MakePackage(Path.Combine(packages, "fw.zip"), "iotWatch");
            var project = service.MakeProject("iotWatch", 8202);
            File.WriteAllText(Path.Combine(project, "Modules", "IOTService.scfg"), new JObject
            {
                ["ServerConfig"] = new JObject { ["Enable"] = true, ["MqttServer"] = "127.0.0.1", ["MqttPort"] = 8096, ["MqttID"] = "gw-watch", ["MqttAccount"] = "a", ["MqttPassword"] = "p", ["GatewaySN"] = "sn" }
            }.ToString());
            service.Add("iotWatch", project, 8202);
            service.Enable("iotWatch");

            // Commands reach the service only once its MQTT client is connected and subscribed.
            using var http = new HttpClient();
            // The upgrade target is in the instance folder, not the project folder.
            var target = Path.Combine(service.WorkDir, "iotWatch", "Modules", "iotWatch.dll");
            // The command is posted again on every attempt because one posted before the client
            // has subscribed is not delivered; each round waits 2 s plus WaitFor's 0.5 s, for up
            // to 120 s.
            WaitFor(() =>
            {
                try { http.PostAsync("http://localhost:8096/api/command/gw-watch", new StringContent(Command("http://localhost:8096/packages/fw.zip", md5))).Wait(); } catch { }
                Thread.Sleep(2000);
                return File.Exists(target);
            }, 120);
            Assert.Equal("iotWatch v2", File.ReadAllText(target));
            // Disables the instance so its runtime stops before other tests in the collection run.
            service.Enable("iotWatch", false);
        }
    }
}
