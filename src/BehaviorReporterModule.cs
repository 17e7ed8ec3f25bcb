/*
 * Registers the behavior-reporting services in the Unity container when the module initializes,
 * then resolves the reporter and has it subscribe to events. The reporter, cheating watcher and
 * web API service are container-controlled singletons, so the reporter subscribed here is the same
 * instance the container later injects into BehaviorReporterFinalizer. The registrations must come
 * before the Resolve call, because resolving relies on those mappings.
 */
using System.Windows;
using Client.BehaviorReporter.Service;
using Client.Infrastructure.ServiceInterface;
using Microsoft.Practices.Prism.Events;
using Microsoft.Practices.Prism.Modularity;
using Microsoft.Practices.Unity;

namespace Client.BehaviorReporter
{
    public class BehaviorReporterModule : IModule
    {
        private readonly IUnityContainer _container;

        public BehaviorReporterModule(IUnityContainer container)
        {
            _container = container;
        }

        public void Initialize()
        {
            // In the unity module, do the following type registrations
            _container.RegisterType<IBehaviorReporter, BehaviorReporter>(new ContainerControlledLifetimeManager());
            _container.RegisterType<Interface.ICheatingWatcher, Service.CheatingWatcher>(new ContainerControlledLifetimeManager());
            _container.RegisterType<Interface.IBehaviorWebApiService, Service.BehaviorWebApiService>(new ContainerControlledLifetimeManager());
            // Named, so that the shell's ResolveAll<IFinalizer> finds it at exit.
            _container.RegisterType<IFinalizer, BehaviorReporterFinalizer>("BehaviorReporter");

            // subscribe events.
            IBehaviorReporter reporter = _container.Resolve<IBehaviorReporter>();
            reporter.SubscribeEvents();
        }
        
    }
}
