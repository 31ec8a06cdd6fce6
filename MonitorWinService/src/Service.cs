/*
 * Starts and stops the monitor's two parts: a MultiProcessApp held in a static field, and the
 * MonitorServiceAspnet program run on a thread-pool task. Start sets the working directory first,
 * so relative paths resolve against that folder.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using MonitorServiceAspnet;

namespace MonitorWinService
{
    public class Service
    {
        static MultiProcessApp? multiApp;
        public void Start()
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                Environment.CurrentDirectory = "/usr/MELLARIAMonitorService";
            }
            else
            {
                string? path = Path.GetDirectoryName(Environment.ProcessPath);
                if (!string.IsNullOrWhiteSpace(path))
                {
                    Environment.CurrentDirectory = path;
                }
            }

            multiApp = new MultiProcessApp();
            multiApp.Start();
            // Main is started without being awaited, so Start returns to the host without waiting
            // for it to finish.
            _ = Task.Run(() =>
            {
                MonitorServiceAspnet.Program.Main(default);
            });
        }

        public void Stop()
        {
            // The null check covers Stop being called before Start has created the app.
            multiApp?.Dispose();
            MonitorServiceAspnet.Program.Dispose();
        }
    }
}
