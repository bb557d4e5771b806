// Stand-in for Autofac.Integration.SignalR.AutofacDependencyResolver (package Autofac.SignalR, not
// served): SignalR 2 asks it for its services (hubs, connection manager...) and gets what the Autofac
// scope holds, else SignalR's own defaults.
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNet.SignalR;

namespace Autofac.Integration.SignalR
{
    public class AutofacDependencyResolver : DefaultDependencyResolver
    {
        private readonly ILifetimeScope m_lifetimeScope;

        public AutofacDependencyResolver(ILifetimeScope lifetimeScope)
        {
            m_lifetimeScope = lifetimeScope ?? throw new ArgumentNullException(nameof(lifetimeScope));
        }

        public ILifetimeScope LifetimeScope => m_lifetimeScope;

        public override object GetService(Type serviceType)
        {
            return m_lifetimeScope.ResolveOptional(serviceType) ?? base.GetService(serviceType);
        }

        public override IEnumerable<object> GetServices(Type serviceType)
        {
            var enumerableType = typeof(IEnumerable<>).MakeGenericType(serviceType);
            var fromScope = ((IEnumerable<object>)m_lifetimeScope.Resolve(enumerableType)).ToList();
            return fromScope.Count > 0 ? fromScope : base.GetServices(serviceType);
        }
    }
}
