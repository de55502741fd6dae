/*
 * Per-call state handed to each interceptor hook. It wraps the Castle invocation and carries the
 * service provider, host environment and logger factory. ReturnValue reads and writes the
 * invocation's result. Cancel and HasValue are plain flags that only the hooks' runner reads.
 */
using Castle.DynamicProxy;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Logging;
using System;
using System.Reflection;

namespace VelraTro.DynamicProxy
{
    public class InterceptorContext
    {
        public InterceptorContext(IInvocation invocation, IServiceProvider service, IWebHostEnvironment env, ILoggerFactory factory)
        {
            Invocation = invocation;
            Service = service;
            Env = env;
            Factory = factory;
        }

        public IInvocation Invocation { get; }

        public IServiceProvider Service { get; }

        public IWebHostEnvironment Env { get; }

        public ILoggerFactory Factory { get; }

        public MethodInfo ServiceMethod => Invocation.Method;

        public bool Cancel { get; set; }

        public bool HasValue { get; set; }

        public object ReturnValue
        {
            get => Invocation.ReturnValue;
            set
            {
                Invocation.ReturnValue = value;
                // Marks that a hook supplied the result; the tests expect Multiply to return 42
                // this way instead of 2 * 3 = 6.
                HasValue = true;
            }
        }

        public void Execute()
        {
            // Proceed runs the next Castle interceptor, or the target method when none is left.
            Invocation.Proceed();
        }

    }

}
