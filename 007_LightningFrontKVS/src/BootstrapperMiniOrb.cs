/*
 * Registers the order board's services in Splat. Earlier registrations of the same interfaces are
 * removed first. All are lazy singletons, so nothing is built until first resolved, and each
 * factory gets its dependencies from resolver at that time. Settings and the component checker
 * feed the error parser and the business-logic agent. The agent and settings feed the agent model.
 * The agent model, with the style, screen and plugin-status view models, feeds the main view
 * model. ILog is resolved here but not registered.
 */
using FrontLightning.CommonMiniOrb.Communication.Interfaces;
using FrontLightning.CommonMiniOrb.Configs;
using FrontLightning.CommonMiniOrb.Models.Interfaces;
using FrontMiniOrb.Models.BussinesLogic;
using FrontMiniOrb.ViewModels.Interfaces.MiniORB;
using FrontMiniOrb.ViewModels.Interfaces.MiniORB.Components;
using FrontMiniOrb.ViewModels.MiniORB;
using LoadingStatus.Checker;
using Brarovo.Front.Api.Lightning.Domain.Helpers;
using Brarovo.Front.Api.Lightning.Domain.Interfaces;
using Brarovo.LoadingStatus.Common.Interfaces;
using Splat;
using MiniOrbAgentModel = FrontMiniOrb.Models.KvsAgentModel;

namespace LightningFront.KVS
{
    /// <summary>
    /// The order board's registrations, as BootstrapperKVS makes the kitchen screen's.
    /// </summary>
    public static class BootstrapperMiniOrb
    {
        public static void Register(IMutableDependencyResolver services, IReadonlyDependencyResolver resolver)
        {
            // Removes every earlier registration of each interface, so only the ones below remain
            // for them.
            services.UnregisterAll<IMiniOrbFrontLightnSettings>();
            services.UnregisterAll<IErrorParser>();
            services.UnregisterAll<IComponentChecker<IComponentDefinitionState>>();
            services.UnregisterAll<IAgent>();
            services.UnregisterAll<IAgentModel>();
            services.UnregisterAll<IMiniOrbStyleViewModel>();
            services.UnregisterAll<IMiniOrbPluginStatusViewModel>();
            services.UnregisterAll<IMiniOrbScreenViewModel>();
            services.UnregisterAll<IMiniOrbViewModel>();

            services.RegisterLazySingleton<IMiniOrbFrontLightnSettings>(() => new MiniOrbFrontLightnSettings());
            services.RegisterLazySingleton<IComponentChecker<IComponentDefinitionState>>(() =>
                new ComponentChecker<IComponentDefinitionState>());
            // ExceptionSettings is read when the parser is first resolved, after the settings load.
            services.RegisterLazySingleton<IErrorParser>(() =>
                new ErrorParser(resolver.GetService<IMiniOrbFrontLightnSettings>().ExceptionSettings));
            // The agent gets the checker, settings, log and error parser, each resolved only when
            // the agent itself is first requested.
            services.RegisterLazySingleton<IAgent>(() =>
                new MiniOrbBusinessLogic(resolver.GetService<IComponentChecker<IComponentDefinitionState>>(),
                    resolver.GetService<IMiniOrbFrontLightnSettings>(), resolver.GetService<ILog>(), resolver.GetService<IErrorParser>()));
            // MiniOrbAgentModel is the alias declared above for FrontMiniOrb.Models.KvsAgentModel.
            // It wraps the agent registered just before.
            services.RegisterLazySingleton<IAgentModel>(() =>
                new MiniOrbAgentModel(resolver.GetService<IAgent>(), resolver.GetService<IMiniOrbFrontLightnSettings>()));

            services.RegisterLazySingleton<IMiniOrbStyleViewModel>(() => new MiniOrbStyleViewModel());
            services.RegisterLazySingleton<IMiniOrbPluginStatusViewModel>(() => new MiniOrbPluginStatusViewModel());
            // One screen view model: each one runs its own colour and re-bump loop.
            services.RegisterLazySingleton<IMiniOrbScreenViewModel>(() => new MiniOrbScreenViewModel(
                resolver.GetService<IAgentModel>(), resolver.GetService<IMiniOrbFrontLightnSettings>(), resolver.GetService<ILog>()));
            // The main view model is built last in the chain. Resolving it first builds the agent
            // model, the three view models, the agent and the settings it depends on.
            services.RegisterLazySingleton<IMiniOrbViewModel>(() => new MiniOrbViewModel(resolver.GetService<IAgentModel>(),
                resolver.GetService<IMiniOrbStyleViewModel>(), resolver.GetService<IMiniOrbScreenViewModel>(),
                resolver.GetService<IMiniOrbPluginStatusViewModel>(), resolver.GetService<ILog>(), resolver.GetService<IErrorParser>()));
        }
    }
}
