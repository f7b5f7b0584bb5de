/*
 * A small service locator keeps a list of instances and answers a request with the first instance
 * assignable to the requested type. When none matches, it builds the type through its public
 * constructor with the most parameters, resolving each parameter recursively through the same
 * lookup, and caches the new instance. The provider registers itself first, so a component asking
 * for ServiceProvider or IServiceProvider receives this one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace cil2as.Configuration
{
	/// <summary>
	/// Service locator
	/// </summary>
	public class ServiceProvider : IServiceProvider
	{
		private readonly List<object> _services = new List<object>();

		public ServiceProvider(params object[] initialBindings)
		{
			_services.Add(this);
		    _services.AddRange(initialBindings);
		}

		public void AddService(object service)
		{
			_services.Add(service);
		}

		/// <summary>
		/// Returns an instance of serviceType
		/// </summary>
		/// <param name="serviceType">service type</param>
		/// <returns>an instance of serviceType</returns>
		public object GetService(Type serviceType)
		{
			// The match uses IsInstanceOfType in insertion order, so a request for a base type or
			// interface returns the earliest registered implementation, and a later instance of
			// the same type never replaces an earlier one.
			var existing = ExistingServiceOf(serviceType);
			if (existing != null) return existing;

			// The new instance is cached, so later requests for the same type, including those
			// from other dependencies, share it.
			var service = Activate(serviceType);
			_services.Add(service);
			return service;
		}

        private object Activate(Type serviceType)
        {
            return Activator.CreateInstance(serviceType, GetDependenciesOf(serviceType));
        }

        private object[] GetDependenciesOf(Type serviceType)
        {
            // If two constructors have the same parameter count, whichever GetConstructors lists
            // first is used.
            var constructor = serviceType.GetConstructors().OrderByDescending(c => c.GetParameters().Length).FirstOrDefault();
            if (constructor == null) throw new InvalidOperationException(serviceType + " has no constructors!");
            try
            {
                return constructor.GetParameters().Select(p => GetService(p.ParameterType)).ToArray();
            }
            catch (InvalidOperationException e)
            {
                // Each level of nesting wraps the failure again, so a deep failure yields a chain
                // of messages naming every type along the dependency path.
                throw new InvalidOperationException("Failed to resolve dependencies of " + serviceType, e);
            }
        }

        private object ExistingServiceOf(Type serviceType)
        {
            return _services.FirstOrDefault(serviceType.IsInstanceOfType);
        }
	}

    public static class ServiceProviderExtensions
    {
        public static T GetService<T>(this IServiceProvider serviceProvider)
        {
            return (T) serviceProvider.GetService(typeof (T));
        }
    }
}
