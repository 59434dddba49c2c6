// Stands in for the recording server's client library (NetVideo.Discovery). It probes the one
// address that NETVIDEO_DISCOVERY_ADDRESS names (host:port, by default the stand-in's discovery
// port on 127.0.0.1) instead of broadcasting, and reports every answer within DiscoverTime.
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace NetVideo.Discovery
{
    public class DiscoveredServer
    {
        public string Host { get; set; }
        public int Port { get; set; }
        public string INN { get; set; }
    }

    public class ServerDiscoverySettings
    {
        public TimeSpan DiscoverTime { get; set; }
        public Action<DiscoveredServer> OnServerDiscovered { get; set; }
        public int RetryCount { get; set; }
    }

    public class NetVideoServerDiscovery
    {
        public const string AddressVariable = "NETVIDEO_DISCOVERY_ADDRESS";
        public const string DefaultAddress = "127.0.0.1:7011";

        public async Task DiscoverAsync(ServerDiscoverySettings settings, CancellationToken cancellationToken)
        {
            var target = IPEndPoint.Parse(Environment.GetEnvironmentVariable(AddressVariable) ?? DefaultAddress);
            var local = IPAddress.IsLoopback(target.Address) ? IPAddress.Loopback : IPAddress.Any;

            using (var udp = new UdpClient(new IPEndPoint(local, 0)))
            using (var window = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            {
                window.CancelAfter(settings.DiscoverTime);
                var probe = Encoding.ASCII.GetBytes(WireConnection.DiscoveryProbe);
                for (var attempt = 0; attempt < Math.Max(1, settings.RetryCount); attempt++)
                {
                    await udp.SendAsync(probe, target, cancellationToken).ConfigureAwait(false);
                }

                try
                {
                    while (true)
                    {
                        var answer = await udp.ReceiveAsync(window.Token).ConfigureAwait(false);
                        DiscoveredServer server;
                        try
                        {
                            server = JsonSerializer.Deserialize<DiscoveredServer>(answer.Buffer);
                        }
                        catch (JsonException)
                        {
                            continue;
                        }

                        settings.OnServerDiscovered?.Invoke(server);
                    }
                }
                catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
                {
                    // The discovery window is over.
                }
                catch (SocketException)
                {
                    // Nobody listens at the probed address.
                }
            }
        }
    }
}
