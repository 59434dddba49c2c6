/*
 * Maps each connection outcome of DominationServer.ConnectAsync to a ConnectResult. Every result
 * reports isConnected as true, and the outcomes differ only in hasOtherProblem. That flag is true
 * for invalid credentials, secondary network adapter, invalid version and duplicate. It is false
 * for success, not responding, unavailable and unknown error.
 */
using Core;

namespace NetVideoServer
{
    internal class ConnectionReportFactory
    {
        public ConnectResult CreateSuccess()
        {
            return new ConnectResult(isConnected: true, hasOtherProblem: false);
        }

        public ConnectResult CreateInvalidCredential()
        {
            return new ConnectResult(isConnected: true, hasOtherProblem: true);
        }

        public ConnectResult CreateNotResponding()
        {
            return new ConnectResult(isConnected: true, hasOtherProblem: false);
        }

        public ConnectResult CreateUnavailable()
        {
            return new ConnectResult(isConnected: true, hasOtherProblem: false);
        }

        public ConnectResult ConnectedToSecondaryNetworkAdapter()
        {
            return new ConnectResult(isConnected: true, hasOtherProblem: true);
        }

        public ConnectResult CreateInvalidVersion()
        {
            return new ConnectResult(isConnected: true, hasOtherProblem: true);
        }

        public ConnectResult CreateDuplicate()
        {
            return new ConnectResult(isConnected: true, hasOtherProblem: true);
        }

        public ConnectResult CreateUnknownError(System.Exception exception)
        {
            return new ConnectResult(isConnected: true, hasOtherProblem: false);
        }
    }
}
