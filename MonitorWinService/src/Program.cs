/*
 * Hosts the monitor as a Topshelf service. HostFactory.Run configures the host, builds one Service
 * instance, and maps the host's start and stop events onto that instance's Start and Stop methods.
 */
using System;
using Topshelf;
using Topshelf.HostConfigurators;

namespace MonitorWinService
{
    class Program
    {
        static void Main(string[] args)
        {
            try
            {
                HostFactory.Run(x =>
                {
                    // On macOS and Linux the host gets the .NET Core environment builder. Other
                    // platforms keep Topshelf's default environment.
                    if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.OSX)
                    || System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Linux))
                    {
                        x.UseEnvironmentBuilder(new EnvironmentBuilderFactory(target => new Topshelf.Runtime.DotNetCore.DotNetCoreEnvironmentBuilder(target)));
                    }

                    x.Service<Service>(s =>
                    {
                        s.ConstructUsing(name => new Service());
                        s.WhenStarted(tc => tc.Start());
                        s.WhenStopped(tc => tc.Stop());
                    });

                    x.RunAsLocalSystem();

                    x.SetDescription("SMDC监控服务");
                    x.SetDisplayName("MELLARIAMonitor");
                    x.SetServiceName("MELLARIAMonitor");

                });
            }
            catch (Exception ex)
            {
                // Any exception from configuring or running the host is printed to the console,
                // and Main then returns.
                Console.WriteLine(ex);
            }
        }
    }
}
