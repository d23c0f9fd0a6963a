using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Calabash.Protocol;
using Calabash.Protocol.Serializer;

namespace Calabash.Transport.Client
{
    /// <summary>
    /// Base of the links to the daemon. A subclass puts each chunk it reads into messages; the
    /// link joins the chunks into packets and hands each message to OnMessage, in order, on one
    /// worker of its own, which also raises OnClose after the chunks received before the close.
    /// </summary>
    internal abstract class Link
    {
        //关闭标记，排在关闭前收到的数据之后
        private static readonly byte[] closeMark = new byte[0];

        protected BlockingCollection<byte[]> messages = new BlockingCollection<byte[]>();

        internal event EventHandler OnOpen;
        internal event EventHandler OnClose;
        internal Action<Message> OnMessage;

        private ICryptoTransform crypto = new SMS4();
        private MemoryStream buffer = new MemoryStream();
        private int open = 0;

        protected abstract void Connect();
        protected abstract void Close();
        protected abstract void Send(byte[] data);

        internal void Open()
        {
            Connect();
        }

        internal void Shut()
        {
            Close();
        }

        internal void Write(Message message)
        {
            Send(message.ToPacket(crypto).ToBytes());
        }

        protected void FireOnOpen()
        {
            buffer = new MemoryStream();
            Interlocked.Exchange(ref open, 1);
            Task.Factory.StartNew(WorkProcess, TaskCreationOptions.LongRunning);
            if (OnOpen != null)
            {
                OnOpen(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Raises OnClose once per open, however many times the link is closed.
        /// </summary>
        protected void FireOnClose()
        {
            if (Interlocked.Exchange(ref open, 0) == 1)
            {
                messages.Add(closeMark);
            }
        }

        private void WorkProcess()
        {
            foreach (byte[] data in messages.GetConsumingEnumerable())
            {
                try
                {
                    if (data == closeMark)
                    {
                        if (OnClose != null)
                        {
                            OnClose(this, EventArgs.Empty);
                        }
                        return;
                    }
                    ConvertToMessage(data);
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                }
            }
        }

        /// <summary>
        /// Joins the chunks as the daemon's CalabashClient does: a length prefix under 4 drops
        /// what is buffered; a packet that does not decode is skipped.
        /// </summary>
        private void ConvertToMessage(byte[] data)
        {
            buffer.Write(data, 0, data.Length);
            byte[] bytes = buffer.ToArray();
            int start = 0;
            while (bytes.Length - start > 4)
            {
                int size = BitConverter.ToInt32(bytes, start);
                if (size < 4)
                {
                    start = bytes.Length;
                    break;
                }
                if (bytes.Length - start < size)
                {
                    break;
                }
                Packet packet = PacketHelper.ReadFrom(bytes.Skip(start).Take(size).ToArray(), crypto);
                Message message = packet == null ? null : packet.ToMessage();
                start += size;
                if (message != null && OnMessage != null)
                {
                    OnMessage(message);
                }
            }
            buffer = new MemoryStream();
            buffer.Write(bytes, start, bytes.Length - start);
        }
    }
}
