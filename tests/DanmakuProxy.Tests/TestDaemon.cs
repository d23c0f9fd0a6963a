/*
 * A loopback fake of the daemon for the library tests. The constructor starts a listener on an
 * OS-assigned port, writes that port into a 4-byte memory-mapped file named by the key, and serves
 * one client on a pool thread. Serve greets with WelcomeResp, then reads length-prefixed packets
 * in a loop. It answers GetSupportPlatformListReq with one descriptor for the platform,
 * SelectRoomReq for that platform with the properties, and ConnectRoomReq for that platform with
 * the onConnect messages in order. It ignores everything else. The loop ends only when a read
 * throws, for example after Dispose closes the connection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Calabash.Platform.Model;
using Calabash.Protocol;
using Calabash.Protocol.Daemon;
using Calabash.Protocol.Serializer;

namespace DanmakuProxy.Tests
{
    /// <summary>
    /// Loopback test server in the daemon's packet format: publishes its port under the key, greets,
    /// answers the three room requests, and after ConnectRoomReq sends onConnect.
    /// </summary>
    sealed class TestDaemon : IDisposable
    {
        static readonly ICryptoTransform crypto = new SMS4();
        readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        readonly string platform;
        readonly List<DisplayProperty> properties;
        readonly Message[] onConnect;
        TcpClient client;

        public TestDaemon(string key, string platform, List<DisplayProperty> properties, params Message[] onConnect)
        {
            (this.platform, this.properties, this.onConnect) = (platform, properties, onConnect);
            listener.Start();
            Publish(key, ((IPEndPoint)listener.LocalEndpoint).Port);
            Task.Run(Serve);
        }

        public static void Publish(string key, int port)
        {
            // OpenOrCreate with a 4-byte capacity lets later calls overwrite the port an earlier
            // daemon published under the same key.
            using (var mem = MemoryMappedFile.CreateFromFile(Path.Combine(Path.GetTempPath(), key), FileMode.OpenOrCreate, null, 4))
            using (var stream = mem.CreateViewStream())
                stream.Write(BitConverter.GetBytes(port), 0, 4);
        }

        void Serve()
        {
            // Only one client is accepted per daemon.
            client = listener.AcceptTcpClient();
            Send(new Calabash.Protocol.Common.WelcomeResp());
            var stream = client.GetStream();
            var head = new byte[4];
            while (true)
            {
                stream.ReadExactly(head);
                // The buffer holds the whole packet with its prefix copied in, because ReadFrom
                // expects the complete packet.
                var bytes = new byte[BitConverter.ToInt32(head)];
                head.CopyTo(bytes, 0);
                stream.ReadExactly(bytes, 4, bytes.Length - 4);
                var message = PacketHelper.ReadFrom(bytes, crypto).ToMessage();
                if (message is GetSupportPlatformListReq)
                    Send(new GetSupportPlatformListResp { List = new List<PlatformDescriptor> { new PlatformDescriptor { Id = platform, DefaultCurrency = new PlatformCurrency { Name = "鱼丸" } } } });
                else if (message is SelectRoomReq select && select.platformId == platform)
                    Send(new SelectRoomResp { propertyList = properties });
                else if (message is ConnectRoomReq connect && connect.platformId == platform)
                    Send(onConnect);
            }
        }

        void Send(params Message[] messages)
        {
            foreach (var message in messages)
                client.GetStream().Write(message.ToPacket(crypto).ToBytes());
        }

        public void Dispose()
        {
            // client is null if no library ever connected.
            client?.Close();
            listener.Stop();
        }
    }
}
