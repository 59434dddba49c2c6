/*
 * Manages remote servers over an authorized API. Listing returns every configured server as a DTO
 * without credentials. Search runs discovery for up to 30 seconds and drops duplicate hosts.
 * Adding and deleting change the stored config through IConfigProvider.Update first and then the
 * live connections through AllServersConnector. Search, add and delete require an admin via
 * SecurityChecker, while listing needs only an authenticated user.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Common.Annotations;
using System.Threading.Tasks;
using Core.Config;
using Core.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using ServerLogic;
using App.Models;
using App.Helpers;

namespace App.Controllers {
    [Route("api/settings-server")]
    [ApiController]
    [Authorize]
    public class SettingsServerController : ControllerBase {
        public IConfigProvider ConfigProvider { get; }
        public IServersProvider ServersProvider { get; }
        public AllServersConnector AllServersConnector { get; }
        public IServerDiscoveryProvider ServerDiscoveryProvider { get; }

        public SettingsServerController(
            [NotNull] IConfigProvider configProvider,
            [NotNull] AllServersConnector allServersConnector,
            [NotNull] IServerDiscoveryProvider serverDiscoveryProvider,
            [NotNull] IServersProvider serversProvider
        ) {
            ConfigProvider = configProvider ?? throw new ArgumentNullException(nameof(configProvider));
            AllServersConnector = allServersConnector ?? throw new ArgumentNullException(nameof(allServersConnector));
            ServerDiscoveryProvider = serverDiscoveryProvider ?? throw new ArgumentNullException(nameof(serverDiscoveryProvider));
            ServersProvider = serversProvider ?? throw new ArgumentNullException(nameof(serversProvider));
        }

        [HttpGet]
        public IActionResult Get() {
            // Select is lazy, so the DTOs are built when the result is serialized.
            var servers = ServersProvider.GetAllServers();

            // Exclude password and use Server DTO 
            var servs = servers.Select(
                x =>
                    new ServerDto
                    {
                        Name = x.Name,
                        ServerHost = x.Host,
                        ServerPort = x.Port,
                        State = x.State,
                        Id = x.Id
                    }
            );

            return Ok(servs);
        }

        // Trigger Server Search
        [HttpGet("search")]
        public async Task<IActionResult> ServersAutoSearch() {
            if (!SecurityChecker.IsAdmin(User))
                return Forbid();

            var discoveredList = await FindServersAsync().ConfigureAwait(false);
            // Entries that HostEqualityComparer treats as equal are dropped, keeping the first
            // discovered one of each group.
            return Ok(discoveredList.Distinct<Core.IServerInfo>(new HostEqualityComparer()));
        }

        [HttpPost]
        public async Task<IActionResult> AddServer([FromBody] ServerInfoDTO info) {
            // Body validation runs before the admin check, so a malformed request gets 400 even
            // from a non-admin.
            if (
                info.AuthInfo == null ||
                string.IsNullOrEmpty(info.AuthInfo.Login) ||
                string.IsNullOrEmpty(info.AuthInfo.Password) ||
                info.ServerHost == null ||
                info.ServerPort == null ||
                info.TargetServerType == null
            )
            {
                return BadRequest();
            }
            if (!SecurityChecker.IsAdmin(User))
                return Forbid();
            // A server counts as already connected when host and port both match a configured
            // entry; the host comparison is exact and case-sensitive.
            if (ConfigProvider.GetConfig().Servers.Any(
                x =>
                    x.ServerHost == info.ServerHost &&
                    x.ServerPort == info.ServerPort
            ))
                return BadRequest("ServerAlreadyConnected");
            var newServer = Core.Config.ServerInfo.FromDTO(info);

            // The config entry is written before the connection attempt; the catch branches below
            // return their error without removing it, and exceptions of other types propagate.
            ConfigProvider.Update(x => x.Servers.Add(newServer));
            try {
                // Add server with new config
                await AllServersConnector.Add(newServer).ConfigureAwait(false);
            } catch (System.Data.VersionNotFoundException) {
                return BadRequest("InvalidVersion");
            } catch (System.Data.DuplicateNameException) {
                return BadRequest("DuplicateServer");
            } catch (UnauthorizedAccessException) {
                return BadRequest("InvalidCredentials");
            }

            return Ok();
        }

        [HttpDelete("{id}")]
        public IActionResult DeleteServer(string id) {
            // The id must hold at least one colon, as in host:port.
            if (id == null || id.Split(':').Length < 2)
                return BadRequest();
            if (!SecurityChecker.IsAdmin(User))
                return Forbid();
            // The port follows the last colon, so a host with colons in it stays whole.
            var separator = id.LastIndexOf(':');
            // For "::1:443" the separator is 3, giving host "::1" and port text "443".
            var serverHost = id.Substring(0, separator);
            // A port that does not parse as uint, such as "80a" or "-1", gives 400.
            if (!uint.TryParse(id.Substring(separator + 1), out var serverPort))
                return BadRequest();
            var servers = ConfigProvider.GetConfig().Servers;

            var serverToRemove = servers.FirstOrDefault(
                x =>
                    x.ServerHost == serverHost &&
                    x.ServerPort == serverPort
            );
            if (serverToRemove == null)
                return NotFound();

            // The entry leaves the config before the connector drops its connection for the same
            // host and port.
            ConfigProvider.Update(x => x.Servers.Remove(serverToRemove));
            AllServersConnector.Delete(serverHost, serverPort);

            return Ok();
        }

        private async Task<IEnumerable<DiscoveredServerInfo>> FindServersAsync() {
            // Discovery pushes each found server through the local handler, which appends it to
            // this list; the list is returned only after the awaited search finishes.
            var _discoveredList = new List<DiscoveredServerInfo>();
            void _disoveredServerHandler(object sender, DiscoveredServerInfo serverInfo) {
                _discoveredList.Add(serverInfo);
            }

            _discoveredList.Clear();

            // The token source cancels itself 30 seconds after creation, bounding how long the
            // search is asked to run.
            await ServerDiscoveryProvider.FindServersAsync(
                    _disoveredServerHandler,
                    new System.Threading.CancellationTokenSource(
                        TimeSpan.FromSeconds(30)
                    ).Token
                ).ConfigureAwait(false);

            return _discoveredList;
        }
    }
}
