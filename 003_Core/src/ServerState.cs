/*
 * Flag values, so states can combine; for example, Disconnected | ErrorInvalidCredentials is 17.
 */
using System;

namespace Core
{
    [Flags]
    public enum ServerState
    {
        Disconnected = 1,
        Connecting = 2,
        Connected = 4,

        ErrorUnavailable = 8,
        ErrorInvalidCredentials = 16,
        ErrorInvalidVersion = 32,
        ErrorDuplicate = 64,
        ErrorUnknown = 128
    }
}
