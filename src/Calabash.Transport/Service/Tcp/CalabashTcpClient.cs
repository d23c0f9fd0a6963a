/*
 * Wraps an accepted TcpClient. A long-running task reads the network stream and hands each chunk
 * of bytes to ReceiveData, while Send writes bytes straight to the same stream. Close or Dispose
 * tears the connection down by closing the socket, cancelling the token the reader checks and
 * waiting for the reader to finish. The read loop ends in three ways: a zero-byte read, a stream
 * that cannot be read, or any exception. Each of these calls FireClosed and returns.
 */
using Calabash.Transport.Service.Common;
using System;
using System.Linq;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace Calabash.Transport.Service.Tcp
{
    sealed class CalabashTcpClient : CalabashClient, IDisposable
    {
        TcpClient client = null;
        Task receveTask = null;
        NetworkStream stream = null;

        internal CalabashTcpClient(TcpClient client)
        {
            this.client = client;
            this.stream = client.GetStream();
            // The read loop starts before Init runs, so data can reach ReceiveData before Init
            // returns.
            this.receveTask = Task.Factory.StartNew(Receve, cancellationTokenSource.Token, TaskCreationOptions.LongRunning, TaskScheduler.Current);
            Init();
        }

        protected override void Close()
        {
            // The socket is closed before the token is cancelled, so a Read that is blocked
            // waiting for data can end instead of holding up the Wait below.
            client.Close();
            client.Client?.Close();
            cancellationTokenSource.Cancel();
            if (receveTask != null && receveTask.Status == TaskStatus.Running)
            {
                // The wait only happens while the task is still running; a loop that has already
                // returned is not waited on.
                receveTask.Wait();
            }
        }

        private void Receve()
        {
            int capacity = 1024 * 1024;
            byte[] receveBytes = new byte[capacity];
            int count = 0;

            while (!cancellationTokenSource.IsCancellationRequested)
            {
                try
                {
                    if (stream.CanRead && client.Available >= 0)
                    {
                        count = stream.Read(receveBytes, 0, capacity);
                        if (count > 0)
                        {
                            // The 1 MiB buffer is reused on every read, so only the first count
                            // bytes are copied out; a 300-byte read passes a new 300-byte array.
                            byte[] bs = receveBytes.Take(count).ToArray();
                            ReceiveData(bs);
                        }
                        else
                        {
                            // A read of zero bytes means the peer closed the connection.
                            FireClosed();
                            return;
                        }
                    }
                    else
                    {
                        FireClosed();
                        return;
                    }
                }
                catch (Exception)
                {
                    FireClosed();
                    return;
                }
            }
        }

        protected override void Send(byte[] data)
        {
            if (stream.CanWrite)
            {
                stream.Write(data, 0, data.Length);
            }
        }


        #region IDisposable Support
        private bool disposedValue = false; // 检测冗余的调用

        // 此代码添加以正确实现可处置模式。
        private void Dispose(bool disposing)
        {
            // This flag makes repeated Dispose calls close the connection only once.
            if (!disposedValue)
            {
                if (disposing)
                {
                    Close();
                }

                disposedValue = true;
            }
        }

        void IDisposable.Dispose()
        {
            Dispose(true);
        }
        #endregion
    }
}
