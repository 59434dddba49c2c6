/*
 * Shared timeout values; LoadAppDefault is ten seconds.
 */
using System;

namespace Core
{
    public static class Timeouts
    {
        public static TimeSpan LoadAppDefault => TimeSpan.FromSeconds(10);
    }
}
