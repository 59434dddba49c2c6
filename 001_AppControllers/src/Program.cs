/*
 * Starts the web host. Service modules found in the program's folder register first, followed by
 * controllers with Newtonsoft JSON, Basic authentication as the default scheme, authorization, and
 * a hosted service that runs the server logic. The request pipeline authenticates, then
 * authorizes, then routes to controllers. Run blocks until the host stops.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Authentication;
using Core;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using ServerLogic;

namespace App {
    public class Program {
        public static void Main(string[] args) {
            var builder = WebApplication.CreateBuilder(args);

            // Modules register before Build, so their services are in the container that
            // ServerLogicHost receives.
            foreach (var module in FindServicesModules(AppContext.BaseDirectory))
                module.RegisterServices(builder.Services);

            builder.Services.AddControllers().AddNewtonsoftJson();
            builder.Services.AddAuthentication(BasicAuthenticationHandler.SchemeName)
                .AddScheme<AuthenticationSchemeOptions, BasicAuthenticationHandler>(BasicAuthenticationHandler.SchemeName, null);
            builder.Services.AddAuthorization();
            builder.Services.AddHostedService<ServerLogicHost>();

            var app = builder.Build();
            // Authentication must come first, because authorization reads the user it sets.
            app.UseAuthentication();
            app.UseAuthorization();
            app.MapControllers();
            app.Run();
        }

        /// <summary>
        /// The parts register their services through IServicesModule classes that nothing
        /// references, so they are found in the assemblies beside the program.
        /// </summary>
        private static IEnumerable<IServicesModule> FindServicesModules(string folder) {
            // The paths are sorted, so the order of the modules, and which of two registrations of
            // one service wins, doesn't depend on how the file system lists files.
            foreach (var path in Directory.GetFiles(folder, "*.dll").OrderBy(p => p, StringComparer.Ordinal)) {
                Type[] types;
                try {
                    // A DLL that is not a .NET assembly throws here and is skipped by the general
                    // catch.
                    types = Assembly.Load(AssemblyName.GetAssemblyName(path)).GetTypes();
                } catch (ReflectionTypeLoadException e) {
                    // Types that failed to load appear as null; the rest are kept.
                    types = e.Types.Where(t => t != null).ToArray();
                } catch (Exception) {
                    continue;
                }

                // Each matching class is created through its parameterless constructor as the
                // caller's loop reaches it. A module without such a constructor throws and stops
                // startup.
                foreach (var type in types.Where(t => typeof(IServicesModule).IsAssignableFrom(t) && t.IsClass && !t.IsAbstract))
                    yield return (IServicesModule)Activator.CreateInstance(type);
            }
        }
    }

    /// <summary>
    /// Runs ServerLogicRoot once the service container is built, in the test host too.
    /// </summary>
    internal class ServerLogicHost : IHostedService {
        private readonly IServiceProvider _services;
        private readonly IHostApplicationLifetime _lifetime;
        private readonly ServerLogicRoot _root = new ServerLogicRoot();

        public ServerLogicHost(IServiceProvider services, IHostApplicationLifetime lifetime) {
            _services = services;
            _lifetime = lifetime;
        }

        public Task StartAsync(CancellationToken cancellationToken) {
            // PostInit receives the built container before the root starts. ApplicationStopping is
            // passed instead of the startup token, so the root's work lasts until the application
            // stops.
            _root.PostInit(_services);
            return _root.StartAsync(_lifetime.ApplicationStopping);
        }

        public Task StopAsync(CancellationToken cancellationToken) {
            _root.Dispose();
            return Task.CompletedTask;
        }
    }
}
