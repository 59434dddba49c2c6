using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;
using App.Controllers;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using ServerLogic;
using Core;
using Core.Config;
using Core.Services;
using NetVideoServer;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    public class ServersTests
    {
        [Fact]
        public async Task ServersApi_AddsListsSearchesAndDeletes()
        {
            using var standIn = new StandIn();
            using var app = new AppHost();
            var admin = app.Admin();

            Assert.Equal(HttpStatusCode.OK, (await app.AddServerAsync(standIn.Port)).StatusCode);
            var server = (JObject)JArray.Parse(await admin.GetStringAsync("/api/settings-server")).Single();
            Assert.Equal((int)ServerState.Connected, (int)server["state"]);
            Assert.Equal("Test server", (string)server["name"]);
            Assert.Equal("1234567890", (string)server["id"]);
            var config = File.ReadAllText(app.ConfigPath);
            Assert.Contains($"\"ServerPort\": {standIn.Port}", config);
            Assert.DoesNotContain(StandIn.Password, config);

            // Adding the same host and port again is refused with the body
            // "ServerAlreadyConnected".
            var again = await app.AddServerAsync(standIn.Port);
            Assert.Equal(HttpStatusCode.BadRequest, again.StatusCode);
            Assert.Equal("ServerAlreadyConnected", await again.Content.ReadAsStringAsync());
            // Port + 1 keeps this request clear of the duplicate check, so the 400 comes from the
            // missing authInfo.
            var noAuth = AppHost.Json($"{{\"targetServerType\":\"netvideo\",\"serverHost\":\"127.0.0.1\",\"serverPort\":{standIn.Port + 1}}}");
            Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsync("/api/settings-server", noAuth)).StatusCode);
            app.Get<IUserService>().CreateUser("ann", "pw", UserRole.User);
            // A User-role account authenticates but gets 403, so deleting a server needs the
            // administrator role.
            Assert.Equal(HttpStatusCode.Forbidden, (await app.As("ann", "pw").DeleteAsync($"/api/settings-server/127.0.0.1:{standIn.Port}")).StatusCode);

            app.Get<IServerDiscoveryProvider>().DiscoveryTimeout = TimeSpan.FromSeconds(1);
            var found = (JObject)JArray.Parse(await admin.GetStringAsync("/api/settings-server/search")).Single();
            Assert.Equal("127.0.0.1", (string)found["serverHost"]);
            Assert.Equal(standIn.Port, (int)found["serverPort"]);
            Assert.Equal("netvideo", (string)found["targetServerType"]);
            Assert.Equal("1234567890", (string)found["id"]);

            // Servers are addressed as "host:port"; after removal the API list, the connected
            // servers and the saved config are all empty.
            Assert.Equal(HttpStatusCode.OK, (await admin.DeleteAsync($"/api/settings-server/127.0.0.1:{standIn.Port}")).StatusCode);
            Assert.Equal("[]", await admin.GetStringAsync("/api/settings-server"));
            Assert.Empty(app.Get<IServersProvider>().GetConnectedServers());
            Assert.Empty(app.Get<IConfigProvider>().GetConfig().Servers);
            // A second delete of the same key gives 404, and a key not in host:port form gives
            // 400.
            Assert.Equal(HttpStatusCode.NotFound, (await admin.DeleteAsync($"/api/settings-server/127.0.0.1:{standIn.Port}")).StatusCode);
            Assert.Equal(HttpStatusCode.BadRequest, (await admin.DeleteAsync("/api/settings-server/nonsense")).StatusCode);
        }

        [Fact]
        public async Task PermanentErrors_AreReportedAndNotRetried()
        {
            using var standIn = new StandIn();
            using var oldServer = new StandIn(StandIn.CreateSettings(version: "1.8"));
            using var app = new AppHost();

            // Both adds are rejected with 400 and an error name in the body, yet both servers stay
            // in the provider with an error flag and both are saved, giving a count of 2.
            var wrongPassword = await app.AddServerAsync(standIn.Port, "wrong");
            var oldVersion = await app.AddServerAsync(oldServer.Port);
            Assert.Equal(HttpStatusCode.BadRequest, wrongPassword.StatusCode);
            Assert.Contains("InvalidCredentials", await wrongPassword.Content.ReadAsStringAsync());
            Assert.Equal(HttpStatusCode.BadRequest, oldVersion.StatusCode);
            Assert.Contains("InvalidVersion", await oldVersion.Content.ReadAsStringAsync());
            var servers = app.Get<IServersProvider>().GetAllServers();
            Assert.True(servers.Single(s => s.Port == standIn.Port).State.HasFlag(ServerState.ErrorInvalidCredentials));
            Assert.True(servers.Single(s => s.Port == oldServer.Port).State.HasFlag(ServerState.ErrorInvalidVersion));
            Assert.Equal(2, app.Get<IConfigProvider>().GetConfig().Servers.Count);

            await Task.Delay(TimeSpan.FromSeconds(2.5));
            Assert.Equal(1, standIn.Server.SignIns);
            Assert.Equal(1, oldServer.Server.SignIns);
        }

        [Fact]
        public async Task LostServer_IsReconnectedAndConfiguredServersConnectAtStart()
        {
            var standIn = new StandIn();
            var port = standIn.Port;
            string home;
            using (var app = new AppHost())
            {
                home = app.Home;
                await app.AddServerAsync(port);
                var channels = app.Get<IChannelsProvider>();
                var server = app.Get<IServersProvider>().GetAllServers().Single();
                Assert.Equal(4, channels.GetAllChannels().Count);

                standIn.Dispose();
                await Wait.UntilAsync(() => server.State.HasFlag(ServerState.Disconnected) && channels.GetAllChannels().Count == 0);

                standIn = new StandIn(StandIn.CreateSettings(port));
                await Wait.UntilAsync(() => server.State == ServerState.Connected && channels.GetAllChannels().Count == 4);
            }

            // The restarted host adds nothing; it reads the server from the saved config and
            // connects at start.
            using (standIn)
            using (var restarted = new AppHost(home))
            {
                var channels = restarted.Get<IChannelsProvider>();
                await Wait.UntilAsync(() => channels.GetAllChannels().Count == 4);
                Assert.Equal(ServerState.Connected, restarted.Get<IServersProvider>().GetAllServers().Single().State);
            }
        }

        [Fact]
        public async Task Channels_AreListedWithMarkersAndFilteredPerUser()
        {
            using var standIn = new StandIn();
            using var app = new AppHost();
            await app.AddServerAsync(standIn.Port);
            var channels = app.Get<IChannelsProvider>();

            var entrance = channels.GetAllChannels().Single(c => c.ChannelID == 0);
            Assert.Equal("Entrance", entrance.Name);
            Assert.Equal("Test server/Floor 1", entrance.Hierarchy);
            Assert.Equal($"127.0.0.1:{standIn.Port}/0", entrance.Marker);
            Assert.Equal(UrlHash.Get(entrance.Marker), entrance.MarkerHash);
            // Lookup by hash returns the same channel instance, not an equal copy.
            Assert.Same(entrance, channels.FindChannelByMarkerHash(entrance.MarkerHash));
            // "Hidden" has Live false and is left out of the visible list.
            Assert.DoesNotContain(channels.GetVisibleChannels(), c => c.Name == "Hidden");

            var users = app.Get<IUserService>();
            var yard = channels.GetAllChannels().Single(c => c.Name == "Yard");
            var ann = users.CreateUser("ann", "pw", UserRole.User);
            // Ann may see only Yard, by listing Yard's marker hash in AvailableCamsHashes.
            users.UpdatePermissions(ann.UserID, new PermissionsInfo { AvailableCamsHashes = new[] { yard.MarkerHash } }, out ann);

            var perUser = app.Get<IUserChannelsProvider>();
            // Admin sees three of the four channels, ann only Yard, and HasAccess follows the same
            // hash list.
            Assert.Equal(3, perUser.GetVisibleChannelsForUser(users.FindUser("admin")).Count);
            Assert.Equal(new[] { yard }, perUser.GetVisibleChannelsForUser(ann));
            Assert.True(perUser.HasAccess(ann, yard.MarkerHash));
            Assert.False(perUser.HasAccess(ann, entrance.MarkerHash));
        }
    
        private class TwiceReportingDiscovery : IServerDiscoveryProvider
        {
            public IReadOnlyList<IServerDiscovery> Discoveries { get; } = Array.Empty<IServerDiscovery>();
            public TimeSpan DiscoveryTimeout { get; set; }

            public Task FindServersAsync(EventHandler<DiscoveredServerInfo> onServerDiscovered, CancellationToken cancellationToken)
            {
                // Port 7010 is reported twice and 7020 once for the same host, so both an exact
                // repeat and a second port on one host are fed to the search.
                foreach (var port in new uint[] { 7010, 7010, 7020 })
                    onServerDiscovered(this, new DiscoveredServerInfo { TargetServerType = "netvideo", ServerHost = "127.0.0.1", ServerPort = port, Id = "1" });
                onServerDiscovered(this, new DiscoveredServerInfo { TargetServerType = "netvideo", ServerHost = "127.0.0.2", ServerPort = 7010, Id = "2" });
                return Task.CompletedTask;
            }
        }

        [Fact]
        public async Task Search_ReportsEachHostOnce()
        {
            using var app = new AppHost();
            // The controller is built by hand to inject the fake discovery; its HttpContext
            // carries an Administrator role claim in place of a signed-in request.
            var controller = new SettingsServerController(app.Get<IConfigProvider>(), app.Get<AllServersConnector>(), new TwiceReportingDiscovery(), app.Get<IServersProvider>())
            {
                ControllerContext = new ControllerContext
                {
                    HttpContext = new DefaultHttpContext { User = new ClaimsPrincipal(new ClaimsIdentity(new[] { new Claim(ClaimTypes.Role, "Administrator") }, "test")) }
                }
            };

            // The `as` cast yields null if Value has another type, and the Select below then
            // throws.
            var found = Assert.IsType<OkObjectResult>(await controller.ServersAutoSearch()).Value as IEnumerable<Core.IServerInfo>;

            Assert.Equal(new[] { "127.0.0.1", "127.0.0.2" }, found.Select(s => s.ServerHost));
        }
    }
}
