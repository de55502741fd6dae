// Stand-in for the unserved Autofac.Extras.DynamicProxy package; Castle.Core makes the proxies.
using Autofac.Builder;
using Autofac.Core;
using Castle.DynamicProxy;
using System;
using System.Linq;

namespace Autofac.Extras.DynamicProxy
{
    public static class RegistrationExtensions
    {
        private const string InterceptorsKey = "Interceptors";

        private static readonly ProxyGenerator _generator = new ProxyGenerator();

        public static IRegistrationBuilder<TLimit, TActivatorData, TStyle> EnableInterfaceInterceptors<TLimit, TActivatorData, TStyle>(
            this IRegistrationBuilder<TLimit, TActivatorData, TStyle> registration)
        {
            return registration.OnActivating(e =>
            {
                var interfaces = e.Component.Services.OfType<IServiceWithType>().Select(x => x.ServiceType).ToArray();
                // Interceptors come only from InterceptedBy metadata here, and a missing key
                // throws; the real package also reads Intercept attributes on the type.
                var interceptors = ((Type[])e.Component.Metadata[InterceptorsKey]).Select(x => (IInterceptor)e.Context.Resolve(x)).ToArray();
                e.ReplaceInstance(_generator.CreateInterfaceProxyWithTarget(interfaces[0], interfaces[1..], e.Instance, interceptors));
            });
        }

        public static IRegistrationBuilder<TLimit, TActivatorData, TStyle> InterceptedBy<TLimit, TActivatorData, TStyle>(
            this IRegistrationBuilder<TLimit, TActivatorData, TStyle> registration, params Type[] interceptorServiceTypes)
        {
            return registration.WithMetadata(InterceptorsKey, interceptorServiceTypes);
        }

    }

}
