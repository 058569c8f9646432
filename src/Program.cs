/*
 * Entry point that hands control to Topshelf, which runs ListenerControl as a service under the
 * LocalSystem account with fixed names.
 */
using System;
using Topshelf;
using Topshelf.HostConfigurators;

namespace TALVOTOR.Reader
{
    class Program
    {
        static Action<HostConfigurator> action = config =>
        {
            config.Service<ListenerControl>();
            config.RunAsLocalSystem();

            config.SetServiceName("TALVOTOR.Reader");
            config.SetDisplayName("TALVOTOR.Reader");
            config.SetDescription("TALVOTOR.Reader");
        };

        static void Main(string[] args)
        {
            HostFactory.Run(action);
        }
    }
}
