/*
 * Hosts two static-file web servers: one on port 7695 serving the Web folder under the current
 * directory, with Swagger services registered, and one on 7675 serving the SMDCUI folder. Start
 * launches a dedicated thread that builds the first host, starts the second on a thread-pool task,
 * then blocks in app.Run. Dispose starts disposal of whichever hosts have been built. Both servers
 * map the .meta extension to JSON through the nested content-type provider.
 */
using System.IO;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.FileProviders;
using ZALVIRIO.SCADC.MonitorCommon.Helper;
using Microsoft.AspNetCore.Hosting;

namespace MonitorServiceAspnet
{
    public class MultiProcessApp : IDisposable
    {
        Thread multiThread;
        WebApplication app;
        WebApplication mellariaApp;
        private readonly string webDir = string.Empty;

        public MultiProcessApp()
        {
            // Resolved once at construction, so the first site's root does not follow later
            // changes of the current directory.
            webDir = Path.Combine(Environment.CurrentDirectory, "Web");
        }

        public void Start()
        {
            // A separate thread is needed because app.Run blocks until the host shuts down; this
            // lets Start return at once.
            multiThread = new Thread(() =>
            {
                var builder = WebApplication.CreateBuilder();
                builder.WebHost.UseUrls("http://*:7695");
                builder.Services.AddEndpointsApiExplorer();
                builder.Services.AddSwaggerGen();
                app = builder.Build();
                // 开启静态文件访问
                if (Directory.Exists(webDir))
                {
                    var options = new FileServerOptions()
                    {
                        EnableDefaultFiles = true,
                        FileProvider = new PhysicalFileProvider(webDir),
                        StaticFileOptions = { ContentTypeProvider = new CustomContentTypeProvider() }
                    };
                    app.UseFileServer(options);
                }
                else
                {
                    NLogHelper.Warn($"Web目录不存在 {webDir}");
                }
                // Must come before app.Run, which does not return while the host is running.
                StartMELLARIAWeb();
                app.Run();
            });
            multiThread.Start();
        }

        private void StartMELLARIAWeb()
        {
            Task.Run(() =>
            {
                // Failures in building or running the 7675 host, such as being unable to bind the
                // port, are logged here and do not stop the 7695 host.
                try
                {
                    var builder = WebApplication.CreateBuilder();
                    builder.WebHost.UseUrls("http://*:7675");
                    mellariaApp = builder.Build();
                    // 开启静态文件访问
                    string dir = Path.Combine(Environment.CurrentDirectory, "SMDCUI");
                    if (Directory.Exists(dir))
                    {
                        var options = new FileServerOptions()
                        {
                            EnableDefaultFiles = true,
                            FileProvider = new PhysicalFileProvider(dir),
                            StaticFileOptions = { ContentTypeProvider = new CustomContentTypeProvider() }
                        };
                        mellariaApp.UseFileServer(options);
                    }
                    else
                    {
                        NLogHelper.Warn($"Web目录不存在 {dir}");
                    }
                    mellariaApp.Run();
                }
                catch (Exception ex)
                {
                    NLogHelper.Warn($"运行端口服务7675失败：{ex}");
                }

            });
        }

        public void Dispose()
        {
            // The null checks cover a Dispose that runs before the background code has assigned
            // the hosts.
            app?.DisposeAsync();
            mellariaApp?.DisposeAsync();
        }

        public class CustomContentTypeProvider : FileExtensionContentTypeProvider
        {
            public CustomContentTypeProvider()
            {
                // Extends the default extension table; without this entry .meta files would have
                // no known content type and the static file middleware would not serve them.
                Mappings.Add(".meta", "application/json");
            }
        }
    }
}
