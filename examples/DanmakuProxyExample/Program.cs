using System;
using System.Threading;

namespace DanmakuProxyExample
{
    /// <summary>
    /// Does what the host program does: launches the daemon through DanmakuProxy, opens a room and
    /// prints each line GetData gives, for the given seconds or, without them, until standard
    /// input ends. "demo" runs DanmakuClient.demo() instead.
    /// </summary>
    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length > 0 && args[0] == "demo")
            {
                new DanmakuProxy.DanmakuClient().demo();
                return 0;
            }
            string platform = args.Length > 0 ? args[0] : "Douyu";
            string room = args.Length > 1 ? args[1] : "sample_room";
            int seconds = args.Length > 2 ? int.Parse(args[2]) : 0;

            var proxy = new DanmakuProxy.DanmakuProxy();
            proxy.UseBase64 = false;
            if (proxy.Init(platform, room) != 0)
            {
                Console.WriteLine("daemon not found");
                return 1;
            }
            proxy.Start();

            bool ended = false;
            DateTime end = DateTime.Now.AddSeconds(seconds);
            if (seconds <= 0)
            {
                new Thread(() => { while (Console.In.ReadLine() != null) { } ended = true; }) { IsBackground = true }.Start();
            }
            while (!ended && (seconds <= 0 || DateTime.Now < end))
            {
                string line = proxy.GetData(false);
                if (line.Length > 0) Console.WriteLine(line);
                else Thread.Sleep(200);
            }
            proxy.GetData(true);
            proxy.KillDanmakuCore();
            return 0;
        }
    }
}
