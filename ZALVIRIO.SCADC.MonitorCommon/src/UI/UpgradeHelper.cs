/*
 * Works on one program directory. BackupFile copies the files about to be replaced into a folder
 * under Backup named by the current time. UpdateProcessByPackage then extracts a zip over the
 * directory. IotController calls them in that order.
 */
using ZALVIRIO.SCADC.MonitorCommon.Helper;
using System.IO.Compression;

namespace ZALVIRIO.SCADC.MonitorCommon.UI
{
    /// <summary>
    /// 升级SMDC程序目录：备份文件、用升级包覆盖文件
    /// </summary>
    public class UpgradeHelper
    {
        private readonly string dir;

        public UpgradeHelper(string dir)
        {
            this.dir = dir;
        }

        /// <summary>
        /// 把程序目录下的指定文件按相对路径备份到 Backup/yyyyMMddHHmmss，返回备份目录
        /// </summary>
        public string BackupFile(IEnumerable<string> fileNames)
        {
            var backupRoot = Path.Combine(dir, "Backup");
            // The name has a resolution of one second, so two backups within the same second share
            // one folder and overwrite each other.
            var backupDir = Path.Combine(backupRoot, DateTime.Now.ToString("yyyyMMddHHmmss"));
            foreach (var fileName in fileNames ?? Enumerable.Empty<string>())
            {
                // Each name is matched in every subfolder, so one name can back up several files.
                // Files already under Backup are left out so earlier backups are not copied again.
                var files = Directory.GetFiles(dir, Path.GetFileName(fileName), SearchOption.AllDirectories).Where(t => !t.StartsWith(backupRoot));
                foreach (var file in files)
                {
                    // The relative path is kept: dir/Modules/a.dll goes to
                    // Backup/<time>/Modules/a.dll. If no name matches, nothing is created and the
                    // returned folder does not exist.
                    var target = Path.Combine(backupDir, Path.GetRelativePath(dir, file));
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    File.Copy(file, target, true);
                    NLogHelper.Info($"备份文件 {file} 到 {target}");
                }
            }
            return backupDir;
        }

        /// <summary>
        /// 把升级包解压覆盖到程序目录
        /// </summary>
        public void UpdateProcessByPackage(string zipFile)
        {
            // Existing files are overwritten, and entries keep their folder paths from the zip.
            ZipFile.ExtractToDirectory(zipFile, dir, true);
            NLogHelper.Info($"升级包 {zipFile} 已解压到 {dir}");
        }
    }
}
