/*
 * Zips a directory into a file, deleting any existing zip first because CreateFromDirectory throws
 * when the target exists.
 */
using System.IO.Compression;

namespace ZALVIRIO.SCADC.MonitorCommon.Helper
{
    /// <summary>
    /// 压缩帮助类
    /// </summary>
    public static class ZipHelper
    {
        /// <summary>
        /// 将目录dir下的文件（保持相对路径）压缩到zipFile
        /// </summary>
        public static void Zip(string dir, string zipFile)
        {
            if (File.Exists(zipFile))
            {
                File.Delete(zipFile);
            }
            ZipFile.CreateFromDirectory(dir, zipFile);
        }
    }
}
