// Stand-in for Topshelf, the service host: runs the service in the console until Ctrl+C.
using System;
using System.Threading;
using Topshelf.HostConfigurators;

namespace Topshelf
{
    public interface ServiceControl
    {
        bool Start(HostControl hostControl);

        bool Stop(HostControl hostControl);
    }

    public class HostControl
    {
    }

    public static class HostFactory
    {
        public static void Run(Action<HostConfigurator> configure)
        {
            var configurator = new HostConfigurator();
            configure(configurator);
            var service = configurator.CreateService();
            var host = new HostControl();
            var stopped = new ManualResetEvent(false);
            Console.CancelKeyPress += (sender, e) =>
            {
                e.Cancel = true;
                stopped.Set();
            };

            service.Start(host);
            Console.WriteLine("{0} is running; press Ctrl+C to stop it.", configurator.ServiceName);
            stopped.WaitOne();
            service.Stop(host);
        }
    }
}

namespace Topshelf.HostConfigurators
{
    public class HostConfigurator
    {
        internal Func<ServiceControl> CreateService;
        internal string ServiceName;

        public void Service<T>() where T : class, ServiceControl, new()
        {
            this.CreateService = () => new T();
        }

        /// <summary>
        /// Empty here, as are SetDisplayName and SetDescription; in Topshelf they set the account,
        /// display name and description used when the service is installed.
        /// </summary>
        public void RunAsLocalSystem()
        {
        }

        public void SetServiceName(string name)
        {
            this.ServiceName = name;
        }

        public void SetDisplayName(string name)
        {
        }

        public void SetDescription(string description)
        {
        }
    }
}
