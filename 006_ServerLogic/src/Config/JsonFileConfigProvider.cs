/*
 * Keeps the server configuration in a JSON file and serves a single in-memory copy of it.
 * GetConfig loads the file once and caches the result. When the file is missing or unreadable it
 * falls back to a freshly generated and saved config, and it makes sure at least one administrator
 * exists. Update edits that same copy and writes it back. Both run under one lock, so a load, an
 * edit and a save never interleave.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Core.Config;
using Core.Logging;
using Core.Services;
using Newtonsoft.Json;

namespace ServerLogic.Config
{
    internal class JsonFileConfigProvider : IConfigProvider 
    {
        private readonly IHasher _hasher;
        private const string ConfigFileName = "server_config.json";
        private WebServerConfig _bufferedConfig;

        private string ConfigFilePath { get; }

        private readonly object _syncRoot = new object();
        
        public JsonFileConfigProvider(IHasher hasher)
        {
            _hasher = hasher;
            
            // Reads ProgramData on Windows and HOME on other systems; the config file then sits
            // two folders below that path.
            var programDataFolderPath = Environment.GetEnvironmentVariable(
                RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? "ProgramData" : "HOME");

            var vipakstvFolderPath = Path.Combine(programDataFolderPath, "Torlarex", "WebServer");
                
            ConfigFilePath = Path.Combine(vipakstvFolderPath, ConfigFileName);
        }

        public WebServerConfig GetConfig()
        {
            lock (_syncRoot)
            {
                if (_bufferedConfig == null)
                {
                    WebServerConfig config;
                    if (File.Exists(ConfigFilePath))
                    {
                        // TryLoadConfig returns null on any read or parse failure, which sends
                        // this path to GenerateConfig and overwrites the unreadable file.
                        config = TryLoadConfig() ?? GenerateConfig();
                    }
                    else
                    {
                        config = GenerateConfig();
                    }
                    
                    // Если всех админов удалили - можно будет войти в аккаунт admin/admin

                    if (config.Users.All(u => u.Role != Core.Services.UserRole.Administrator))
                    {
                        // An empty user list also passes the All check, so it gets the account
                        // too. The added user's ID is the current user count, e.g. 3 when three
                        // users exist.
                        var users = config.Users.ToList();
                        ConstantConfigProvider.ConstantWebConfig.AddUser(users, "admin", "admin", Core.Services.UserRole.Administrator, _hasher);
                        config.Users = users;
                        SaveConfig(config);
                    }

                    // Cached only after the administrator check, so every caller sees a config
                    // that already has one.
                    _bufferedConfig = config;
                }

                return _bufferedConfig;
            }
        }

        /// <summary>
        /// Runs the caller's edit on the cached copy and saves it under the lock. If saving fails,
        /// the edit stays in memory and an IOException is thrown. The copy is null until GetConfig
        /// has run.
        /// </summary>
        public void Update(System.Action<WebServerConfig> update)
        {
            lock (_syncRoot)
            {
                update(_bufferedConfig);
                if (!SaveConfig(_bufferedConfig))
                    throw new IOException("Config was not saved to " + ConfigFilePath);
            }
        }

        private WebServerConfig GenerateConfig()
        {
            var config = new WebServerConfig();
            // The save result is ignored, so a config that cannot be written is still returned and
            // used from memory.
            SaveConfig(config);

            return config;
        }

        /// <summary>
        /// Creates the folder if needed and overwrites the whole file with indented JSON; any
        /// exception is logged and reported as false instead of thrown.
        /// </summary>
        private bool SaveConfig(WebServerConfig config)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
                
                var json = JsonConvert.SerializeObject(config, Formatting.Indented);
                File.WriteAllText(ConfigFilePath, json);
                return true;
            }
            catch (Exception ex)
            {
                Logger.Log(ex, "Error while save config to file", Microsoft.Extensions.Logging.LogLevel.Error);
                return false;
            }
        }

        private WebServerConfig TryLoadConfig()
        {
            try
            {
                var text = File.ReadAllText(ConfigFilePath);
                return JsonConvert.DeserializeObject<WebServerConfig>(text);
            }
            catch (Exception ex)
            {
                Logger.Log(ex, "Error while load config from file", Microsoft.Extensions.Logging.LogLevel.Error);
                // The generated config is saved over the unreadable file, so the user's file is
                // kept beside it.
                File.Copy(ConfigFilePath, ConfigFilePath + ".bak", true);
                return null;
            }
        }
    }
}
