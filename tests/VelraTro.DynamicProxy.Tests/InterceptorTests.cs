/*
 * xUnit tests of the interceptor pipeline built by AddInterceptor. Resolve makes a fresh service
 * collection with fake logging, a singleton calculator and a scoped list, optionally adds Autofac
 * registrations, and resolves one service. Hook writes markers to a shared static Log, which
 * Resolve clears, so each test sees only its own call's hooks.
 */
using Autofac;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Testing;
using System;
using System.Collections.Generic;
using Xunit;

namespace VelraTro.DynamicProxy.Tests
{
    /// <summary>
    /// AllowMultiple lets Subtract and Divide stack several Hooks on one method.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public class Hook : InterceptorAttribute
    {
        public static readonly List<string> Log = new();

        public bool Stop, Fail;
        public object Value;

        public override void Executing(InterceptorContext context)
        {
            if (Fail)
            {
                throw new Exception();
            }
            // Writes "N>" before the call and "<N" after it; an unset Order gives "0>".
            Log.Add(Order + ">");
            context.Cancel = Stop;
            // A null Value leaves the result alone; a non-null one goes through ReturnValue and
            // sets HasValue.
            if (Value != null)
            {
                context.ReturnValue = Value;
            }
        }

        public override void Executed(InterceptorContext context) => Log.Add("<" + Order);
    }

    public interface ICalculator
    {
        [Hook]
        int Add(int x, int y);

        /// <summary>
        /// The orders are declared as 3, 1, 2; the test expects 1 then 2, and Stop on 2 keeps order
        /// 3 from logging.
        /// </summary>
        [Hook(Order = 3), Hook(Order = 1), Hook(Order = 2, Stop = true)]
        int Subtract(int x, int y);

        [Hook(Value = 42)]
        int Multiply(int x, int y);

        /// <summary>
        /// The failing hook has Order 0, so it runs first and throws before it writes "0&gt;".
        /// </summary>
        [Hook(Fail = true), Hook(Order = 1)]
        int Divide(int x, int y);

        int Negate(int x);
    }

    public class Calculator : ICalculator
    {
        public int Add(int x, int y) => x + y;
        public int Subtract(int x, int y) => x - y;
        public int Multiply(int x, int y) => x * y;
        public int Divide(int x, int y) => x / y;
        public int Negate(int x) => -x;
    }

    public class InterceptorTests
    {
        private readonly FakeLogCollector _logs = new();

        private T Resolve<T>(Action<ContainerBuilder> action = null)
        {
            Hook.Log.Clear();
            var services = WebApplication.CreateBuilder().Services;
            services.AddLogging(x => x.AddProvider(new FakeLoggerProvider(_logs)));
            services.AddSingleton<ICalculator, Calculator>().AddScoped<IList<int>, List<int>>();
            return services.AddInterceptor(action).GetService<T>();
        }

        [Fact]
        public void MarkedMethodRunsThroughHooksAndUnmarkedInterfaceStaysPlain()
        {
            Assert.Equal(3, Resolve<ICalculator>().Add(1, 2));
            Assert.Equal(new[] { "0>", "<0" }, Hook.Log);
            var provider = Resolve<IServiceProvider>();
            // The same instance through a child scope shows that interception keeps the singleton
            // lifetime.
            Assert.Same(provider.GetService<ICalculator>(), provider.CreateScope().ServiceProvider.GetService<ICalculator>());
            // IList<int> has no hooks, so the resolved service is a plain List<int>.
            Assert.IsType<List<int>>(Resolve<IList<int>>());
        }

        [Fact]
        public void HooksRunInOrderAndCancelSkipsTheRest()
        {
            Assert.Equal(3, Resolve<ICalculator>().Subtract(5, 2));
            // After-hooks run in reverse order, and the target still returns 5 - 2 = 3 although
            // the order-3 hook is skipped.
            Assert.Equal(new[] { "1>", "2>", "<2", "<1" }, Hook.Log);
        }

        [Fact]
        public void HookValueReplacesTheCall()
        {
            Assert.Equal(42, Resolve<ICalculator>().Multiply(2, 3));
        }

        [Fact]
        public void ThrowingHookIsLoggedAndCallErrorComesAfterTheAfterHooks()
        {
            // The DivideByZeroException keeps its stack trace from Calculator.Divide.
            Assert.Contains("Calculator.Divide(", Assert.Throws<DivideByZeroException>(() => Resolve<ICalculator>().Divide(1, 0)).StackTrace);
            // The failing hook's exception is logged once at Error under Hook's category and does
            // not replace the call's error.
            Assert.Equal(typeof(Hook).FullName, Assert.Single(_logs.GetSnapshot(), x => x.Level == LogLevel.Error).Category);
            // The order-1 hook runs fully, and the failing hook's Executed still adds "<0" last.
            Assert.Equal(new[] { "1>", "<1", "<0" }, Hook.Log);
        }

        [Fact]
        public void ActionRegistrationsReplaceIntercepted()
        {
            // An Autofac registration made in the action replaces the intercepted one and gives a
            // plain Calculator.
            Assert.IsType<Calculator>(Resolve<ICalculator>(x => x.RegisterType<Calculator>().As<ICalculator>()));
        }
    }
}
