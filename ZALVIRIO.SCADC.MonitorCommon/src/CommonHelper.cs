/*
 * Static helpers for loading JSON config files, locating the main program's install folder,
 * hashing files and converting objects through a JSON round trip. On Windows the install folder is
 * read from the local-machine registry and cached in a static field, with a fixed default folder
 * as the fallback. On other systems a fixed path is returned.
 */
using ZALVIRIO.SCADC.MonitorCommon.Helper;
using ZALVIRIO.SCADC.MonitorCommon.Models;
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;
using Newtonsoft.Json;

namespace ZALVIRIO.SCADC.MonitorCommon
{
    public static class CommonHelper
    {
        /// <summary>
        /// Empty means not resolved yet. Only the Windows branch treats this field as a cache; the
        /// other branch overwrites it on every call.
        /// </summary>
        private static string MELLARIAMainPath = string.Empty;

        public static T LoadJsonConfig<T>(string path)
        {
            try
            {
                // A missing file returns default(T), which is null for reference types, instead of
                // throwing. Read or parse errors are rethrown as a new Exception carrying only the
                // original message.
                if (File.Exists(path))
                {
                    var fileStr = File.ReadAllText(path);
                    return JsonConvert.DeserializeObject<T>(fileStr);
                }

                return default(T);
            }
            catch (Exception ex)
            {
                throw new Exception("读取配置文件失败：" + ex.Message);
            }
        }

        /// <summary>
        /// 获取SMDC主程序目录
        /// </summary>
        /// <returns></returns>
        public static string GetMELLARIAMainPath()
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                if (string.IsNullOrEmpty(MELLARIAMainPath))
                {
                    // The registry is read only while the cache is empty. Because the fallback
                    // folder is stored too, later calls do not retry the registry.
                    MELLARIAMainPath = GetInstallPath();
                    if (string.IsNullOrEmpty(MELLARIAMainPath))
                    {
                        NLogHelper.Info($"注册表ProcessPath:空");
                        MELLARIAMainPath = @"C:\Program Files (x86)\MELLARIA";
                    }
                }
            }
            else
            {
                MELLARIAMainPath = @"/usr/MELLARIARunnerCore";
            }


            return MELLARIAMainPath;
        }

        /// <summary>
        /// 主程序默认目录，当未启动过主程序时使用
        /// </summary>
        /// <returns></returns>
        public static string GetDefaultMainPath()
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                return @"C:\Program Files (x86)\MELLARIA";
            }
            else
            {
                return @"/usr/MELLARIARunnerCore";
            }
        }

        /// <summary>
        /// 获取SMDC主程序安装目录
        /// </summary>
        /// <returns></returns>
        public static string GetInstallPath()
        {
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                return @"/usr/MELLARIARunnerCore";
            }

            string Result = "";
            // On 64-bit Windows the WOW6432Node path is read, which is where the 32-bit registry
            // view lives.
            string KeyStr = System.Environment.Is64BitOperatingSystem ?
              @"SOFTWARE\WOW6432Node\MELLARIA\Capabilities" : @"SOFTWARE\MELLARIA\Capabilities";
            using (RegistryKey rk = Registry.LocalMachine.OpenSubKey(KeyStr))
            {
                if (rk != null)
                {
                    object val = rk.GetValue("Install");
                    if (val != null)
                    {
                        Result = val.ToString();
                        if (Result.EndsWith("\\"))
                        {
                            // Strips a trailing separator, e.g. "C:\X\" becomes "C:\X".
                            Result = Path.GetDirectoryName(Result);
                        }
                    }
                }
            }

            return Result;
        }

        public static string GetMD5HashFromFile(string fileName)
        {
            // FileShare.ReadWrite lets hashing go ahead while another process holds the file open
            // for writing.
            using var file = new FileStream(fileName, System.IO.FileMode.Open, System.IO.FileAccess.Read, FileShare.ReadWrite);

            var md5 = new MD5CryptoServiceProvider();
            var retVal = md5.ComputeHash(file);

            StringBuilder sb = new StringBuilder();
            // Each byte becomes two lowercase hex digits, so the 16-byte MD5 yields a 32-character
            // string.
            for (int i = 0; i < retVal.Length; i++)
            {
                sb.Append(retVal[i].ToString("x2"));
            }

            return sb.ToString();
        }
        /// <summary>
        /// Serialises the object and deserialises it as T, so properties map by JSON name.
        /// Newtonsoft ignores members that have no match by default.
        /// </summary>
        public static T ConvertTo<T>(this object obj)
        {
            return JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(obj));
        }
    }
}
