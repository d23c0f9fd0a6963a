/*
 * Tests the DanmakuProxy and DanmakuClient libraries against TestDaemon. The shared Libraries
 * fixture puts TMPDIR in a fresh directory so the port files stay isolated. It writes executable
 * sleep scripts under the daemon names and builds both libraries once. Each test starts a
 * TestDaemon that publishes its port under the library's key and scripts the messages sent after
 * ConnectRoomReq. The test then calls Init and Start and polls GetData for the JSON or error lines
 * the library produces. Tests that change shared library state, such as UseBase64 or the
 * blacklist, restore it at the end.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Calabash.Platform.Model;
using Calabash.Protocol;
using Calabash.Protocol.Daemon;
using Xunit;

namespace DanmakuProxy.Tests
{
    /// <summary>
    /// One DanmakuProxy and one DanmakuClient for all tests (each constructor waits 2 s). Their
    /// constructors launch the daemon's two names, here scripts that only sleep.
    /// </summary>
    public sealed class Libraries : IDisposable
    {
        public readonly DanmakuProxy Proxy;
        public readonly DanmakuClient Client;
        static string temp;

        [ModuleInitializer]
        internal static void IsolateSharedMemory()
        {
            temp = Directory.CreateTempSubdirectory("danmakuproxy-tests-").FullName;
            // Path.GetTempPath reads TMPDIR on Unix, so TestDaemon's port files land here.
            Environment.SetEnvironmentVariable("TMPDIR", temp);
        }

        [UnsupportedOSPlatform("windows")]
        public Libraries()
        {
            foreach (var name in new[] { "DanmakuCore.exe", "Calabash.Daemon.exe" })
            {
                var path = Path.Combine(AppContext.BaseDirectory, name);
                File.WriteAllText(path, "#!/bin/sh\nexec sleep 120\n");
                // Mode 755 (rwxr-xr-x) makes the scripts executable.
                File.SetUnixFileMode(path, (UnixFileMode)0b111_101_101);
            }
            // The client is built on another thread so that both constructors' waits overlap.
            var client = Task.Run(() => new DanmakuClient());
            Proxy = new DanmakuProxy();
            Client = client.Result;
        }

        public void Dispose()
        {
            Proxy.KillDanmakuCore();
            Client.KillDanmakuCore();
            Directory.Delete(temp, true);
        }
    }

    public class DanmakuProxyTests : IClassFixture<Libraries>
    {
        /// <summary>
        /// The shared-memory keys from which each library reads the daemon's port.
        /// </summary>
        const string ProxyKey = "Dorvatix.Business.Daemon", ClientKey = "Calabash.Business.Daemon";
        readonly Libraries libs;

        public DanmakuProxyTests(Libraries libs)
        {
            this.libs = libs;
        }

        static User Sender(string id) => new User { Id = id, NickName = "小明", Role = UserRole.观众, Grade = new UserGrade { Level = 5, Text = "青铜3" } };

        /// <summary>
        /// Gift g1 has prices in two currencies. TestDaemon names the platform's default currency,
        /// and the gift line is expected to use that currency's price, 10.
        /// </summary>
        static RoomOpenResp Opened() => new RoomOpenResp { InitData = new ProtocolPreparedEventArgs { Gifts = { new Gift { Id = "g1", Name = "火箭", Prices = { new Money { Current = new PlatformCurrency { Name = "金币" }, Value = 1 }, new Money { Current = new PlatformCurrency { Name = "鱼丸" }, Value = 10 } } } } } };

        static DanmuResp Chat(string id, string text) => new DanmuResp { danmu = new ChatMessage { FromUser = Sender(id), Text = text } };

        /// <summary>
        /// The daemon is created first so its port is published before Init reads it. dynamic lets
        /// one helper drive both library types, and Init and Start return 0 on success.
        /// </summary>
        static TestDaemon Open(dynamic lib, string key, string platform, List<DisplayProperty> properties, params Message[] onConnect)
        {
            var daemon = new TestDaemon(key, platform, properties, onConnect);
            Assert.Equal(0, lib.Init(platform, "r1"));
            Assert.Equal(0, lib.Start());
            return daemon;
        }

        /// <summary>
        /// An empty string means nothing is queued yet. It polls up to 500 × 10 ms ≈ 5 s and
        /// returns null on timeout, so the assert fails instead of hanging.
        /// </summary>
        static string Next(dynamic lib)
        {
            for (int i = 0; i < 500; i++)
            {
                string line = lib.GetData(false);
                if (line != "") return line;
                Thread.Sleep(10);
            }
            return null;
        }

        /// <summary>
        /// After GetData(true), the next line is expected to be the connection-closed error.
        /// </summary>
        static void Stop(dynamic lib)
        {
            lib.GetData(true);
            Assert.Equal("LERROR:连接关闭", Next(lib));
        }

        [Fact]
        public void ChatAndGiftBecomeOneLineEachWithAndWithoutBase64()
        {
            foreach (var (lib, key) in new (dynamic, string)[] { (libs.Proxy, ProxyKey), (libs.Client, ClientKey) })
                foreach (bool base64 in new[] { true, false })
                {
                    // Only name, text, giftname and unit are encoded when base64 is on; uid,
                    // leveln, levelsn, role and the numbers stay plain.
                    Func<string, string> t = s => base64 ? Convert.ToBase64String(Encoding.UTF8.GetBytes(s)) : s;
                    lib.UseBase64 = base64;
                    var gift = new DanmuResp { danmu = new SendGiftMessage { FromUser = Sender("u1"), GiftId = "g1", Count = 2 } };
                    using (Open(lib, key, "Douyu", new List<DisplayProperty>(), Opened(), Chat("u1", "你好"), gift))
                    {
                        var user = "\"uid\":\"u1\",\"name\":\"" + t("小明") + "\",\"level\":5,\"leveln\":\"青铜3\",\"levelsn\":\"[青铜3]\",\"role\":\"观众\"";
                        Assert.Equal("{\"type\":\"chat\"," + user + ",\"text\":\"" + t("你好") + "\"}", Next(lib));
                        Assert.Equal("{\"type\":\"gift\"," + user + ",\"giftid\":\"g1\",\"giftname\":\"" + t("火箭") + "\",\"count\":2,\"price\":10.0,\"unit\":\"" + t("鱼丸") + "\"}", Next(lib));
                        Stop(lib);
                    }
                }
            // The loop ends with base64 off; this restores the shared fixture.
            libs.Proxy.UseBase64 = libs.Client.UseBase64 = true;
        }

        [Fact]
        public void RoomInfoFollowsEachPlatformBranchAfterPropertyChanges()
        {
            DisplayProperty P(string name, PropertyType type, string text = null) => new DisplayProperty { PropertyName = name, Type = type, ValueUint = "0", DisplayText = text };
            var changes = new PropertyValueChangeResp { items = new List<PropertyValue> { new PropertyValue { Property = "UserCount", Value = "120" }, new PropertyValue { Property = "FansNum", Value = "7" }, new PropertyValue { Property = "Hot", Value = "9.5" }, new PropertyValue { Property = "Score", Value = "3.9" } } };
            // Douyu's "Hot" property (UserOnline with a display text) becomes GiftTotal as the
            // string "9.5" with GiftName from its text. Huya and Panda report the GiftScore value,
            // where "3.9" comes out as the bare number 3 with GiftName "礼物".
            var cases = new[]
            {
                ("Douyu", "UserCount,FansNum,Hot,Score", "{\"type\":\"roominfo\",\"OnlineView\":\"120\",\"Fans\":\"7\",\"GiftTotal\":\"9.5\",\"GiftName\":\"热度\"}"),
                ("Huya", "UserCount,FansNum,Score", "{\"type\":\"roominfo\",\"OnlineView\":\"120\",\"Fans\":\"7\",\"GiftTotal\":3,\"GiftName\":\"礼物\"}"),
                ("Panda", "UserCount,FansNum,Score", "{\"type\":\"roominfo\",\"OnlineView\":\"120\",\"Fans\":\"7\",\"GiftTotal\":3,\"GiftName\":\"礼物\"}"),
            };
            var all = new Dictionary<string, DisplayProperty>();
            foreach (var (platform, names, expected) in cases)
            {
                var properties = new List<DisplayProperty>();
                foreach (var name in names.Split(','))
                    properties.Add(name == "UserCount" ? P(name, PropertyType.UserOnline) : name == "FansNum" ? P(name, PropertyType.FansNumber)
                        : name == "Hot" ? P(name, PropertyType.UserOnline, "热度") : P(name, PropertyType.GiftScore, "礼物"));
                // The property changes and a DanmuTotalResp follow the room-open response; one
                // roominfo line carrying the changed values is expected.
                using (Open(libs.Proxy, ProxyKey, platform, properties, Opened(), changes, new DanmuTotalResp()))
                {
                    Assert.Equal(expected, Next(libs.Proxy));
                    Stop(libs.Proxy);
                }
            }
        }

        [Fact]
        public void BlacklistedSenderIsDropped()
        {
            // u2's chat yields no line, so the first line must be u1's.
            libs.Proxy.SetBlackList(new ArrayList { "u2" });
            using (Open(libs.Proxy, ProxyKey, "Douyu", new List<DisplayProperty>(), Opened(), Chat("u2", "a"), Chat("u1", "b")))
            {
                Assert.Contains("\"uid\":\"u1\"", Next(libs.Proxy));
                Stop(libs.Proxy);
            }
            // Clears the blacklist for other tests that share the fixture.
            libs.Proxy.SetBlackList(new ArrayList());
        }

        [Fact]
        public void RoomOpenErrorAndClosedConnectionQueueTheirErrors()
        {
            foreach (var (lib, key) in new (dynamic, string)[] { (libs.Proxy, ProxyKey), (libs.Client, ClientKey) })
            {
                // The report handler throws on a report without a Log; the next message still comes.
                var daemon = Open(lib, key, "Douyu", new List<DisplayProperty>(), new ReportResp(), new RoomOpenErrorResp());
                Assert.Equal("LERROR:房间连接失败", Next(lib));
                // Closing the daemon's socket queues the connection-closed error.
                daemon.Dispose();
                Assert.Equal("LERROR:连接关闭", Next(lib));
                // Afterwards nothing more is queued.
                Assert.Equal("", lib.GetData(true));
            }
        }

        /// <summary>
        /// Not inlined, so no reference to the new library object stays in the test method's frame
        /// and the forced collection can finalize it.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        static void Construct(string daemon)
        {
            _ = daemon == "DanmakuCore.exe" ? new DanmakuProxy() : (object)new DanmakuClient();
        }

        [Fact]
        [UnsupportedOSPlatform("windows")]
        public void FinalizingALibraryThatFoundItsDaemonRunningLeavesTheDaemonRunning()
        {
            foreach (var name in new[] { "DanmakuCore.exe", "Calabash.Daemon.exe" })
            {
                // Each script gets its own directory; "read line" keeps it running while the
                // redirected stdin stays open.
                var path = Path.Combine(Directory.CreateTempSubdirectory("found-").FullName, name);
                File.WriteAllText(path, "#!/bin/sh\nread line\n");
                File.SetUnixFileMode(path, (UnixFileMode)0b111_101_101);
                using var daemon = Process.Start(new ProcessStartInfo(path) { RedirectStandardInput = true });
                Construct(name);
                GC.Collect();
                GC.WaitForPendingFinalizers();
                // Still running 500 ms after finalization means the finalizer left it alone.
                Assert.False(daemon.WaitForExit(500), name);
                daemon.Kill();
            }
        }

        [Fact]
        public void InitFailsWhenNoDaemonPortIsPublished()
        {
            // Publishing port 0 under both keys leaves no reachable daemon, so both Init calls
            // must return -1.
            TestDaemon.Publish(ProxyKey, 0);
            TestDaemon.Publish(ClientKey, 0);
            Assert.Equal(-1, libs.Proxy.Init("Douyu", "r1"));
            Assert.Equal(-1, libs.Client.Init("Douyu", "r1"));
        }
    }
}
