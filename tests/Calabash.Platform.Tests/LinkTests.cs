/*
 * Tests the TCP and WebSocket links made by LinkFactory.Instance against real loopback peers. Each
 * test connects a link and checks that what the peer sends reaches OnData and that what the link
 * sends reaches the peer. It then drops the peer and expects OnError. Watch turns every OnData and
 * OnError into a string on a queue. Next takes one string within 5 s and returns "nothing" on
 * timeout, so the failing assertion shows what was expected.
 */
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Calabash.Platform.Common;
using Calabash.Platform.Model;
using Calabash.Platform.Protocol.ServerContract;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Calabash.Platform.ServiceContract;
using Xunit;

namespace Calabash.Platform.Tests
{
    public class LinkTests
    {
        /// <summary>
        /// XOR with one fixed byte is its own inverse, so Decrypt simply reuses Encrypt. Strings
        /// pass through unchanged.
        /// </summary>
        class Xor : ICryptoTransform
        {
            public byte[] Encrypt(byte[] source) => source.Select(p => (byte)(p ^ 0x5A)).ToArray();
            public byte[] Decrypt(byte[] source) => Encrypt(source);
            public string Encrypt(string source) => source;
            public string Decrypt(string source) => source;
        }

        /// <summary>
        /// One shared context serves the two tests that do not need to watch their own report
        /// service.
        /// </summary>
        static readonly ProtocolContext context = new ProtocolContext(false) { reportService = new InformationNoticeService(new Log4()), eventMessageService = new EventMessageService() };

        static BlockingCollection<string> Watch(INetLink link)
        {
            var got = new BlockingCollection<string>();
            // Text data appears as its text and byte data as "bytes " plus the values joined by
            // commas. For example, bytes 1, 2, 3 become "bytes 1,2,3".
            link.OnData += (s, e) => got.Add(e.Data is StringLinkData text ? text.Data : "bytes " + string.Join(",", ((ByteArrayLinkData)e.Data).Data));
            link.OnError += (s, e) => got.Add("error");
            return got;
        }

        static string Next(BlockingCollection<string> got) => got.TryTake(out var item, 5000) ? item : "nothing";

        [Fact]
        public void TcpLinkDeliversAndSendsThroughTheTransformAndReportsADrop()
        {
            var server = new TcpListener(IPAddress.Loopback, 0);
            server.Start();
            var link = LinkFactory.Instance.CreateTcpLink("tcp", new TcpServerEndpoint { IPAddr = "127.0.0.1", Port = ((IPEndPoint)server.LocalEndpoint).Port }, context);
            var got = Watch(link);
            // The transform is set before Connect, so even the first received data goes through
            // Decrypt.
            link.SetCryptoTransform(new Xor());
            link.Connect().Wait();
            using (var peer = server.AcceptTcpClient())
            {
                peer.GetStream().Write(new Xor().Encrypt(new byte[] { 1, 2, 3 }));
                // The peer sent the transformed bytes, and the link must hand on the decrypted
                // 1,2,3.
                Assert.Equal("bytes 1,2,3", Next(got));

                link.Send(new ByteArrayLinkData { Data = new byte[] { 4, 5 } });
                var buffer = new byte[2];
                // ReadExactly waits for both bytes, which must equal the transformed 4,5.
                peer.GetStream().ReadExactly(buffer);
                Assert.Equal(new Xor().Encrypt(new byte[] { 4, 5 }), buffer);
            }
            // Leaving the using block closes the peer, and the link must report that through
            // OnError.
            Assert.Equal("error", Next(got));
            server.Stop();
        }

        [Fact]
        public void DropWhileASubscriberIsBusyEndsTheMessageThreadQuietly()
        {
            var notices = new InformationNoticeService(new Log4());
            var logs = new BlockingCollection<string>();
            ((IInformationNoticeService)notices).OnDebug += (s, e) => logs.Add(e.Data);
            var server = new TcpListener(IPAddress.Loopback, 0);
            server.Start();
            var link = LinkFactory.Instance.CreateTcpLink("tcp", new TcpServerEndpoint { IPAddr = "127.0.0.1", Port = ((IPEndPoint)server.LocalEndpoint).Port },
                new ProtocolContext(false) { reportService = notices, eventMessageService = new EventMessageService() });
            var (busy, release, dropped) = (new ManualResetEventSlim(), new ManualResetEventSlim(), new ManualResetEventSlim());
            // The data handler signals busy and then blocks until released, so the peer's drop
            // happens while a subscriber is still running.
            link.OnData += (s, e) => { busy.Set(); release.Wait(); };
            link.OnError += (s, e) => dropped.Set();
            link.Connect().Wait();
            using (var peer = server.AcceptTcpClient())
            {
                peer.GetStream().Write(new byte[] { 1 });
                Assert.True(busy.Wait(5000));
            }
            // OnError must fire even though the data handler has not returned.
            Assert.True(dropped.Wait(5000));

            release.Set();
            // After the handler is released, no debug log may appear within one second. If one
            // does, its text becomes the failure message.
            Assert.False(logs.TryTake(out var log, 1000), log);
            server.Stop();
        }

        [Fact]
        public void WebSocketLinkDeliversAndSendsTextAndBinaryAndReportsADrop()
        {
            int port = Servers.FreePort();
            var server = new HttpListener();
            server.Prefixes.Add($"http://127.0.0.1:{port}/");
            server.Start();
            // Accepting runs in a task because GetContextAsync completes only when the link
            // connects below.
            var accept = Task.Run(async () => (await (await server.GetContextAsync()).AcceptWebSocketAsync(null)).WebSocket);
            var link = LinkFactory.Instance.CreateWebSocketLink("ws", new WebScoketServerEndpoint { Uri = $"ws://127.0.0.1:{port}/room" }, context);
            var got = Watch(link);
            link.Connect().Wait();
            using var peer = accept.Result;

            link.Send(new StringLinkData { Data = "yo" });
            link.Send(new ByteArrayLinkData { Data = new byte[] { 8 } });
            // Eight bytes is enough for either of the two frames sent.
            var buffer = new byte[8];
            var frame = peer.ReceiveAsync(buffer, default).Result;
            Assert.Equal((WebSocketMessageType.Text, "yo"), (frame.MessageType, Encoding.UTF8.GetString(buffer, 0, frame.Count)));
            frame = peer.ReceiveAsync(buffer, default).Result;
            // The byte data must arrive as one binary frame of one byte with value 8.
            Assert.Equal((WebSocketMessageType.Binary, 1, 8), (frame.MessageType, frame.Count, (int)buffer[0]));

            peer.SendAsync(Encoding.UTF8.GetBytes("hi"), WebSocketMessageType.Text, true, default).Wait();
            peer.SendAsync(new byte[] { 7 }, WebSocketMessageType.Binary, true, default).Wait();
            // Text frames must come out as StringLinkData and binary frames as ByteArrayLinkData,
            // in the order they were sent.
            Assert.Equal(new[] { "hi", "bytes 7" }, new[] { Next(got), Next(got) });
            // The test expects the link to report OnError after the listener is aborted.
            server.Abort();
            Assert.Equal("error", Next(got));
        }
    }
}
