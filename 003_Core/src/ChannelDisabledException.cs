/*
 * A separate exception type that callers can catch on its own; both constructors simply forward to
 * Exception.
 */
using System;

namespace Core
{
    public class ChannelDisabledException : Exception
    {
        public ChannelDisabledException()
            : base() { }

        public ChannelDisabledException(string message)
            : base(message) { }
    }
}
