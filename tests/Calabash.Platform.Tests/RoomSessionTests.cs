/*
 * Runs room sessions of the test plug-in through Servers.Calabash, with the test itself acting as
 * the room server on Servers.Room. It accepts the link's TCP connection, reads the join line and
 * writes protocol lines back. Session turns every session event and report into a string on one
 * queue. Expect reads that queue until all the expected strings have been seen, in any order. The
 * dead platform is used to watch repeated connection failures.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Calabash.Platform.Model;
using Calabash.Platform.ServiceContract;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Calabash.Platform.Tests
{
    public class RoomSessionTests
    {
        static readonly TimeSpan wait = TimeSpan.FromSeconds(20);

        static IProtocolService Session(string platformId, BlockingCollection<string> got)
        {
            // Every session joins room 42, so the first line the room server reads is "join 42".
            var session = Servers.Calabash.PlatformServiceList.Single(p => p.Descriptor.Id == platformId).CreateProtocolService("42");
            session.OnPrepared += (s, e) => got.Add("prepared " + e.RoomInfo.Name);
            session.OnReceiveDanmu += (s, e) => got.Add("danmu " + ((ChatMessage)e.Data).Text);
            session.OnPropertyChanged += (s, e) => e.Data.ForEach(p => got.Add($"prop {p.Property} {p.Value}"));
            session.OnGiftChanged += (s, e) => got.Add("gift " + e.Data.Single().Id);
            session.OnAuth += (s, e) => got.Add("auth");
            session.OnStartError += (s, e) => got.Add("start error");
            session.OnDanmuSendResult += (s, e) => got.Add($"result {e.Data.Single().Key} {e.Data.Single().Value}");
            session.NoticeService.OnReport += (s, e) => got.Add(e.Data.Content);
            session.Start(new Dictionary<string, string>());
            return session;
        }

        /// <summary>
        /// Takes what came until every expected item was seen; returns what came before the last one.
        /// </summary>
        static List<string> Expect(BlockingCollection<string> got, params string[] expected)
        {
            var seen = new List<string>();
            // Order does not matter, and extra or repeated items are kept in the returned list.
            while (!expected.All(seen.Contains))
            {
                // The 20 s limit applies to each single item, not to the whole call.
                Assert.True(got.TryTake(out var item, wait), "missing: " + string.Join(", ", expected.Except(seen)));
                seen.Add(item);
            }
            return seen;
        }

        [Fact]
        public void SessionReachesPreparedRaisesEventsReportsDeclaredPropertiesAndSendsAfterLogin()
        {
            var got = new BlockingCollection<string>();
            var session = Session("test", got);
            using var peer = Servers.Room.AcceptTcpClientAsync().WaitAsync(wait).Result;
            var reader = new StreamReader(peer.GetStream());
            var writer = new StreamWriter(peer.GetStream()) { AutoFlush = true };
            Assert.Equal("join 42", reader.ReadLine());

            writer.Write("ready\n");
            Expect(got, "prepared room");
            // Sent after prepared but before auth. The assertion below requires that no r0 result
            // comes before r1's success.
            session.SendDanmu("early", "r0", 1);
            writer.Write("prop hidden 5\ndanmu hi\ngift\nauth\n");
            // "prop online 7" comes from the plug-in's query task, not from these lines.
            Expect(got, "prop hidden 5", "danmu hi", "gift g", "auth", "prop online 7");
            session.SendDanmu("hello", "r1", 1);
            // After auth, the send must reach the room as a "say" line.
            Assert.Equal("say hello", reader.ReadLine());
            Assert.DoesNotContain(Expect(got, "result r1 Successed"), p => p.StartsWith("result r0"));

            // The last values hold both the undeclared hidden property and the declared online
            // property.
            Assert.Equal(new[] { "hidden", "online" }, session.GetLastPropertyValueList().Select(p => p.Property).OrderBy(p => p));
            Assert.True(Servers.Reports.TryTake(out var report, wait));
            // Only online is declared in the descriptor, so the room report carries just that one
            // property, with its declared type.
            Assert.Equal("/api/report/test/RoomInfoMessage", report.Path);
            var property = Assert.Single(JObject.Parse(report.Body)["RoomProperties"]);
            Assert.Equal(("online", "7", (int)PropertyType.UserOnline), ((string)property["Property"], (string)property["Value"], (int)property["PropertyType"]));
            session.Stop(true);
        }

        [Fact]
        public void StopForGoodWhileStillConnectingClosesTheLink()
        {
            var session = Session("test", new BlockingCollection<string>());
            using var peer = Servers.Room.AcceptTcpClientAsync().WaitAsync(wait).Result;
            var reader = new StreamReader(peer.GetStream());
            Assert.Equal("join 42", reader.ReadLine());

            // Stopping for good right after the join must close the TCP connection. The room
            // server's ReadLine then returns null instead of timing out.
            session.Stop(true);
            peer.GetStream().ReadTimeout = 5000;
            Assert.Null(reader.ReadLine());
        }

        [Fact]
        public void FourthFailedConnectInARowRaisesStartError()
        {
            var got = new BlockingCollection<string>();
            var session = Session("dead", got);

            var seen = Expect(got, "start error");
            // The connecting notice must appear exactly three times before the start error, and
            // the room must never be prepared.
            Assert.Equal(3, seen.Count(p => p == "正在与服务器连接"));
            Assert.DoesNotContain(seen, p => p.StartsWith("prepared"));
            session.Stop(true);
        }
    }
}
