/*
 * Wraps an AutoResetEvent, which lets one waiter through per Set and then resets itself. Dispose
 * goes through DisposableUtils.DisposeSafe with its own flag and lock, and OnDisposing is the step
 * that frees the event.
 */
using System;
using System.Threading;
using CommonUtils.Utils;

namespace CommonUtils.OsSystem.ResetEventWrapper
{
    public class AutoResetEventWrapper : IResetEventWrapper, IDisposable
    {
        private bool _disposed = false;
        private AutoResetEvent _autoResetEvent;
        private readonly object _disposeLock = new object();

        public AutoResetEventWrapper(bool initialState = false)
        {
            _autoResetEvent = new AutoResetEvent(initialState);
        }

        public virtual void Set()
        {
            _autoResetEvent.Set();
        }

        public virtual void WaitOne()
        {
            _autoResetEvent.WaitOne();
        }

        public void Dispose()
        {
            DisposableUtils.DisposeSafe(ref _disposed, _disposeLock, OnDisposing);
        }

        /// <summary>
        /// Frees the event and nulls the field. After this, Set and WaitOne throw
        /// NullReferenceException, so they must not be called. An override that skips base leaves
        /// the event undisposed.
        /// </summary>
        protected virtual void OnDisposing()
        {
            if (_autoResetEvent != null)
            {
                _autoResetEvent.Dispose();
                _autoResetEvent = null;
            }
        }
    }
}
