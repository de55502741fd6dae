/*
 * Builds an Autofac-backed service provider from an IServiceCollection and adds interface proxies
 * for services whose interface declares a method marked with InterceptorAttribute. The matching
 * implementation types are grouped by lifetime. Each group is registered again after the whole
 * collection is populated, so the intercepted registrations are the ones resolved. The caller's
 * action gets the builder last, and then the container is built.
 */
using Autofac;
using Autofac.Extensions.DependencyInjection;
using Autofac.Extras.DynamicProxy;
using VelraTro.DynamicProxy;
using System;
using System.Linq;
using System.Reflection;

namespace Microsoft.Extensions.DependencyInjection
{
    public static class ServiceCollectionExtensions
    {
        public static IServiceProvider AddInterceptor(
            this IServiceCollection services,
            Action<ContainerBuilder> action = null
        )
        {
            // Grouping by lifetime lets each batch be registered with the matching Autofac sharing
            // mode.
            var types = services.Where(x => x.ServiceType.IsInterface && x.ServiceType.GetMethods().Any(y => y.IsDefined(typeof(InterceptorAttribute))))
                                  .ToLookup(x => x.Lifetime, x => x.ImplementationType);

            var builder = new ContainerBuilder();

            // Populate runs first so that the intercepted registrations added below come later and
            // take precedence for the same interfaces.
            builder.Populate(services);

            if (types != null && types.Count > 0)
            {
                // register Interceptor
                builder.RegisterType<DefaultInterceptor>();

                // register interceptor method
                foreach (var group in types)
                {
                    var registration = builder.RegisterTypes(group.ToArray())
                        .AsImplementedInterfaces()
                        .EnableInterfaceInterceptors()
                        .InterceptedBy(typeof(DefaultInterceptor));

                    // Transient groups match neither branch and keep Autofac's default of a new
                    // instance per resolve.
                    if (group.Key == ServiceLifetime.Singleton)
                    {
                        registration.SingleInstance();
                    }
                    else if (group.Key == ServiceLifetime.Scoped)
                    {
                        registration.InstancePerLifetimeScope();
                    }
                }
            }

            // Runs after all automatic registrations, so anything registered here overrides them.
            action?.Invoke(builder);

            return new AutofacServiceProvider(builder.Build());
        }

    }

}
