/*
 * Wraps a ManualResetEvent, which stays signaled after Set and releases every waiter until Reset
 * is called. Dispose goes through DisposableUtils.DisposeSafe with its own flag and lock, and
 * OnDisposing is the step that frees the event.
 */
using System;
using System.Threading;
using CommonUtils.Utils;

namespace CommonUtils.OsSystem.ResetEventWrapper
{
    public class ManualResetEventWrapper : IManualResetEventWrapper, IResetEventWrapper, IDisposable
    {
        private bool _disposed = false;
        private ManualResetEvent _manualResetEvent;
        private readonly object _disposeLock = new object();

        public ManualResetEventWrapper(bool initialState = false)
        {
            _manualResetEvent = new ManualResetEvent(initialState);
        }

        public virtual void Set()
        {
            _manualResetEvent.Set();
        }

        public virtual void WaitOne()
        {
            _manualResetEvent.WaitOne();
        }

        public virtual void Reset()
        {
            _manualResetEvent.Reset();
        }

        public void Dispose()
        {
            DisposableUtils.DisposeSafe(ref _disposed, _disposeLock, OnDisposing);
        }

        /// <summary>
        /// Frees the event and nulls the field. After this, Set, WaitOne and Reset throw
        /// NullReferenceException. An override that skips base leaves the event undisposed.
        /// </summary>
        protected virtual void OnDisposing()
        {
            if (_manualResetEvent != null)
            {
                _manualResetEvent.Dispose();
                _manualResetEvent = null;
            }
        }
    }
}
