// Stand-in for the Microsoft.Practices.Unity namespace of the Unity release that Prism 4 used, which no registry
// serves: the names this module and its host use, each handed on to the served Unity 5.11.10.
using System.Collections.Generic;
using Unity.Lifetime;

namespace Microsoft.Practices.Unity
{
    public interface IUnityContainer : global::Unity.IUnityContainer { }

    /// <summary>
    /// Unity 5's container, registered as this namespace's IUnityContainer so that modules can take it.
    /// </summary>
    public class UnityContainer : global::Unity.UnityContainer, IUnityContainer
    {
        public UnityContainer()
        {
            ((IUnityContainer)this).RegisterInstance(typeof(IUnityContainer), null, this, new ExternallyControlledLifetimeManager());
        }
    }

    public class ContainerControlledLifetimeManager : global::Unity.Lifetime.ContainerControlledLifetimeManager { }

    public static class UnityContainerExtensions
    {
        public static IUnityContainer RegisterType<TFrom, TTo>(this IUnityContainer container, ITypeLifetimeManager lifetimeManager) where TTo : TFrom
        {
            container.RegisterType(typeof(TFrom), typeof(TTo), null, lifetimeManager);
            return container;
        }

        public static IUnityContainer RegisterType<TFrom, TTo>(this IUnityContainer container, string name) where TTo : TFrom
        {
            container.RegisterType(typeof(TFrom), typeof(TTo), name, null);
            return container;
        }

        public static IUnityContainer RegisterInstance<TInterface>(this IUnityContainer container, TInterface instance)
        {
            container.RegisterInstance(typeof(TInterface), null, instance, null);
            return container;
        }

        public static T Resolve<T>(this IUnityContainer container)
        {
            return (T)container.Resolve(typeof(T), null);
        }

        public static IEnumerable<T> ResolveAll<T>(this IUnityContainer container)
        {
            return global::Unity.UnityContainerExtensions.ResolveAll<T>(container);
        }
    }
}
