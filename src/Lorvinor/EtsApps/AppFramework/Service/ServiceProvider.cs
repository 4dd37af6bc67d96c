using System;
using System.Collections.Specialized;

namespace Lorvinor.EtsApps.AppFramework.Service
{
    public static class ServiceProvider
    {
        /// <summary>
        /// A null provider gives null instead of throwing; the cast throws if the registered object
        /// is not a T.
        /// </summary>
        public static T GetService<T>(this IServiceProvider serviceProvider) where T : class
        {
            if (serviceProvider == null)
            {
                return null;
            }
            else
            {
                return (T)serviceProvider.GetService(typeof(T));
            }
        }

        /// <summary>
        /// Registers under the static type T, not the instance's runtime type.
        /// </summary>
        public static void RegisterGlobalService<T>(T instance) where T : class
        {
            GlobalServices.RegisterService(instance);
        }

        /// <summary>
        /// The global registry has no chain, so lookups end here.
        /// </summary>
        static readonly ServiceProviderImpl GlobalServices = new ServiceProviderImpl(null);
        public static IServiceProvider Global { get { return GlobalServices; } }
    }

    /// <summary>
    /// Defines a way of locating services.
    /// </summary>
    public class ServiceProviderImpl : IServiceProvider
    {
        private readonly IServiceProvider _chain;

        /// <summary>
        /// Keys are Type objects; ListDictionary searches linearly, which suits a small number of
        /// services.
        /// </summary>
        private readonly ListDictionary _services = new ListDictionary();

        public ServiceProviderImpl(IServiceProvider chain = null)
        {
            _chain = chain;
        }

        /// <summary>
        /// Registeres a service maps the type to an instance of that type.
        /// </summary>
        /// <typeparam name="T">The registered service type.</typeparam>
        /// <typeparam name="TInstance">The type of the instance.</typeparam>
        /// <param name="instance">If not <code>null</code>, maps the type to its instance.</param>
        public void RegisterService<T, TInstance>(TInstance instance) where T : class
            where TInstance : T
        {
            RegisterService(typeof(T), instance);
        }

        /// <summary>
        /// Registeres a service by associating the type to an instance.
        /// </summary>
        /// <param name="type">The type the instance maps to.</param>
        /// <param name="instance">The instance associated with the type, or <code>null</code> to remove the service from the registry.</param>
        public void RegisterService(Type type, object instance)
        {
            // All access to _services is under this lock, so registration and lookup may happen
            // from several threads.
            lock (_services)
            {
                // Registering null removes the entry; re-registering a type replaces the previous
                // instance.
                if (instance != null)
                {
                    _services[type] = instance;
                }
                else
                {
                    _services.Remove(type);
                }
            }
        }

        /// <summary>
        /// Registers a service by associating the type to an instance.
        /// </summary>
        /// <typeparam name="T">The type of the service to register an instance for.</typeparam>
        /// <param name="instance">The instance of the service.</param>
        public void RegisterService<T>(T instance) where T : class
        {
            var type = typeof(T);
            RegisterService(type, instance);
        }

        /// <summary>
        /// Register a service as a callback.
        /// </summary>
        /// <typeparam name="T">The type of the service.s</typeparam>
        /// <param name="factory">The callback</param>
        public void RegisterService<T>(Func<T> factory) where T : class
        {
            var type = typeof(T);
            // The factory is stored as the Func<T> itself; GetService recognizes it as
            // Func<object> through delegate covariance, which holds only when T is a reference
            // type, as the constraint ensures.
            RegisterService(type, factory);
        }

        /// <summary>
        /// Removes all services.
        /// </summary>
        public void Clear()
        {
            lock (_services)
            {
                _services.Clear();
            }
        }

        /// <summary>
        /// Returns the instance of the given service provided by this broker.
        /// </summary>
        /// <param name="serviceType">An object that specifies the type of service object to get.</param>
        /// <returns>A service object of type <code>serviceType</code>.-or- <code>null</code> if there is no service object of type <code>serviceType</code>.</returns>
        public object GetService(Type serviceType)
        {
            object result = null;

            lock (_services)
            {
                var e = _services[serviceType];

                if (e != null)
                {
                    // A factory runs on first resolution inside the lock; a non-null result
                    // replaces the factory, so later calls return the same instance. A null result
                    // leaves the factory to be tried again.
                    if (e is Func<object> delegateInstance)
                    {
                        result = delegateInstance();
                        if (result != null)
                        {
                            // memorize last resolved instance:
                            _services[serviceType] = result;
                        }
                    }
                    else
                    {
                        result = e;
                    }
                }
            }

            // The chain is asked only after the lock is released and only when this provider found
            // nothing.
            if (result == null && _chain != null)
            {
                result = _chain.GetService(serviceType);
            }
            return result;
        }
    }
}
