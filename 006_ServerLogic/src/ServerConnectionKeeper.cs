/*
 * Keeps one server connected. StartAndKeep runs a reconnection loop, and the server's
 * ConnectionLost event starts the same loop again without waiting for it. The loop waits through a
 * growing delay sequence, tries to connect with a 10 second timeout per attempt and reports each
 * outcome. It stops on success, on a permanent error, on disposal or when the lifetime token is
 * cancelled. An interlocked flag lets only one loop run at a time, so a connection loss during a
 * running loop is ignored.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Common;
using Common.Annotations;
using Core;

namespace ServerLogic
{
    /// <summary>
    /// Держит соединение с сервером, переподключается в случае потери соединения, не блокируется
    /// </summary>
    internal class ServerConnectionKeeper: IDisposable
    {
        public IServer Server { get; }
        private ServerConnectionReporter Reporter { get;}
        /// <summary>
        /// Cancels both the wait between attempts and each connect attempt.
        /// </summary>
        private readonly CancellationToken _lifetimeToken;

        private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(10);

        private bool _disposed;
        /// <summary>
        /// Holds 1 while a reconnect loop runs and 0 otherwise; it is changed only through
        /// Interlocked.
        /// </summary>
        private int _isConnecting;

        public ServerConnectionKeeper([NotNull] IServer server, [NotNull] ServerConnectionReporter reporter, CancellationToken lifetimeToken)
        {
            Server = server ?? throw new ArgumentNullException(nameof(server));
            Reporter = reporter ?? throw new ArgumentNullException(nameof(reporter));
            _lifetimeToken = lifetimeToken;
            Server.ConnectionLost += Server_ConnectionLost;
            Server.Closed += Server_Closed;
        }

        public async Task StartAndKeep()
        {
            await ReconnectAsync().ConfigureAwait(false);
        }

        public void Dispose()
        {
            _disposed = true;
            Server.Closed -= Server_Closed;
            Server.ConnectionLost -= Server_ConnectionLost;
            // Handlers are detached before Close, so Server_Closed does not handle this close; the
            // reporter is told directly on the next line instead.
            Server.Close();
            Reporter.ServerClosed(Server);
        }

        private void Server_ConnectionLost(object sender, EventArgs e)
        {
            // Starts a reconnect loop and returns at once; the task is not awaited.
            ReconnectAsync().GetAwaiter();
        }

        private void Server_Closed(object sender, EventArgs e)
        {
            Reporter.ServerClosed((IServer)sender);
        }

        private static IEnumerable<TimeSpan> ReconnectDelays
        {
            get
            {
                // The first attempt is immediate, then the waits are 1, 1, 2, 3, 5, 8, 13 and 21
                // s, which adds up to 54 s before the tenth attempt, and then 34 s forever. The
                // sequence never ends, so only the exits in ReconnectAsync stop the loop.
                yield return TimeSpan.FromSeconds(0);
                yield return TimeSpan.FromSeconds(1);
                yield return TimeSpan.FromSeconds(1);
                yield return TimeSpan.FromSeconds(2);
                yield return TimeSpan.FromSeconds(3);
                yield return TimeSpan.FromSeconds(5);
                yield return TimeSpan.FromSeconds(8);
                yield return TimeSpan.FromSeconds(13);
                yield return TimeSpan.FromSeconds(21);

                while (true)
                {
                    yield return TimeSpan.FromSeconds(34);
                }
            }
        }

        private async Task ReconnectAsync()
        {
            // Here, any state that includes the Connected flag skips the loop. The success check
            // below, by contrast, requires State to equal Connected exactly.
            if ((Server.State & ServerState.Connected) == ServerState.Connected || _disposed)
                return;
            // CompareExchange sets the flag to 1 only if it was 0. A concurrent caller sees 1 and
            // returns without starting a second loop.
            if (Interlocked.CompareExchange(ref _isConnecting, 1, 0) == 1)
                return;

            try
            {
                foreach (var reconnectDelay in ReconnectDelays)
                {
                    if (_disposed)
                        break;
                    if (_lifetimeToken.IsCancellationRequested)
                        break;
                    try
                    {
                        // An OperationCanceledException, whether from the lifetime token or thrown
                        // by Server.ConnectAsync on the 10 s timeout, is reported as a timeout and
                        // the loop continues. After a lifetime cancellation, the next iteration
                        // sees the token and breaks.
                        await Task.Delay(reconnectDelay, _lifetimeToken).ConfigureAwait(false);

                        var result = await ConnectAsync(_lifetimeToken).ConfigureAwait(false);

                        if (Server.State == ServerState.Connected)
                        {
                            Reporter.ServerConnected(Server);
                            return;
                        }

                        // A permanent error ends the loop without further retries; any other
                        // failure falls through to the next delay.
                        if (result.IsErrorPermanent)
                            return;
                    }
                    catch (OperationCanceledException)
                    {
                        Reporter.ConnectionTimedOut(Server);
                    }
                    catch (Exception ex)
                    {
                        Reporter.ConnectionError(Server, ex);
                    }
                }
            }
            finally
            {
                // Clearing the flag in finally lets a later ConnectionLost start a new loop, even
                // after an exception escapes.
                Interlocked.Exchange(ref _isConnecting, 0);
            }
        }

        private async Task<ConnectResult> ConnectAsync(CancellationToken cancellationToken)
        {
            // The linked source cancels when either the 10 s timer or the lifetime token fires.
            // Both sources are disposed once the connect call finishes.
            using (var timeoutCancellation = new CancellationTokenSource(ConnectTimeout))
            using (var cancellation = CancellationTokenSource.CreateLinkedTokenSource(timeoutCancellation.Token, cancellationToken))
                return await Server.ConnectAsync(cancellation.Token).ConfigureAwait(false);
        }
    }
}
