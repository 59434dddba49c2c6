/*
 * Reads the configuration and applies changes through a callback that receives it.
 */
using System;
using Core.Config;

namespace Core.Services
{
    public interface IConfigProvider
    {
        WebServerConfig GetConfig();

        void Update(Action<WebServerConfig> update);
    }
}
