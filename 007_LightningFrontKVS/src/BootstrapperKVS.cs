/*
 * Rebuilds the KVS service set in a Splat container: it first removes earlier registrations of
 * each type it manages, stopping a timer service if one resolves, then registers storages,
 * configs, settings, services, view-model factories and view models. Long-lived services are lazy
 * singletons, built once on first resolve, while factories and most view models are plain
 * registrations that yield a new object on each resolve. Each factory lambda resolves its
 * dependencies only when it runs, so what matters is that everything is registered before anything
 * is resolved. View models pick their agent model by filtering all IAgentModel registrations down
 * to a KvsAgentModel.
 */
using System.Linq;
using FrontLightning.Common.Cache;
using FrontLightning.Common.Communication.Interfaces;
using FrontLightning.Common.Configs;
using FrontLightning.Common.Models.Interfaces;
using FrontLightning.Common.Services;
using FrontLightning.Common.Services.Interfaces;
using KVS.Models;
using KVS.Models.BussinesLogic;
using KVS.ViewModels.Interfaces.Kvs;
using KVS.ViewModels.Interfaces.Kvs.Factories;
using KVS.ViewModels.Interfaces.Kvs.Simple.Orders;
using KVS.ViewModels.Kvs;
using KVS.ViewModels.Kvs.Factories;
using KVS.ViewModels.Kvs.Simple.Orders;
using KVS.ViewModels.Kvs.Zones;
using LoadingStatus.Checker;
using Brarovo.Front.Api.Lightning.Domain.Helpers;
using Brarovo.Front.Api.Lightning.Domain.Interfaces;
using Brarovo.LoadingStatus.Common.Interfaces;
using Splat;

namespace LightningFront.KVS
{
    public static class BootstrapperKVS
    {
        /// <summary>
        /// Entry point; it removes the earlier registrations it replaces and then adds fresh ones,
        /// so it can be called after another bootstrapper has already filled the container.
        /// </summary>
        public static void Register(IMutableDependencyResolver services,
            IReadonlyDependencyResolver resolver)
        {
            // Must run first: without it the older registrations would remain beside the new ones
            // and still appear in GetServices results, such as the IAgentModel lookups used by the
            // view models below.
            Unregister(services, resolver);
            Storages(services, resolver);
            Configs(services, resolver);
            Settings(services, resolver);
            Services(services, resolver);
            FactoriesForViewModel(services, resolver);
            ViewModels(services, resolver);
        }

        /// <summary>
        /// Отмена регистрации, осуществленной ранее через Splatregistrations.xaml(.cs) и Bootstrapper
        /// </summary>
        private static void Unregister(IMutableDependencyResolver services,
            IReadonlyDependencyResolver resolver)
        {
            services.UnregisterAll<IImagesStorage>();
            services.UnregisterAll<IFolderConfig>();
            services.UnregisterAll<IFrontLightnSettings>();
            services.UnregisterAll<ISoundPlayerService>();
            // The timer is stopped before its registration is dropped so a running instance does
            // not keep ticking after a new one replaces it; ?. skips the call when GetService
            // finds nothing and returns null.
            resolver.GetService<ITimerService>()?.Stop();
            services.UnregisterAll<ITimerService>();
            services.UnregisterAll<IErrorParser>();

            services.UnregisterAll<IAgent>();
            services.UnregisterAll<IAgentModel>();

            services.UnregisterAll<IOrderFactory>();
            services.UnregisterAll<IModificatorFactory>();
            services.UnregisterAll<IZoneCViewModel>();
            services.UnregisterAll<IZoneDViewModel>();
            services.UnregisterAll<IOrdersViewModel>();
            services.UnregisterAll<IKvsStyleViewModel>();
            services.UnregisterAll<IKvsViewModel>();
            services.UnregisterAll<IKvsPluginStatusViewModel>();

            services.UnregisterAll<IComponentChecker<IComponentDefinitionState>>();
        }

        private static void Storages(IMutableDependencyResolver services, IReadonlyDependencyResolver resolver)
        {
            services.RegisterLazySingleton<IImagesStorage>(() =>
                new ImagesStorage(resolver.GetService<Brarovo.Front.Api.Lightning.Domain.Interfaces.ILog>()));
        }

        private static void Configs(IMutableDependencyResolver services, IReadonlyDependencyResolver resolver)
        {
            services.RegisterLazySingleton<IFolderConfig>(() =>
                new FolderConfig());
        }

        private static void Settings(IMutableDependencyResolver services, IReadonlyDependencyResolver resolver)
        {
            services.RegisterLazySingleton<IFrontLightnSettings>(() => 
                new FrontLightnSettings());
        }


