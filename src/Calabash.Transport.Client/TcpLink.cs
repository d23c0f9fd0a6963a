/*
 * Links the client to the daemon over TCP. Connect opens the socket synchronously and then starts
 * a reader task that queues each chunk for the base class to join into packets. A failed read, an
 * ended read or a failed write all go through Close, which the lock lets through only once per
 * connection.
 */
using System;
using System.Linq;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace Calabash.Transport.Client
{
    /// <summary>
    /// The link to the daemon's TCP listener. A failed connect throws to the caller; a failed or
    /// ended read, or a failed write, closes the link.
    /// </summary>
    class TcpLink : Link
    {
        private readonly string _host;
        private readonly int _port;
        private TcpClient client = null;

        public TcpLink(string host, int port)
        {
            _host = host;
            _port = port;
        }

        private void WorkProcess(object state)
        {
            var stream = (NetworkStream)state;
            // Each read copies at most 8192 bytes into a new array, so the queued chunk does not
            // share this buffer.
            var temp = new byte[8192];
            while (true)
            {
                int readLength;
                try
                {
                    readLength = stream.Read(temp, 0, temp.Length);
                }
                catch (Exception)
                {
                    // A read exception is handled as end of stream; this includes the exception
                    // raised when Close disposes the client under a blocked Read.
                    readLength = 0;
                }
                if (readLength == 0)
                {
                    Close();
                    return;
                }
                messages.Add(temp.Take(readLength).ToArray());
            }
        }

        protected override void Connect()
        {
            lock (this)
            {
                // A second Open while connected does nothing.
                if (client != null)
                    return;

                client = new TcpClient(_host, _port);
                // Starting the base worker and resetting its buffer before the reader starts means
                // no chunk is queued ahead of it.
                FireOnOpen();
                Task.Factory.StartNew(WorkProcess, client.GetStream(), TaskCreationOptions.LongRunning);
            }
        }

        protected override void Close()
        {
            lock (this)
            {
                if (client == null)
                    return;

                client.Close();
                // Cleared under the lock, so a concurrent Close or the reader's own Close returns
                // early and FireOnClose runs once per connection.
                client = null;
            }
            FireOnClose();
        }

        protected override void Send(byte[] data)
        {
            // A local copy, so a Close between the null check and the write cannot null the
            // reference; writing to the closed client throws and ends in Close.
            TcpClient current = client;
            if (current == null)
                return;

            try
            {
                // One writer at a time, so the heartbeat and a request never interleave.
                lock (current)
                {
                    current.GetStream().Write(data, 0, data.Length);
                }
            }
            catch
            {
                Close();
            }
        }
    }
}
