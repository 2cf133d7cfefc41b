/*
 * Connects as a client to a named-pipe server in three steps and then exchanges JSON lines with
 * it. StartAsync opens the base pipe and reads a JSON-encoded session id from it. It then uses
 * that id to name and connect a per-session request pipe and an inbound events pipe.
 * SendMessageToServer writes one serialized request line to the session pipe and blocks until it
 * reads the reply line. WaitForEvents reads the events pipe in the background and hands each
 * decoded message to the callback given to StartAsync, so StartAsync must finish before messages
 * are sent.
 */
using CommonUtils.OsDebugLog;
using CommonUtils.Utils;
using System;
using System.IO;
using System.IO.Pipes;
using System.Text.Json;
using System.Threading.Tasks;

namespace CommonUtils.OsSystem.NamedPipes
{
    public class NamedPipeClientWrapper<MessageIn, MessageOut> : INamedPipeClientWrapper<MessageIn, MessageOut>
        where MessageIn : System.Runtime.Serialization.ISerializable
        where MessageOut : System.Runtime.Serialization.ISerializable
    {
        protected string _connectionPipeName;
        /// <summary>
        /// Taken from the server's first line on the connection pipe; it becomes the suffix of both
        /// per-session pipe names.
        /// </summary>
        protected string _sessionId;
        protected NamedPipeClientStream _connectionStream;
        protected NamedPipeClientStream _sessionStream;
        protected NamedPipeClientStream _eventsStream;
        /// <summary>
        /// Callback for incoming event messages; Stop clears it, so any event read afterwards is
        /// decoded but not delivered.
        /// </summary>
        protected Action<MessageIn> _action;

        private bool _disposed = false;
        /// <summary>
        /// Upper bound on line reads while GetSessionId and GetServerResponse wait for a non-null
        /// line.
        /// </summary>
        private const int READ_ATTEMPTS = 5;

        public bool IsStarted { get; protected set; }

        #region Disposable

        private readonly object _disposeLock = new object();

        #endregion

        public NamedPipeClientWrapper(string pipeName)
        {
            _connectionPipeName = pipeName;
        }

        /// <summary>
        /// The timeout applies to each of the three ConnectAsync calls separately, so the total
        /// wait can reach three times its value; -1 waits without limit.
        /// </summary>
        public virtual async Task StartAsync(int timeout = -1, Action<MessageIn> action = null)
        {
            Logger.Instance.Log(LogLevel.Verbose, $"{nameof(StartAsync)}({timeout}, {action})");

            if (IsStarted)
            {
                Logger.Instance.Log(LogLevel.Warning, $"NamedPipeClientWrapper has already started");
                return;
            }

            _action = action;

            _connectionStream = GetNamedPipeClientStream(_connectionPipeName, PipeDirection.InOut);
            await _connectionStream.ConnectAsync(timeout);

            _sessionId = await GetSessionId(_connectionStream);
            // Example: base pipe "Svc" and session id "7" give "Svc_7" for requests and
            // "Svc_7_Events" for events.
            string sessionPipeName = _connectionPipeName + "_" + _sessionId;
            string eventsPipeName = sessionPipeName + "_Events";

            _sessionStream = GetNamedPipeClientStream(sessionPipeName, PipeDirection.InOut);
            await _sessionStream.ConnectAsync(timeout);

            _eventsStream = GetNamedPipeClientStream(eventsPipeName, PipeDirection.In);
            await _eventsStream.ConnectAsync(timeout);

            // Not awaited: the read loop keeps running after StartAsync returns and ends when the
            // events pipe yields no more lines.
            WaitForEvents();

            IsStarted = true;
        }

        public virtual void Stop()
        {
            Logger.Instance.Log(LogLevel.Verbose, $"{nameof(Stop)}()");

            if (!IsStarted)
            {
                Logger.Instance.Log(LogLevel.Warning, $"NamedPipeClientWrapper wasn't started");
                return;
            }

            _action = null;
            _eventsStream?.Dispose();
            _sessionStream?.Dispose();
            _connectionStream?.Dispose();
            IsStarted = false;
        }

        public virtual MessageOut SendMessageToServer(MessageIn message)
        {
            Logger.Instance.Log(LogLevel.Verbose, $"{nameof(SendMessageToServer)}({message})");

            MessageOut response = default(MessageOut);

            // Holding the lock across both the write and the read stops concurrent callers from
            // interleaving requests, so each reply reaches the caller that sent the matching
            // request.
            lock (this)
            {
                StreamWriter sw = new StreamWriter(_sessionStream) { AutoFlush = true };
                string input = JsonSerializer.Serialize(message);

                sw.WriteLine(input);

                // Returns default(MessageOut) rather than throwing when no reply line arrives.
                response = GetServerResponse(_sessionStream);
            }

            return response;
        }

        #region Disposable

        public void Dispose()
        {
            DisposableUtils.DisposeSafe(ref _disposed, _disposeLock, OnDisposing);
        }

        #endregion

        /// <summary>
        /// When the wrapper is started, Stop already disposes the streams; the null checks below
        /// also cover a wrapper that was never started, and they leave every field cleared.
        /// </summary>
        protected virtual void OnDisposing()
        {
            Stop();

            if (_sessionStream != null)
            {
                _sessionStream.Dispose();
                _sessionStream = null;
            }

            if (_eventsStream != null)
            {
                _eventsStream.Dispose();
                _eventsStream = null;
            }

            if (_connectionStream != null)
            {
                _connectionStream.Dispose();
                _connectionStream = null;
            }

            _action = null;
        }

        protected virtual NamedPipeClientStream GetNamedPipeClientStream(string pipeName, PipeDirection pipeDirection)
        {
            return new NamedPipeClientStream(".", pipeName, pipeDirection, PipeOptions.Asynchronous);
        }

        protected virtual async Task<string> GetSessionId(NamedPipeClientStream namedPipeClientStream)
        {
            Logger.Instance.Log(LogLevel.Verbose, $"{nameof(GetSessionId)}({namedPipeClientStream})");

            var reader = new StreamReader(namedPipeClientStream);

            int count = 0;
            string line = null;
            // Repeats until a line arrives or five reads have been made; ReadLineAsync yields null
            // at end of stream.
            while (line == null && count < READ_ATTEMPTS)
            {
                line = await reader.ReadLineAsync();
                count++;
            }
            if (line is null)
            {
                throw new ArgumentNullException(nameof(line));
            }

            // The server sends the id as a JSON string, so it arrives quoted and is unquoted here.
            return JsonSerializer.Deserialize<string>(line);
        }

        protected virtual MessageOut GetServerResponse(NamedPipeClientStream namedPipeClientStream)
        {
            Logger.Instance.Log(LogLevel.Verbose, $"{nameof(GetServerResponse)}({namedPipeClientStream})");

            StreamReader sr = new StreamReader(namedPipeClientStream);
            int count = 0;
            string line = null;
            while (line == null && count < READ_ATTEMPTS)
            {
                line = sr.ReadLine();
                count++;
            }
            if (line is null)
            {
                Logger.Instance.Log(LogLevel.Debug, $"Failed to get response from server");
                return default(MessageOut);
            }

            return JsonSerializer.Deserialize<MessageOut>(line);
        }

        protected virtual async Task WaitForEvents()
        {
            StreamReader sr = new StreamReader(_eventsStream);
            string line;
            // Each line is one JSON-serialized MessageIn; the loop exits when ReadLineAsync
            // returns null, that is, when the events pipe is closed.
            while ((line = await sr.ReadLineAsync()) != null)
            {
                MessageIn message = JsonSerializer.Deserialize<MessageIn>(line);
                _action?.Invoke(message);
            }
        }
    }
}
