/*
 * Wraps each intercepted call in the InterceptorAttribute hooks declared on the target method, run
 * as a nested pipeline. Before hooks run in ascending Order. The real call runs next unless a
 * value is already present. After hooks then run in reverse order for each before hook that ran.
 * Hook failures are logged and swallowed, while a failure of the call itself is rethrown once all
 * after hooks finish.
 */
using Castle.DynamicProxy;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace VelraTro.DynamicProxy
{
    public class DefaultInterceptor : IInterceptor
    {
        private readonly IWebHostEnvironment _env;
        private readonly IServiceProvider _service;
        private readonly ILoggerFactory _factory;
        private readonly ILogger _logger;

        public DefaultInterceptor(IServiceProvider service, IWebHostEnvironment env, ILoggerFactory factory)
        {
            _service = service;
            _env = env;
            _factory = factory;
            _logger = factory.CreateLogger<DefaultInterceptor>();
        }

        public void Intercept(IInvocation invocation)
        {
            Exception exception = null;

            var context = new InterceptorContext(invocation, _service, _env, _factory);

            // For example, Order values 1, 2 and 3 give before hooks 1, 2, 3 and after hooks 3, 2,
            // 1.
            var attrs = context.ServiceMethod.GetCustomAttributes<InterceptorAttribute>(true)
                                  .OrderBy(a => a.Order)
                                  .ToArray();

            List<InterceptorAttribute> executed = new List<InterceptorAttribute>();

            foreach (var attr in attrs)
            {
                // Once a hook sets Cancel, the remaining before hooks are skipped and get no after
                // hook; if hook 2 cancels, after hooks run for 2 and then 1.
                if (attr != null && !context.Cancel)
                {
                    try
                    {
                        attr.Executing(context);
                    }
                    catch (Exception ex)
                    {
                        WriteLog(attr, ex);
                    }
                    // This is added even when Executing threw, so that hook still gets its
                    // Executed call.
                    executed.Add(attr);
                }
            }

            // Cancel alone does not skip the real call; only HasValue does.
            if (!context.HasValue)
            {
                try
                {
                    context.Execute();
                    context.HasValue = true;
                }
                catch (Exception ex)
                {
                    exception = ex;
                }
            }

            executed.Reverse();

            foreach (var attr in executed)
            {
                if (attr != null)
                {
                    try
                    {
                        attr.Executed(context);
                    }
                    catch (Exception ex)
                    {
                        WriteLog(attr, ex);
                    }
                }
            }

            // The call's error is rethrown only after every after hook has run, keeping its stack
            // trace.
            if (exception != null)
            {
                ExceptionDispatchInfo.Capture(exception).Throw();
            }
        }

        private void WriteLog(InterceptorAttribute attr, Exception ex)
        {
            // The log category is the attribute's type, so each failure is attributed to the hook
            // that threw.
            _factory.CreateLogger(attr.GetType()).LogError(ex, ex.Message);
        }

    }

}