        private static void Services(IMutableDependencyResolver services, IReadonlyDependencyResolver resolver)
        {
            //KVS
            services.RegisterLazySingleton<IComponentChecker<IComponentDefinitionState>>(() =>
                new ComponentChecker<IComponentDefinitionState>());

            services.RegisterLazySingleton<ISoundPlayerService>(() =>
                new SoundPlayerService(resolver.GetService<IFrontLightnSettings>(),
                    resolver.GetService<IFolderConfig>(), resolver.GetService<Brarovo.Front.Api.Lightning.Domain.Interfaces.ILog>()));

            services.RegisterLazySingleton<ITimerService>(() =>
                new TimerService());

            services.RegisterLazySingleton<IErrorParser>(() =>
                new ErrorParser(resolver.GetService<IFrontLightnSettings>().ExceptionSettings));

            //AGENT
            services.RegisterLazySingleton<IAgent>(() =>
                new KVSBussinesLogic(Locator.Current.GetService<IComponentChecker<IComponentDefinitionState>>(),
                    resolver.GetService<IFrontLightnSettings>(), resolver.GetService<Brarovo.Front.Api.Lightning.Domain.Interfaces.ILog>(),
                    resolver.GetService<IErrorParser>()));

            // Built from the IAgent singleton above, so the agent model and every other consumer
            // of IAgent share one business-logic instance.
            services.RegisterLazySingleton<IAgentModel>(() =>
                new KvsAgentModel(resolver.GetService<IAgent>(), resolver.GetService<IFrontLightnSettings>()));
        }

        /// Фабрики для ViewModel внутреннего расширения

        private static void FactoriesForViewModel(IMutableDependencyResolver services,
            IReadonlyDependencyResolver resolver)
        {
            //KVS
            services.Register<IModificatorFactory>(() => new ModificatorFactory());
            // Picks the first registered IAgentModel that is a KvsAgentModel; if none is,
            // FirstOrDefault passes null. Each resolve of IOrderFactory builds a new factory with
            // its own new ModificatorFactory, while the agent model and timer it receives are
            // shared singletons.
            services.Register<IOrderFactory>(() => new OrderFactory(
                resolver.GetServices<IAgentModel>().Where(@as => @as is KvsAgentModel).FirstOrDefault(),
                resolver.GetService<ITimerService>(), resolver.GetService<IModificatorFactory>(),
                resolver.GetService<Brarovo.Front.Api.Lightning.Domain.Interfaces.ILog>()));
        }

        /// ViewModel внутреннего расширения
        /// ViewModel.Kvs
        private static void ViewModels(IMutableDependencyResolver services, IReadonlyDependencyResolver resolver)
        {
            // Zone view models are transient: each resolve creates a new one, yet all of them
            // share the single KVS agent model and timer service.
            services.Register<IZoneCViewModel>(() => new ZoneCViewModel(
                resolver.GetServices<IAgentModel>().Where(@as => @as is KvsAgentModel).FirstOrDefault(), resolver.GetService<ITimerService>()));
            services.Register<IZoneDViewModel>(() => new ZoneDViewModel(resolver.GetServices<IAgentModel>().Where(@as => @as is KvsAgentModel).FirstOrDefault()));
            // Each orders view model gets its own OrderFactory, since IOrderFactory is a plain
            // registration.
            services.Register<IOrdersViewModel>(() => new OrdersViewModel(resolver.GetServices<IAgentModel>().Where(@as => @as is KvsAgentModel).FirstOrDefault(), resolver.GetService<IOrderFactory>()));
            services.Register<IKvsPluginStatusViewModel>(() => new KvsPluginStatusViewModel());
            // Only the style view model is a lazy singleton here, so every KvsViewModel, which
            // gets new orders, zone and status view models on each resolve, shares one style
            // instance.
            services.RegisterLazySingleton<IKvsStyleViewModel>(() => new KvsStyleViewModel());

            //KVS
            services.Register<IKvsViewModel>(() => new KvsViewModel(
                resolver.GetServices<IAgentModel>().Where(@as => @as is KvsAgentModel).FirstOrDefault(), resolver.GetService<IOrdersViewModel>(), resolver.GetService<IZoneCViewModel>(), resolver.GetService<IZoneDViewModel>(), resolver.GetService<IKvsStyleViewModel>(), resolver.GetService<IKvsPluginStatusViewModel>(),
                    resolver.GetService<Brarovo.Front.Api.Lightning.Domain.Interfaces.ILog>(), resolver.GetService<IErrorParser>()));
        }
    }
}
