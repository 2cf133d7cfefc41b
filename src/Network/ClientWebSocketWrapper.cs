/*
 * Wraps a ClientWebSocket so that text can be read synchronously with a timeout. GetBuffer starts
 * one background receive into a buffer it owns and blocks up to the timeout. It then returns the
 * decoded UTF-8 text, or an empty string if the wait ran out. A receive still pending is kept in
 * _receiving, and the next call picks it up. Call ConnectAsync before reading; Close aborts the
 * socket and Dispose releases it.
 */
using CommonUtils.Utils;
using System;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace CommonUtils.Network
{
    public interface IClientWebSocketWrapper
    {
        Task ConnectAsync(Uri uri);
        string GetBuffer(int timeout = ClientWebSocketWrapper.NOTIFICATION_TIMEOUT, int maxBufferSize = ClientWebSocketWrapper.MAX_BUFFER_SIZE);
        void Close();
    }

    public class ClientWebSocketWrapper : IClientWebSocketWrapper, IDisposable
    {
        private bool _disposed = false;
        private ClientWebSocket _clientWebSocket;
        /// <summary>
        /// Holds the buffer of the receive in progress; it must outlive the call, so that a receive
        /// finishing late is decoded from the bytes it filled.
        /// </summary>
        private ArraySegment<byte> _arraySegment;
        private Task<WebSocketReceiveResult> _receiving;

        internal const int NOTIFICATION_TIMEOUT = 30 * 1000; // 30 seconds
        internal const int MAX_BUFFER_SIZE = 4 * 1024; // 4k

        private readonly object _disposeLock = new object();

        public ClientWebSocketWrapper()
        {
            _clientWebSocket = new ClientWebSocket();
        }

        public Task ConnectAsync(Uri uri)
        {
            return _clientWebSocket.ConnectAsync(uri, CancellationToken.None);
        }

        public string GetBuffer(int timeout = NOTIFICATION_TIMEOUT, int maxBufferSize = MAX_BUFFER_SIZE)
        {
            // A receive that outlived an earlier call's timeout is waited on again, not started twice.
            if (_receiving == null)
            {
                // maxBufferSize only takes effect here, when a new receive starts. For example, if
                // a 4096-byte receive timed out, the next call still waits on it even when that
                // call asks for 8192.
                _arraySegment = new ArraySegment<byte>(new byte[maxBufferSize]);
                _receiving = Task.Run(() => _clientWebSocket.ReceiveAsync(_arraySegment, CancellationToken.None));
            }

            if (!_receiving.Wait(timeout))
            {
                // A timeout and an empty message both yield an empty string.
                return string.Empty;
            }

            var receiveResult = _receiving.Result;
            _receiving = null;
            // Only Count bytes are decoded, so a message longer than the buffer arrives in pieces
            // over several calls.
            return Encoding.UTF8.GetString(_arraySegment.Array, 0, receiveResult.Count);
        }

        public void Close()
        {
            if (_clientWebSocket.State != WebSocketState.Closed)
            {
                try
                {
                    _clientWebSocket.Abort();
                }
                catch (Exception)
                {
                    // not relevant
                }
            }
        }

        public void Dispose()
        {
            DisposableUtils.DisposeSafe(ref _disposed, _disposeLock, OnDisposing);
        }

        protected virtual void OnDisposing()
        {
            if (_clientWebSocket != null)
            {
                try
                {
                    _clientWebSocket.Dispose();
                }
                catch (Exception)
                {
                    // not relevant
                }
                // The field is cleared once disposed, so the wrapper must not be used after
                // Dispose.
                _clientWebSocket = null;
            }
        }
    }
}
