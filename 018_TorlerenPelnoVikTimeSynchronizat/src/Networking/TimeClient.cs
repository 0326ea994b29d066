/*
 * Fetches a remote clock over TCP. Connect opens a connection to the time source,
 * RequestRemoteTime sends the text request and reads one fixed-size SystemTime reply, and
 * Disconnect closes the connection. Each of these returns a task bound to the client's queue
 * without enqueuing it, so the steps run in queue order on the shared TcpClient; Dispose instead
 * closes at once. Every network wait is capped at three seconds.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using Torleren.Platform.Tasks;

namespace Torleren.PelnoVik.TimeSynchronization.Networking
{
    /// <summary>
    /// Asks the time service of a time source for its current time over TCP. Each step is a task
    /// on the client's queue.
    /// </summary>
    public class TimeClient : IDisposable
    {
        /// <summary>
        /// Caps the connect wait and each send and receive on the socket.
        /// </summary>
        private const int TimeoutMilliseconds = 3000;

        private readonly ITaskQueue _taskQueue;
        private readonly int _port;
        private TcpClient _client;

        public TimeClient(ITaskManager taskManager, ITaskQueue taskQueue, string timeSourceHostName, int port)
        {
            // When no queue is given, the client gets a queue of its own from the task manager.
            _taskQueue = taskQueue ?? taskManager.CreateQueue("TimeClient");
            TimeSourceHostName = timeSourceHostName;
            _port = port;
        }

        public string TimeSourceHostName { get; private set; }

        /// <summary>True when there is a host to ask and a valid port.</summary>
        public bool Initialized
        {
            get { return !string.IsNullOrEmpty(TimeSourceHostName) && _port > 0 && _port < 65535; }
        }

        /// <summary>True from the start of a connection until it is closed again.</summary>
        public bool Started { get; private set; }

        public bool Connected
        {
            get { return _client != null && _client.Connected; }
        }

        public bool StopRequested { get; set; }

        public ITask Connect()
        {
            return new Task(_taskQueue, t =>
            {
                // Drops any earlier connection first, so Connect can be repeated to reconnect.
                Close();
                Started = true;
                var client = new TcpClient { ReceiveTimeout = TimeoutMilliseconds, SendTimeout = TimeoutMilliseconds };
                try
                {
                    // A connection that does not finish within the timeout is abandoned and
                    // _client stays null, so Connected is false and a later request yields null. A
                    // refused connection surfaces from Wait as an AggregateException.
                    if (client.ConnectAsync(TimeSourceHostName, _port).Wait(TimeoutMilliseconds))
                        _client = client;
                    else
                        client.Close();
                }
                catch (AggregateException)
                {
                    client.Close();
                }
            });
        }

        /// <summary>
        /// Asks for the time; Prop1 holds it, or null when the source does not answer.
        /// </summary>
        public Task<SystemTime?> RequestRemoteTime()
        {
            return new Task<SystemTime?>(_taskQueue, t =>
            {
                if (!Connected)
                    return;
                // A read timeout or socket error ends in a caught IOException or SocketException,
                // which leaves Prop1 null.
                try
                {
                    var stream = _client.GetStream();
                    byte[] request = Encoding.ASCII.GetBytes(CommonTimeMethods.TimeRequest);
                    stream.Write(request, 0, request.Length);
                    var reply = new byte[SystemTime.Size];
                    int read = 0;
                    // TCP can deliver the reply in pieces, so reads continue until all
                    // SystemTime.Size bytes have arrived; a zero-length read means the peer closed
                    // and leaves Prop1 null.
                    while (read < reply.Length)
                    {
                        int n = stream.Read(reply, read, reply.Length - read);
                        if (n == 0)
                            return;
                        read += n;
                    }

                    t.Prop1 = SystemTime.FromBytes(reply);
                }
                catch (IOException)
                {
                }
                catch (SocketException)
                {
                }
            });
        }

        public ITask Disconnect()
        {
            return new Task(_taskQueue, t => Close());
        }

        public void Dispose()
        {
            StopRequested = true;
            Close();
        }

        private void Close()
        {
            if (_client != null)
            {
                _client.Close();
                _client = null;
            }

            // Reset even when no client was open, so Started also returns to false after a failed
            // connect.
            Started = false;
        }
    }
}
