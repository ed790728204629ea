/*
 * Registers, in the given Splat container, one lazily created logger built with the names
 * "LightningFront" and "UserInputs"; no other service is set up here.
 */
using Brarovo.Front.Api.Lightning.Domain.Interfaces;
using Brarovo.Front.Api.Lightning.Domain.Logging;
using Splat;

namespace LightningFront.KVS
{
    public static class Bootstrapper
    {
        public static void Register(IMutableDependencyResolver services, IReadonlyDependencyResolver resolver)
        {
            Logs(services, resolver);
        }

        private static void Logs(IMutableDependencyResolver services, IReadonlyDependencyResolver resolver)
        {
            services.RegisterLazySingleton<ILog>(() => new Log("LightningFront", "UserInputs"));
        }
    }
}
