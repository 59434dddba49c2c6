using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using NetVideoStandIn;
using Xunit;

// The program reads HOME and the discovery address from the environment, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// The stand-in recording server on loopback, on ports of its own choosing.
    /// </summary>
    public sealed class StandIn : IDisposable
    {
        public const string Login = "operator";
        public const string Password = "secret";

        /// <summary>
        /// The server is started in the constructor, so Port and the discovery port are ready once
        /// construction returns.
        /// </summary>
        public StandIn(StandInSettings settings = null)
        {
            Settings = settings ?? CreateSettings();
            Server = new StandInServer(Settings, AppContext.BaseDirectory);
            Server.Start();
            // Each new StandIn overwrites this variable, so it always names the discovery port of
            // the one constructed last.
            Environment.SetEnvironmentVariable("NETVIDEO_DISCOVERY_ADDRESS", "127.0.0.1:" + Server.DiscoveryPort);
        }

        public StandInSettings Settings { get; }
        public StandInServer Server { get; }
        public int Port => Server.Port;

        /// <summary>
        /// Default data: four channels, one disabled (Store) and one not live (Hidden), and two
        /// one-minute records starting at 02:00:00 and 02:01:30 with a 30-second gap. Passing a
        /// port lets a replacement reuse an earlier port.
        /// </summary>
        public static StandInSettings CreateSettings(int port = 0, string version = "2.0")
        {
            return new StandInSettings
            {
                Port = port,
                DiscoveryPort = 0,
                Caption = "Test server",
                Inn = "1234567890",
                Version = version,
                Login = Login,
                Password = Password,
                Channels =
                {
                    new StandInChannel { Id = 0, Name = "Entrance", Location = "/Floor 1/", Enabled = true, Live = true },
                    new StandInChannel { Id = 1, Name = "Yard", Location = "/Outside/", Enabled = true, Live = true },
                    new StandInChannel { Id = 2, Name = "Store", Location = "/Floor 1/", Enabled = false, Live = true },
                    new StandInChannel { Id = 3, Name = "Hidden", Location = "/", Enabled = true, Live = false }
                },
                Records =
                {
                    new StandInRecord { Start = new TimeSpan(2, 0, 0), Seconds = 60 },
                    new StandInRecord { Start = new TimeSpan(2, 1, 30), Seconds = 60 }
                }
            };
        }

        public void Dispose()
        {
            Server.Dispose();
        }
    }

    /// <summary>
    /// The program as Program joins it, in an in-process host, with HOME at a folder of its own.
    /// </summary>
    public sealed class AppHost : WebApplicationFactory<App.Program>
    {
        /// <summary>
        /// With no home a fresh temp folder is made; passing an earlier Home restarts on that
        /// folder's saved config.
        /// </summary>
        public AppHost(string home = null)
        {
            Home = home ?? Directory.CreateTempSubdirectory("webserver-home").FullName;
            Environment.SetEnvironmentVariable("HOME", Home);
        }

        public string Home { get; }

        /// <summary>
        /// Config file under HOME that the program writes; tests read it to check what was saved.
        /// </summary>
        public string ConfigPath => Path.Combine(Home, "Torlarex", "WebServer", "server_config.json");

        /// <summary>
        /// GetRequiredService throws if T is not registered; reading Services also starts the host
        /// if it has not started yet.
        /// </summary>
        public T Get<T>()
        {
            return Services.GetRequiredService<T>();
        }

        /// <summary>
        /// The Basic header is base64 of UTF-8 "user:password", e.g. "admin:admin" for Admin().
        /// </summary>
        public HttpClient As(string user, string password)
        {
            var client = CreateClient();
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic",
                Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":" + password)));
            return client;
        }

        /// <summary>
        /// Relies on an account named admin whose password is admin.
        /// </summary>
        public HttpClient Admin() => As("admin", "admin");

        /// <summary>
        /// The password is placed into the JSON text as is, so it must not contain quotes or
        /// backslashes.
        /// </summary>
        public async Task<HttpResponseMessage> AddServerAsync(int port, string password = StandIn.Password)
        {
            return await Admin().PostAsync("/api/settings-server", Json(
                $"{{\"targetServerType\":\"netvideo\",\"serverHost\":\"127.0.0.1\",\"serverPort\":{port},\"authInfo\":{{\"login\":\"{StandIn.Login}\",\"password\":\"{password}\"}}}}"));
        }

        public static StringContent Json(string json) => new StringContent(json, Encoding.UTF8, "application/json");

        protected override void ConfigureWebHost(IWebHostBuilder builder)
        {
            // Runs under "Production" rather than the factory's default Development environment.
            builder.UseEnvironment("Production");
        }
    }

    public static class Wait
    {
        /// <summary>
        /// The condition is checked before the clock, so a true condition returns at once;
        /// otherwise it is retried every 50 ms and a TimeoutException is thrown once more than
        /// `seconds` have passed.
        /// </summary>
        public static async Task UntilAsync(Func<bool> condition, double seconds = 20)
        {
            var clock = Stopwatch.StartNew();
            while (!condition())
            {
                if (clock.Elapsed.TotalSeconds > seconds)
                    throw new TimeoutException("The condition was not met in time.");
                await Task.Delay(50);
            }
        }
    }
}
