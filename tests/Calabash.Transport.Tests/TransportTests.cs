/*
 * Tests the transport daemon over real sockets. Each test builds its own Autofac container, gives
 * the TCP endpoint provider a unique shared-memory key and an optional client cap, and starts the
 * service. Connect reads the published port from shared memory under that key and opens a loopback
 * client. Read parses one length-prefixed packet. Dispose closes every client, stops the service
 * if it was started and disposes the container. The named-pipe test uses only the client link and
 * needs no service.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using Calabash.Common;
using Calabash.Protocol;
using Calabash.Protocol.Common;
using Calabash.Protocol.Serializer;
using Calabash.Transport.Interface;
using Calabash.Transport.Service.Common;
using Calabash.Transport.Service.Tcp;
using Xunit;

namespace Calabash.Transport.Tests
{
    public class TransportTests : IDisposable
    {
        static readonly ICryptoTransform crypto = new SMS4();
        /// <summary>
        /// A GUID suffix keeps each test instance's published port apart from others running at the
        /// same time.
        /// </summary>
        readonly string key = "Calabash.Transport.Tests." + Guid.NewGuid().ToString("N");
        readonly List<TcpClient> clients = new List<TcpClient>();
        readonly IContainer container = InjectContainer.Build(typeof(TransportService).Assembly);
        ITransportService service;

        static TransportTests()
        {
            // Keeps the shared-memory file away from other test processes.
            var dir = Directory.CreateTempSubdirectory("calabash-transport-").FullName;
            Environment.SetEnvironmentVariable("TMPDIR", dir);
        }

        void Start(int maxClients = 60)
        {
            // Set before the service starts so that it publishes under the key Connect reads back.
            container.Resolve<TcpEndPointProvider>().ShareMemoryKey = key;
            ((IListener)container.Resolve<CalabashTcpListener>()).MaxAcceptClient = maxClients;
            service = container.Resolve<ITransportService>();
            service.Start();
        }

        public void Dispose()
        {
            clients.ForEach(c => c.Dispose());
            // The null check covers tests that never call Start.
            service?.Stop();
            container.Dispose();
        }

        NetworkStream Connect()
        {
            var client = new TcpClient();
            clients.Add(client);
            // The first four bytes stored under the key are the port as an int32.
            client.Connect(IPAddress.Loopback, BitConverter.ToInt32(ShareMemoryManagerHelper.Read(key), 0));
            var stream = client.GetStream();
            // A missing reply throws after 5 s instead of hanging the test.
            stream.ReadTimeout = 5000;
            return stream;
        }

        static byte[] Bytes(Message message) => message.ToPacket(crypto).ToBytes();

        /// <summary>
        /// Next message from the daemon; null when it closed the connection.
        /// </summary>
        static Message Read(NetworkStream stream)
        {
            var bytes = new byte[4];
            // With throwOnEndOfStream false, a closed connection returns fewer than 4 bytes
            // instead of throwing.
            if (stream.ReadAtLeast(bytes, 4, false) < 4) return null;
            // The prefix stays at the front, because ReadFrom expects the whole packet; a prefix
            // of 40 gives a 40-byte array, then 36 more bytes are read.
            Array.Resize(ref bytes, BitConverter.ToInt32(bytes, 0));
            stream.ReadExactly(bytes, 4, bytes.Length - 4);
            return PacketHelper.ReadFrom(bytes, crypto).ToMessage();
        }

        [Fact]
        public void ClientOnPublishedPortIsWelcomedAndHeartbeatAnswered()
        {
            Start();
            var stream = Connect();

            Assert.IsType<WelcomeResp>(Read(stream));
            stream.Write(Bytes(new HeartBeatReq()));
            Assert.IsType<HeartBeatResp>(Read(stream));
        }

        [Fact]
        public void PacketsSplitAcrossReadsOrJoinedInOneAreAllDelivered()
        {
            Start();
            var stream = Connect();
            Assert.IsType<WelcomeResp>(Read(stream));
            var heartbeat = Bytes(new HeartBeatReq());

            // The first write carries the length prefix and two bytes of the type code; the pause
            // makes it likely to arrive as a separate read.
            stream.Write(heartbeat, 0, 6);
            Thread.Sleep(100);
            // The rest of the first packet and two whole packets arrive together, so three replies
            // are expected.
            stream.Write(heartbeat.Skip(6).Concat(heartbeat).Concat(heartbeat).ToArray());

            for (int i = 0; i < 3; i++) Assert.IsType<HeartBeatResp>(Read(stream));
        }

        [Fact]
        public void LengthPrefixUnderFourDropsWhatIsBuffered()
        {
            Start();
            var stream = Connect();
            Assert.IsType<WelcomeResp>(Read(stream));
            var heartbeat = Bytes(new HeartBeatReq());

            // A prefix of 3 is smaller than the prefix itself; the heartbeat in the same write
            // should be discarded with it.
            stream.Write(BitConverter.GetBytes(3).Concat(heartbeat).ToArray());
            Thread.Sleep(100);
            stream.Write(heartbeat);

            Assert.IsType<HeartBeatResp>(Read(stream));
            Thread.Sleep(200);
            // Only the second heartbeat is answered; no further reply may arrive.
            Assert.False(stream.DataAvailable);
        }

        [Fact]
        public void NamedPipeLinkGivesUpWithoutAServerAndClosesWhenTheServerEnds()
        {
            string name = "calabash-" + Guid.NewGuid().ToString("N");
            var link = new Calabash.Transport.Client.NamePipeLink(name);
            // Open is expected to throw without a server; ContinueWith turns that into a flag,
            // bounded by 10 s.
            var failed = Task.Run(() => link.Open()).ContinueWith(t => t.IsFaulted);
            Assert.True(failed.Wait(10000) && failed.Result);

            var closed = new ManualResetEventSlim();
            link.OnClose += (s, e) => closed.Set();
            // Disposing the server at the end of the using block breaks the pipe, which should
            // raise OnClose.
            using (var server = new NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous))
            {
                var accept = server.WaitForConnectionAsync();
                link.Open();
                Assert.True(accept.Wait(5000));
            }
            Assert.True(closed.Wait(5000));
        }

        [Fact]
        public void ClientPastTheCapIsClosedUnwelcomed()
        {
            Start(maxClients: 1);
            Assert.IsType<WelcomeResp>(Read(Connect()));

            // With a cap of 1, the second client gets no WelcomeResp and reads end of stream.
            Assert.Null(Read(Connect()));
        }
    }
}
