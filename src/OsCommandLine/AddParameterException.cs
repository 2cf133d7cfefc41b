/*
 * Exception type that passes only a caller-supplied message to its base.
 */
using System;


namespace CommonUtils.OsCommandLine
{
    public class AddParameterException : Exception
    {
        public AddParameterException(String message) :
            base(message)
        { }
    }
}
