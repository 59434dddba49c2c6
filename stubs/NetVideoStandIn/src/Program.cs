// Stand-in recording server: a console program that answers the NetVideo replacement
// (stubs/NetVideo) on 127.0.0.1. Start: dotnet run --project stubs/NetVideoStandIn [-- settings.json]
using System;
using System.IO;
using System.Threading;

namespace NetVideoStandIn
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var settingsPath = args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "settings.json");
            var settings = StandInSettings.Load(settingsPath);
            var folder = Path.GetDirectoryName(Path.GetFullPath(settingsPath));

            using (var stopped = new ManualResetEventSlim())
            using (var server = new StandInServer(settings, folder))
            {
                Console.CancelKeyPress += (sender, e) =>
                {
                    e.Cancel = true;
                    stopped.Set();
                };
                AppDomain.CurrentDomain.ProcessExit += (sender, e) => stopped.Set();

                server.Start();
                Console.WriteLine($"Stand-in recording server \"{settings.Caption}\" on {settings.Host}:{server.Port}, discovery on UDP {server.DiscoveryPort}. Ctrl+C stops it.");
                stopped.Wait();
            }
        }
    }
}
