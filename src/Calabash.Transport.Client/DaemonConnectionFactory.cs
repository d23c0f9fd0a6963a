using System;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Net;
using Calabash.Protocol;

namespace Calabash.Transport.Client
{
    public static class DaemonConnectionFactory
    {
        /// <summary>
        /// A connection, not yet open, to the daemon on this machine whose port is published in
        /// the 4-byte block of the shared memory named key.
        /// </summary>
        public static DaemonConnection<TReq, TResp> Create<TReq, TResp>(string key)
            where TReq : IReqMessage
            where TResp : IRespMessage
        {
            byte[] buffer = new byte[4];
            using (MemoryMappedFile mem = MemoryMappedFile.CreateFromFile(Path.Combine(Path.GetTempPath(), key), FileMode.OpenOrCreate, null, 4))
            using (MemoryMappedViewStream stream = mem.CreateViewStream())
            {
                stream.ReadExactly(buffer, 0, buffer.Length);
            }
            return new DaemonConnection<TReq, TResp>(new TcpLink(IPAddress.Loopback.ToString(), BitConverter.ToInt32(buffer, 0)));
        }
    }
}
