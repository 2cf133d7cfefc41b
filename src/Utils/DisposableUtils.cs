using System;

namespace CommonUtils.Utils
{
    public static class DisposableUtils
    {
        /// <summary>
        /// Runs the disposing action once, under the given lock, and marks the owner as disposed.
        /// </summary>
        public static void DisposeSafe(ref bool disposed, object disposeLock, Action onDisposing)
        {
            lock (disposeLock)
            {
                if (disposed)
                {
                    return;
                }

                onDisposing?.Invoke();
                disposed = true;
            }
        }
    }
}
