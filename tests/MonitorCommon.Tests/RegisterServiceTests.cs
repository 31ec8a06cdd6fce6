/*
 * Checks, through its public calls, that RegisterService reads its process register from
 * Config/ProcessConfig.json under the current directory. Each test first calls WorkIn to write
 * fresh files into a new temporary folder, then builds the service so it loads only those files.
 */
using Xunit;
using ZALVIRIO.SCADC.MonitorCommon.Services;

namespace MonitorCommon.Tests
{
    /// <summary>
    /// The process register as the service builds it from Config/ProcessConfig.json in its working
    /// folder; kept in a test process of its own, since the register reads the current directory.
    /// </summary>
    public class RegisterServiceTests
    {
        private const string Saved = "[{\"id\":\"main\",\"isMainProgram\":true,\"processPath\":\"/usr/MELLARIARunnerCore\"},{\"id\":\"inst\",\"processPath\":\"/srv/inst\"}]";

        private static void WorkIn(string config, string backup = null)
        {
            // Switches the current directory for the whole test process, so the register built
            // next reads this folder's files and not the previous test's.
            Environment.CurrentDirectory = Directory.CreateTempSubdirectory("register-").FullName;
            Directory.CreateDirectory("Config");
            File.WriteAllText("Config/ProcessConfig.json", config);
            if (backup != null)
            {
                File.WriteAllText("Config/ProcessConfig.json.bak", backup);
            }
        }

        [Fact]
        public void A_corrupt_register_is_restored_from_its_backup_and_kept_by_the_next_save()
        {
            // The main file is cut off mid-object and can't be parsed, so only the backup supplies
            // both entries.
            WorkIn("[{\"id\":", Saved);
            var register = new RegisterService();
            // Ids are sorted first so the check doesn't depend on the register's order.
            Assert.Equal(new[] { "inst", "main" }, register.GetAllRegisterInfos().Select(t => t.Id).OrderBy(t => t));
            register.SaveProcessInfo();
            Assert.Contains("\"inst\"", File.ReadAllText("Config/ProcessConfig.json"));
        }

        [Fact]
        public void A_loaded_entry_is_revoked_by_its_id()
        {
            WorkIn(Saved);
            var register = new RegisterService();
            register.RevokedMELLARIA("inst");
            Assert.Null(register.GetRegisterInfoById("inst"));
        }
    }
}
