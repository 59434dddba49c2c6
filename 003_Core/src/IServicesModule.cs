/*
 * Lets a module add its own services to the dependency-injection container.
 */
using Microsoft.Extensions.DependencyInjection;

namespace Core
{
    public interface IServicesModule
    {
        void RegisterServices(IServiceCollection serviceCollection);
    }
}
