/*
 * Client end of a named pipe on the local machine. Connect creates the stream if needed, waits up
 * to five seconds for the server, starts a background reader and raises the open event. The reader
 * adds each chunk it reads to the inherited messages collection until it is stopped, the
 * connection drops or a read returns nothing, and then it calls Close. Close drains, closes and
 * clears the stream under the object lock before raising the close event. Send writes whole
 * buffers and closes the link if a write throws.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.IO.Pipes;

namespace Calabash.Transport.Client
{
    class NamePipeLink : Link
    {        
        private readonly string _pipeName;
        private NamedPipeClientStream client = null;
        private Task worker = null;
        private volatile bool stop = false;
        private const int ConnectTimeout = 5000;

        public NamePipeLink(string pipeName)
        {
            _pipeName = pipeName;
            // Connect replaces this unstarted task with a running reader once the pipe is
            // connected.
            worker = new Task(WorkProcess);
        }

        private void WorkProcess()
        {
            // Every read fills this one reused 8192-byte buffer, so each chunk is copied out
            // before the next read overwrites it.
            var temp = new byte[8192];
            var readLength = 0;
            // The loop ends on a stop request, on a lost or missing connection, or when a read
            // returns zero bytes (end of stream or after a failed read), which closes the link.
            while (!stop)
            {
                if (client == null || !client.IsConnected)
                    return;

                try
                {
                    readLength = client.Read(temp, 0, 8192);
                }
                catch (Exception)
                {
                    // A failed read closes the link through the zero-length check below.
                    readLength = 0;
                }

                if (readLength == 0)
                {
                    Close();
                    return;
                }

                // Copies only the bytes actually read, so a 300-byte read adds a new 300-byte
                // array.
                var data = temp.Take(readLength).ToArray();
                messages.Add(data);
            }

        }

        private void CreateClient()
        {
            // The outer check skips the lock once a stream exists, and the inner check stops two
            // racing callers from each creating a stream.
            if (client == null)
            {
                lock (this)
                {
                    if (client == null)
                    {
                        client = new NamedPipeClientStream(".", _pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
                    }
                }
            }
        }

        protected override void Connect()
        {
               CreateClient();
               if (client.IsConnected)
                   return;

               lock (this)
               {
                   if (client.IsConnected)
                       return;

                   try
                   {
                       // ConnectTimeout is in milliseconds, so this blocks for up to five seconds
                       // and throws if no server accepts.
                       client.Connect(ConnectTimeout);
                       if (!client.IsConnected)
                       {
                           client.Close();
                           client.Dispose();
                           client = null;
                           return;
                       }

                       // The reader is started before the open event is raised.
                       worker = Task.Factory.StartNew(WorkProcess);
                       FireOnOpen();
                   }
                   catch(Exception)
                   {
                       // The failed stream is discarded and the caller hears of the failure.
                       client.Dispose();
                       client = null;
                       throw;
                   }

               }

        }

        protected override void Close()
        {
            // The teardown runs on a separate task that is awaited at once, so the close event
            // below fires only after the stream has been cleared.
            var t = new Task(() =>
                {
                    if (client != null)
                    {
                        lock (this)
                        {
                            if (client != null)
                            {
                                try
                                {
                                    // Waits until the server has read all written bytes; any error
                                    // here is ignored, and the finally block still closes the
                                    // stream.
                                    try { client.WaitForPipeDrain(); }
                                    catch (Exception) { }
                                }
                                finally
                                {
                                    client.Close();
                                    client.Dispose();
                                    client = null;
                                }
                            }
                        }
                    }
                });
            t.Start();
            t.Wait();
            // Raised even when no stream existed, so each call to Close raises the event.
            FireOnClose();

        }

        protected override void Send(byte[] data)
        {
            // Null or empty data, or a missing connection, drops the send silently instead of
            // queuing it.
            if (data == null)
                return;

            if (data.Length == 0)
                return;

            if (client == null)
                return;

            if (!client.IsConnected)
                return;

            try
            {
                client.Write(data, 0, data.Length);
            }
            catch
            {
                // A failed write closes the whole link, which also raises the close event.
                this.Close();
            }


        }

    }
}
