/*
 * Turns a byte stream from a connection into request messages and sends encrypted responses back.
 * Raw chunks handed to ReceiveData are queued; one long-running task takes them, cuts them into
 * length-prefixed frames, decrypts each with the shared SMS4 transform and queues each ReqMessage
 * it yields, and a second task takes those and invokes OnMessage. Subclasses supply the actual
 * Send and Close. Init must run before traffic, since it creates the transform and starts both
 * tasks. FireClosed cancels the shared token, waits for the tasks and raises OnClosed, which also
 * happens when a send throws.
 */
using Calabash.Common;
using Calabash.Protocol;
using Calabash.Protocol.Common;
using Calabash.Protocol.Serializer;
using Calabash.Transport.Interface;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Calabash.Transport.Service.Common
{
    internal abstract class CalabashClient: IClient, IEquatable<IClient>
    {
        /// <summary>
        /// Identity used by Equals and as the key ClientManager stores clients under.
        /// </summary>
        private Guid id = Guid.NewGuid(); 
        Guid IClient.Id { get { return id; } }

        protected CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();
        /// <summary>
        /// Raw received chunks, filled by ReceiveData and drained by ClientDataHandler.
        /// </summary>
        private BlockingCollection<byte[]> queue = new BlockingCollection<byte[]>();
        private BlockingCollection<ReqMessage> messasges = new BlockingCollection<ReqMessage>();//收到的客户发送给服务端的消息

        private Task dataHanlderTask = null;//解析数据
        private Task messageHanlderTask = null;//处理协议

        private Action<IClient, ReqMessage> onMessage;//客户端给服务端进行请求时使用的事件
        private event EventHandler OnClosed;

        //异步接收和组帧缓存
		private MemoryStream mRecvBuff = new MemoryStream();
		/// <summary>
		/// mStart is where the unparsed bytes begin in mRecvBuff and mLen is how many there are;
		/// buffer holds a frame's 4-byte length prefix.
		/// </summary>
		private int mStart = 0;
		private int mLen = 0;
        private byte[] buffer = new byte[4];
        private ICryptoTransform crypto = null;

        protected abstract void Send(byte[] data);
        protected abstract void Close();

        event EventHandler IClient.OnClosed
        {
            add { OnClosed += value; }
            remove { OnClosed -= value; }
        }

        Action<IClient, ReqMessage> IClient.OnMessage
        {
            get { return onMessage; }
            set { onMessage = value; }
        }

        void IClient.Close()
        {
            Close();
        }

        void IClient.Send(RespMessage req)
        {
            // Encryption happens here on the caller's thread, and any exception from the subclass
            // Send is treated as a lost connection.
            Packet packet = req.ToPacket(crypto);
            byte[] data = packet.ToBytes();
            try
            {
                Send(data);
            }
            catch { FireClosed(); }
        }

        protected void Init()
        {
            this.crypto = new SMS4();
            dataHanlderTask = Task.Factory.StartNew(ClientDataHandler, cancellationTokenSource.Token, TaskCreationOptions.LongRunning, TaskScheduler.Current);
            messageHanlderTask = Task.Factory.StartNew(MessageHandler, cancellationTokenSource.Token, TaskCreationOptions.LongRunning, TaskScheduler.Current);
        }

        protected void FireClosed()
        {
            cancellationTokenSource.Cancel();
            try
            {
                // Only tasks still running are waited for, and wait errors are swallowed so
                // OnClosed is still raised in the finally block.
                if(dataHanlderTask.Status == TaskStatus.Running)dataHanlderTask.Wait();
                //应答失败时在协议线程上关闭，不能等待自身
                if(messageHanlderTask.Status == TaskStatus.Running && Task.CurrentId != messageHanlderTask.Id)messageHanlderTask.Wait();
            }
            catch{}
            finally
            {
                if (OnClosed != null)
                {
                    OnClosed(this, new EventArgs());
                }
            }
        }

        protected void ReceiveData(byte[] data)
        {
            queue.Add(data);
        }

        private void ConvertToMessage(byte[] data)
        {
            if (data == null || data.Length == 0)
            {
				return;
			}
			
			//写入MemoryStream的尾部
			mRecvBuff.Position = mStart + mLen;
			mRecvBuff.Write(data, 0, data.Length);
			
			mRecvBuff.Position = mStart;
			mLen += data.Length;
		
            // Each pass reads the prefix at mStart in the platform's byte order; the length counts
            // the prefix itself, which is why all nSize bytes are read from mStart and a value
            // below 4 is rejected. Example: 10 bytes buffered with prefix 6 yields one 6-byte
            // frame, leaving mStart 6 and mLen 4.
            while (mLen > 4)
			{
				long nPos = mRecvBuff.Position;
				mRecvBuff.Position = mStart;
                mRecvBuff.Read(this.buffer, 0, 4);
				// Position is restored so the frame read below also starts at mStart.
				mRecvBuff.Position = nPos;
				
                int nSize = BitConverter.ToInt32(this.buffer, 0);

                if (nSize < this.buffer.Length)
                {
                    //长度前缀无效，丢弃已缓存的数据
                    mStart = 0;
                    mLen = 0;
                    mRecvBuff.Position = 0;
                    return;
                }
				
                if (mLen < nSize)
				{
					break;
				}
                byte[] messageData = new byte[nSize];
                mRecvBuff.Read(messageData, 0, nSize);
                //先越过这一帧，解析失败时也不会重复解析
                mStart += nSize;
                mLen -= nSize;

                // A null packet, or a message that is not a ReqMessage, is dropped.
                Packet packet = PacketHelper.ReadFrom(messageData, this.crypto);
                if (packet != null)
                {
                    ReqMessage message = packet.ToMessage() as ReqMessage;
                    if (message != null)
                    {
                        messasges.Add(message);
                    }
                }
            }

            // In the example above, the 4 leftover bytes are copied to offset 0, so the next chunk
            // is written at position mLen.
            if (mLen > 0)
            {
                //未完整的帧移到缓存开头，缓存不再增长
                Buffer.BlockCopy(mRecvBuff.GetBuffer(), mStart, mRecvBuff.GetBuffer(), 0, mLen);
                mStart = 0;
                return;
            }

            mStart = 0;
            mLen = 0;
            mRecvBuff.Position = 0;
        }

        private void ClientDataHandler()
        {
            while (!cancellationTokenSource.IsCancellationRequested)
            {
                try
                {
                    // Take blocks until a chunk arrives; cancelling the token makes it throw
                    // OperationCanceledException, which ends the loop, while other errors are
                    // printed and the loop continues.
                    byte[] data = queue.Take(cancellationTokenSource.Token);
                    ConvertToMessage(data);
                }
                catch (Exception ex)
                {
                    if (ex is OperationCanceledException)
                    {
                        return;
                    }
                    Console.WriteLine(ex.Message);
                    Console.WriteLine(ex.StackTrace);
                }
            }
        }

        private void MessageHandler()
        {
            while (!cancellationTokenSource.IsCancellationRequested)
            {
                try
                {
                    ReqMessage message = messasges.Take(cancellationTokenSource.Token);
                    // The handler runs on this task, so a slow handler delays every later message
                    // from this client.
                    if (onMessage != null)
                    {
                        onMessage(this, message);
                    }
                }
                catch (Exception ex)
                {
                    if (ex is OperationCanceledException)
                    {
                        return;
                    }
                    Console.WriteLine(ex.Message);
                    Console.WriteLine(ex.StackTrace);
                }
            }
        }

        /// <summary>
        /// Two clients are equal when their Ids match; null is never equal.
        /// </summary>
        bool IEquatable<IClient>.Equals(IClient other)
        {
            if (other == null)
                return false;
            else
                return id.Equals(other.Id);
        }
    }
}
