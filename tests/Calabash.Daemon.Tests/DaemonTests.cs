/*
 * Starts a separate LiveServer process on free loopback ports, using a settings file rewritten
 * into a fresh temp directory, and then starts the daemon in this process under a random key. Each
 * test talks to the daemon through its own DaemonConnection. Next picks replies of the wanted type
 * out of one arrival queue and keeps the rest for later calls. Room traffic comes from command
 * lines written into the server's standard input through DaemonFixture.Type. The fixture is shared
 * by every test in the class, so open rooms and login carry over between tests, and each test uses
 * its own room id.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Calabash.Platform.Model;
using Calabash.Protocol.Daemon;
using Calabash.Transport.Client;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Calabash.Daemon.Tests
{
    /// <summary>
    /// The daemon as its start builds it, with the plug-in stand-in in Platforms, pointed at the
    /// stand-in room and cloud servers (stubs/LiveServer) on free loopback ports.
    /// </summary>
    public sealed class DaemonFixture : IDisposable
    {
        /// <summary>
        /// The GUID suffix makes the key unique for each fixture. The same key goes to
        /// Program.Start and to DaemonConnectionFactory.Create, which is how the connection finds
        /// this daemon.
        /// </summary>
        internal readonly string Key = "Calabash.Daemon.Tests." + Guid.NewGuid().ToString("N");
        readonly Process server;

        public DaemonFixture()
        {
            // The rewritten settings go into a new temp directory, and TMPDIR is pointed at it
            // before the server starts. By default a started process takes the current
            // environment, so LiveServer sees it too.
            string dir = Directory.CreateTempSubdirectory("calabash-daemon-").FullName;
            Environment.SetEnvironmentVariable("TMPDIR", dir);
            var settings = JObject.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "settings.json")));
            // Every listening port in the settings is replaced by a loopback port that is free at
            // this moment, so runs do not depend on fixed port numbers.
            foreach (var name in new[] { "tcpPort", "wsPort", "httpPort" }) settings[name] = FreePort();
            // Relative file names from the shipped settings are made absolute against the test
            // output folder, because the rewritten file no longer sits next to them.
            foreach (var name in new[] { "users", "descriptors" }) settings[name] = Path.Combine(AppContext.BaseDirectory, (string)settings[name]);
            File.WriteAllText(Path.Combine(dir, "settings.json"), settings.ToString());
            // Makes the run start with no descriptor cache in the output folder. File.Delete does
            // nothing when the file is absent.
            File.Delete(Path.Combine(AppContext.BaseDirectory, "descriptor.cache"));

            // Input is redirected so Type can feed the server commands, and output is redirected
            // so the constructor can wait for its ready line.
            server = Process.Start(new ProcessStartInfo("dotnet", $"\"{Path.Combine(AppContext.BaseDirectory, "LiveServer.dll")}\" \"{Path.Combine(dir, "settings.json")}\"")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            });
            // Blocks until the server prints a line starting with "ready". If the output ends
            // first, ReadLine returns null and this line throws.
            while (!server.StandardOutput.ReadLine().StartsWith("ready")) { }
            // The cloud host is set before Program.Start, so the daemon sends its cloud requests
            // to the server's HTTP port.
            Environment.SetEnvironmentVariable("CALABASH_CLOUD_HOST", "http://127.0.0.1:" + settings["httpPort"]);
            Program.Start(Key);
        }

        /// <summary>
        /// Binding to port 0 lets the operating system pick an unused port, which is read back and
        /// then released for the server to take.
        /// </summary>
        static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// The flush makes each chat or gift command reach the server at once instead of waiting in
        /// the pipe buffer.
        /// </summary>
        internal void Type(string line)
        {
            server.StandardInput.WriteLine(line);
            server.StandardInput.Flush();
        }

        /// <summary>
        /// Ends the server process once all tests of the class are done.
        /// </summary>
        public void Dispose()
        {
            server.Kill();
        }
    }

    /// <summary>
    /// xUnit makes a new instance for each test, so each test opens a fresh connection in the
    /// constructor and closes it in Dispose.
    /// </summary>
    public sealed class DaemonTests : IClassFixture<DaemonFixture>, IDisposable
    {
        readonly DaemonFixture daemon;
        readonly DaemonConnection<IDaemonReqMessage, IDaemonRespMessage> connection;
        /// <summary>
        /// received is filled by the connection's handlers as replies arrive. unread holds replies
        /// already taken from it but not yet claimed by a Next call.
        /// </summary>
        readonly BlockingCollection<IDaemonRespMessage> received = new BlockingCollection<IDaemonRespMessage>();
        readonly List<IDaemonRespMessage> unread = new List<IDaemonRespMessage>();

        public DaemonTests(DaemonFixture daemon)
        {
            this.daemon = daemon;
            connection = DaemonConnectionFactory.Create<IDaemonReqMessage, IDaemonRespMessage>(daemon.Key);
            // Only the reply types registered here ever reach received. A Next call for any other
            // type just waits until it times out.
            connection.AddHandler<GetSupportPlatformListResp>(received.Add);
            connection.AddHandler<SelectRoomResp>(received.Add);
            connection.AddHandler<RoomOpenResp>(received.Add);
            connection.AddHandler<RoomOpenErrorResp>(received.Add);
            connection.AddHandler<DanmuResp>(received.Add);
            connection.AddHandler<DanmuTotalResp>(received.Add);
            connection.AddHandler<UserLoginSuccessed>(received.Add);
            connection.AddHandler<SendDanmuResp>(received.Add);
            connection.AddHandler<GetPlatformUserResp>(received.Add);
            // The connection is opened only after every handler is in place, so no early reply
            // goes unhandled.
            connection.Open();
        }

        public void Dispose()
        {
            connection.Close();
        }

        /// <summary>
        /// The first message of type T (that matches) in arrival order; the others stay unread.
        /// </summary>
        T Next<T>(Func<T, bool> match = null) where T : class, IDaemonRespMessage
        {
            // One stopwatch covers the whole call, so the 30 s limit bounds all the waits in the
            // loop together.
            var watch = Stopwatch.StartNew();
            while (true)
            {
                // Replies already taken are searched first, in arrival order. A reply that arrived
                // while waiting for another type is therefore still found.
                var found = unread.OfType<T>().FirstOrDefault(m => match == null || match(m));
                if (found != null)
                {
                    unread.Remove(found);
                    return found;
                }
                IDaemonRespMessage message;
                // Waits only for what remains of the 30 s. When nothing arrives in time, the
                // exception names the type that was awaited.
                if (!received.TryTake(out message, TimeSpan.FromSeconds(30) - watch.Elapsed)) throw new TimeoutException(typeof(T).Name);
                unread.Add(message);
            }
        }

        [Fact]
        public void PlatformListAndRoomPropertiesAreAnswered()
        {
            connection.Send(new GetSupportPlatformListReq());
            // The list must hold exactly one entry with this id, and that entry must have exactly
            // one endpoint, a TCP one.
            var douyu = Next<GetSupportPlatformListResp>().List.Single(p => p.Id == "Douyu");
            Assert.Equal("Fishball", douyu.DefaultCurrency.Name);
            Assert.IsType<TcpServerEndpoint>(douyu.EndpointList.Single());

            connection.Send(new SelectRoomReq { platformId = "Huya", roomId = "r0" });
            // The property names must come back in exactly this order.
            Assert.Equal(new[] { "Online", "Subscribers", "GiftScore" }, Next<SelectRoomResp>().propertyList.Select(p => p.PropertyName));
        }

        [Fact]
        public void RoomOpensAndStreamsWhatIsTypedIntoIt()
        {
            connection.Send(new ConnectRoomReq { platformId = "Douyu", room = "r1" });
            Assert.Contains(Next<RoomOpenResp>().InitData.Gifts, g => g.Id == "rocket");

            // The chat is typed before the gift, and the two DanmuResp checks below expect them in
            // that order.
            daemon.Type("chat r1 1002 hello");
            daemon.Type("gift r1 1001 rocket 2");
            var chat = Assert.IsType<ChatMessage>(Next<DanmuResp>().danmu);
            Assert.Equal(("hello", "bob"), (chat.Text, chat.FromUser.Name));
            Assert.Equal(2, Assert.IsType<SendGiftMessage>(Next<DanmuResp>().danmu).Count);
            // Total replies can arrive before the gift is counted. Those with a zero gift score
            // are passed over and stay in unread.
            var total = Next<DanmuTotalResp>(t => t.giftScoreTotal > 0);
            // The two users are 1002, who chatted, and 1001, who sent the gift. The chat count is
            // 1.
            Assert.Equal((1L, 2L, 10000m), (total.chatMessageTotal, total.userTotal, total.giftScoreTotal));
        }

        [Fact]
        public void UnknownPlatformIsRefused()
        {
            connection.Send(new ConnectRoomReq { platformId = "Nowhere", room = "r2" });
            // Only the arrival of the error reply is checked. Next throws if it does not come.
            Next<RoomOpenErrorResp>();
        }

        [Fact]
        public void DanmuSentAfterLoginComesBackIntoTheRoom()
        {
            // The same cookies are used to look up the user and later to authorise the room link.
            var cookies = new Dictionary<string, string> { { "token", "token-alice" } };
            connection.Send(new GetPlatformUserReq { platformId = "Huya", cookies = cookies });
            Assert.Equal("alice", Next<GetPlatformUserResp>().user.Name);

            connection.Send(new ConnectRoomReq { platformId = "Huya", room = "r3" });
            Next<RoomOpenResp>();
            // This send comes before SetLinkAuthReq. The first SendDanmuResp taken below must
            // carry q1, so no result for q0 may arrive ahead of it.
            connection.Send(new SendDanmuReq { text = "too early", requestId = "q0", weight = 1 });
            connection.Send(new SetLinkAuthReq { cookies = cookies });
            Next<UserLoginSuccessed>();
            connection.Send(new SendDanmuReq { text = "hi all", requestId = "q1", weight = 1 });

            var sent = Next<SendDanmuResp>();
            Assert.Equal(("q1", DanmuSendResult.Successed), (sent.requestId, sent.result));
            var chat = Assert.IsType<ChatMessage>(Next<DanmuResp>().danmu);
            Assert.Equal(("hi all", "alice"), (chat.Text, chat.FromUser.Name));
        }
    }
}
