/*
 * Signals a tracing notification that matched but did not report success.
 */
using System;

namespace CommonUtils.WRT
{
    public class WRTException : Exception
    {
        public WRTException(string message) : base(message)
        {

        }
    }
}
