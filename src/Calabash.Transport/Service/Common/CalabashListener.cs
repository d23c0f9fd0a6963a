/*
 * Accepts connections in a background loop and caps how many stay open. Start runs the subclass
 * Start and then a long-running task that repeatedly calls AcceptClient; each client is counted,
 * given a close hook and passed to OnAcceptClient, or is closed when the cap is reached. Stop runs
 * the subclass Stop, cancels the loop, waits for it and creates a fresh token source so the
 * listener can be started again.
 */
using Calabash.Common;
using Calabash.Transport.Interface;
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace Calabash.Transport.Service.Common
{
    internal abstract class CalabashListener: IListener
    {
        /// <summary>
        /// Defaults to 60 and can be changed through MaxAcceptClient, which has no getter.
        /// </summary>
        private int maxClient = 60;//最大接入数
        /// <summary>
        /// Holds one entry per open client and serves only as a counter.
        /// </summary>
        private ConcurrentBag<Guid> clients = new ConcurrentBag<Guid>();
        private CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();
        private Task acceptTask;
        private Action<IClient> onAcceptClient;//等待客户端接入

        protected readonly Log4 log4;
        protected internal CalabashListener(Log4 log4)
        {
            this.log4 = log4;
        }

        IEndPointProvider IListener.EndPointProvider
        {
            get { return GetEndPointProvider(); }
        }

        int IListener.MaxAcceptClient
        {
            set { maxClient = value; }
        }

        Action<IClient> IListener.OnAcceptClient
        {
            get
            {
                return onAcceptClient;
            }
            set
            {
                onAcceptClient = value;
            }
        }

        void IListener.Start()
        {
            log4.Info("TCP 服务启动成功");
            Start();
            acceptTask = Task.Factory.StartNew(AcceptHandler, cancellationTokenSource.Token, TaskCreationOptions.LongRunning, TaskScheduler.Current);
        }

        void IListener.Stop()
        {
            Stop();
            cancellationTokenSource.Cancel();
            acceptTask.Wait();
            cancellationTokenSource = new CancellationTokenSource();
        }

        private void AcceptHandler()
        {
            while (!cancellationTokenSource.IsCancellationRequested)
            {
                try
                {
                    IClient client = AcceptClient();
                    // With the default cap of 60, a client arriving while 60 are counted is closed
                    // instead of being passed on.
                    if (clients.Count < maxClient)
                    {
                        clients.Add(client.Id);
                        client.OnClosed += (s, e) =>
                        {
                            Guid id = (s as IClient).Id;
                            // TryTake removes an arbitrary entry, not necessarily this id, which
                            // still lowers Count by one.
                            clients.TryTake(out id);
                        };

                        if (onAcceptClient != null)
                        {
                            onAcceptClient(client);
                        }
                    }
                    else
                    {
                        log4.Info("TCP 客户端已超过最大连接数");
                        // Closing runs on another task so the accept loop does not wait for it.
                        Task.Factory.StartNew(() => client.Close());
                    }
                }
                catch (Exception ex)
                {
                    // Accept errors are printed and the loop keeps going until cancellation.
                    Console.WriteLine(ex.Message);
                }
            }
        }

        protected abstract IEndPointProvider GetEndPointProvider();

        protected abstract void Start();
        protected abstract void Stop();
        protected abstract IClient AcceptClient();
    }
}
