// Stand-in for the Topshelf service host, which no package registry here serves.
// Only the members that MonitorWinService/src/Program.cs calls: it constructs the service,
// starts it, waits for Ctrl+C or SIGTERM, then stops it. No OS service installation.
using System.Runtime.InteropServices;
using Topshelf.HostConfigurators;
using Topshelf.Runtime;

namespace Topshelf
{
    public static class HostFactory
    {
        public static int Run(Action<HostConfigurator> configure)
        {
            var configurator = new HostConfigurator();
            configure(configurator);
            return configurator.RunHost();
        }
    }

    public class ServiceConfigurator<T> where T : class
    {
        internal Func<string, T> Factory;
        internal Action<T> Started;
        internal Action<T> Stopped;

        public void ConstructUsing(Func<string, T> factory) => Factory = factory;
        public void WhenStarted(Action<T> start) => Started = start;
        public void WhenStopped(Action<T> stop) => Stopped = stop;
    }
}

namespace Topshelf.Runtime
{
    public class EnvironmentBuilder
    {
        public EnvironmentBuilder(HostConfigurator configurator) { }
    }
}

namespace Topshelf.Runtime.DotNetCore
{
    public class DotNetCoreEnvironmentBuilder : EnvironmentBuilder
    {
        public DotNetCoreEnvironmentBuilder(HostConfigurator configurator) : base(configurator) { }
    }
}

namespace Topshelf.HostConfigurators
{
    public delegate EnvironmentBuilder EnvironmentBuilderFactory(HostConfigurator configurator);

    public class HostConfigurator
    {
        private Func<int> run = () => 0;
        public string ServiceName { get; private set; }

        /// <summary>
        /// The stub calls the factory at once and discards the builder, while Topshelf keeps it to
        /// build the host environment.
        /// </summary>
        public void UseEnvironmentBuilder(EnvironmentBuilderFactory factory) => factory(this);
        /// <summary>
        /// These setters are empty in the stub, while Topshelf stores the account, description and
        /// display name for service installation.
        /// </summary>
        public void RunAsLocalSystem() { }
        public void SetDescription(string description) { }
        public void SetDisplayName(string name) { }
        public void SetServiceName(string name) => ServiceName = name;

        public void Service<T>(Action<ServiceConfigurator<T>> configure) where T : class
        {
            var service = new ServiceConfigurator<T>();
            configure(service);
            run = () =>
            {
                var instance = service.Factory(ServiceName);
                using var stopped = new ManualResetEventSlim();
                Console.CancelKeyPress += (_, e) => { e.Cancel = true; stopped.Set(); };
                using var sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; stopped.Set(); });
                service.Started?.Invoke(instance);
                Console.WriteLine($"{ServiceName} started, press Ctrl+C to stop");
                stopped.Wait();
                service.Stopped?.Invoke(instance);
                return 0;
            };
        }

        internal int RunHost() => run();
    }
}
