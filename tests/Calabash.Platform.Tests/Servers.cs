/*
 * Runs fake services on loopback for the platform tests, started by the module initializer before
 * any test code. Start opens the Room TCP listener on an OS-assigned port and the Cloud HTTP
 * listener on a free port, then exports that URL as CALABASH_CLOUD_HOST. A dedicated thread then
 * serves Cloud requests one at a time. PUT bodies are queued in Reports, POST gets a JSON array
 * describing the "test" and "dead" platforms, and other methods get an empty body. While CloudDown
 * is set, every response is aborted instead.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using Calabash.Common;
using Calabash.Platform.Common;
using Calabash.Platform.ServiceContract;
using Newtonsoft.Json.Linq;

namespace Calabash.Platform.Tests
{
    /// <summary>
    /// Loopback stand-ins started before any test: the cloud (CALABASH_CLOUD_HOST) and the room
    /// server of the "test" platform; the "dead" platform's endpoint is a closed port.
    /// </summary>
    static class Servers
    {
        internal static readonly TcpListener Room = new TcpListener(IPAddress.Loopback, 0);
        internal static readonly HttpListener Cloud = new HttpListener();
        /// <summary>
        /// Filled by the listener thread; tests take from it to wait for the path and body of each
        /// PUT.
        /// </summary>
        internal static readonly BlockingCollection<(string Path, string Body)> Reports = new BlockingCollection<(string, string)>();
        /// <summary>
        /// Set by tests and read by the listener thread on each request, hence volatile.
        /// </summary>
        internal static volatile bool CloudDown;
        /// <summary>
        /// The container is built on first access to Calabash rather than in the type initializer,
        /// which runs before Start has set CALABASH_CLOUD_HOST.
        /// </summary>
        static readonly Lazy<ICalabashService> calabash = new Lazy<ICalabashService>(() => InjectContainer.Build(typeof(PlatformManager).Assembly).Resolve<ICalabashService>());
        internal static ICalabashService Calabash => calabash.Value;

        /// <summary>
        /// Returns a port that was free at the moment of the call: bind to port 0, read the
        /// assigned port, release it.
        /// </summary>
        internal static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        static JObject Entry(string id, int port) => JObject.Parse($@"{{ ""version"": ""1"", ""data"": {{ ""platformId"": ""{id}"", ""Name"": ""Name-{id}"",
            ""EndpointList"": [ {{ ""type"": ""Tcp"", ""IPAddr"": ""127.0.0.1"", ""Port"": {port} }} ] }} }}");

        [ModuleInitializer]
        internal static void Start()
        {
            // The sessions keep several pool threads blocked; on a small machine the pool's slow
            // growth would otherwise hold back their timers.
            ThreadPool.SetMinThreads(32, 32);
            Room.Start();
            string host = "http://127.0.0.1:" + FreePort();
            Cloud.Prefixes.Add(host + "/");
            Cloud.Start();
            Environment.SetEnvironmentVariable("CALABASH_CLOUD_HOST", host);
            File.Delete(Path.Combine(AppContext.BaseDirectory, "descriptor.cache"));
            // "test" points at the running Room listener, "dead" at a port released by FreePort
            // with nothing listening.
            string answer = new JArray(Entry("test", ((IPEndPoint)Room.LocalEndpoint).Port), Entry("dead", FreePort())).ToString();
            Task.Factory.StartNew(() =>
            {
                while (true)
                {
                    // GetContext blocks; LongRunning gives this endless loop its own thread
                    // instead of a pool thread.
                    var context = Cloud.GetContext();
                    string body = new StreamReader(context.Request.InputStream).ReadToEnd();
                    // The body is read and a PUT is recorded before the CloudDown check, so
                    // reports are captured even while the cloud is down.
                    if (context.Request.HttpMethod == "PUT") Reports.Add((context.Request.Url.AbsolutePath, body));
                    if (CloudDown) { context.Response.Abort(); continue; }
                    // Disposing the writer closes the output stream, which completes the response.
                    using (var writer = new StreamWriter(context.Response.OutputStream))
                        writer.Write(context.Request.HttpMethod == "POST" ? answer : "");
                }
            }, TaskCreationOptions.LongRunning);
        }
    }
}
