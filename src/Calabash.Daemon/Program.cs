using System;
using System.Threading;
using Autofac;
using Calabash.Common;
using Calabash.Platform.Common;
using Calabash.Transport.Interface;
using Calabash.Transport.Service.Tcp;

namespace Calabash.Daemon
{
    /// <summary>
    /// The daemon: builds the [Inject] classes, publishes its port under the key given as the first
    /// argument and serves clients until it is ended.
    /// </summary>
    static class Program
    {
        internal const string DefaultShareMemoryKey = "Calabash.Business.Daemon";

        internal static IContainer Start(string shareMemoryKey)
        {
            IContainer container = InjectContainer.Build(typeof(TransportService).Assembly, typeof(PlatformManager).Assembly, typeof(Program).Assembly);
            container.Resolve<TcpEndPointProvider>().ShareMemoryKey = shareMemoryKey;
            container.Resolve<ITransportService>().Start();
            return container;
        }

        static void Main(string[] args)
        {
            string key = args.Length > 0 ? args[0] : DefaultShareMemoryKey;
            Start(key);
            Console.WriteLine("Calabash.Daemon 已启动: " + key);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
