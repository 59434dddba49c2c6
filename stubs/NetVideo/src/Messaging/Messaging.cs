// Stands in for the recording server's client library (NetVideo.Messaging): the connection
// events and errors that the parts catch.
using System;

namespace NetVideo.Messaging
{
    public class DisconnectedEventArgs : EventArgs
    {
    }

    /// <summary>
    /// The real library throws this when it reached the server through another network adapter;
    /// the replacement, which talks over loopback, never does.
    /// </summary>
    public class ConnectedToSecondaryNetworkAdapterException : Exception
    {
    }
}
