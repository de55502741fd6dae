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
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public class Hook : InterceptorAttribute
    {
        public string Name { get; set; }
        public bool Stop { get; set; }
        public bool Fail { get; set; }
        public object Value { get; set; }

        public override void Executing(InterceptorContext context)
        {
            if (Fail)
            {
                throw new InvalidOperationException();
            }
            InterceptorTests.Log.Add(Name + ">");
            context.Cancel = Stop;
            if (Value != null)
            {
                context.ReturnValue = Value;
            }
        }

        public override void Executed(InterceptorContext context) => InterceptorTests.Log.Add("<" + Name);
    }

    public interface ICalculator
    {
        [Hook(Name = "a")]
        int Add(int x, int y);

        [Hook(Name = "c", Order = 3), Hook(Name = "a", Order = 1), Hook(Name = "b", Order = 2, Stop = true)]
        int Subtract(int x, int y);

        [Hook(Name = "a", Value = 42)]
        int Multiply(int x, int y);

        [Hook(Fail = true), Hook(Name = "a", Order = 1)]
        int Divide(int x, int y);
    }

    public class Calculator : ICalculator
    {
        public int Add(int x, int y) => x + y;
        public int Subtract(int x, int y) => x - y;
        public int Multiply(int x, int y) => x * y;
        public int Divide(int x, int y) => x / y;
    }

    public interface IPlain
    {
    }

    public class Plain : IPlain
    {
    }

    public class InterceptorTests
    {
        public static readonly List<string> Log = new List<string>();

        private readonly FakeLogCollector _logs = new FakeLogCollector();

        public InterceptorTests()
        {
            Log.Clear();
        }

        private T Resolve<T>(Action<ContainerBuilder> action = null)
        {
            var services = WebApplication.CreateBuilder().Services;
            services.AddLogging(x => x.AddProvider(new FakeLoggerProvider(_logs)));
            services.AddScoped<ICalculator, Calculator>().AddScoped<IPlain, Plain>();
            return (T)services.AddInterceptor(action).GetService(typeof(T));
        }

        [Fact]
        public void MarkedMethodRunsThroughHooksAndUnmarkedInterfaceStaysPlain()
        {
            Assert.Equal(3, Resolve<ICalculator>().Add(1, 2));
            Assert.Equal(new[] { "a>", "<a" }, Log);
            Assert.IsType<Plain>(Resolve<IPlain>());
        }

        [Fact]
        public void HooksRunInOrderAndCancelSkipsTheRest()
        {
            Assert.Equal(3, Resolve<ICalculator>().Subtract(5, 2));
            Assert.Equal(new[] { "a>", "b>", "<b", "<a" }, Log);
        }

        [Fact]
        public void HookValueReplacesTheCall()
        {
            Assert.Equal(42, Resolve<ICalculator>().Multiply(2, 3));
        }

        [Fact]
        public void ThrowingHookIsLoggedAndCallErrorComesAfterTheAfterHooks()
        {
            var ex = Assert.Throws<DivideByZeroException>(() => Resolve<ICalculator>().Divide(1, 0));
            Assert.Contains("Calculator.Divide(", ex.StackTrace);
            Assert.Equal(typeof(Hook).FullName, Assert.Single(_logs.GetSnapshot(), x => x.Level == LogLevel.Error).Category);
            Assert.Equal(new[] { "a>", "<a", "<" }, Log);
        }

        [Fact]
        public void ActionRegistrationsReplaceIntercepted()
        {
            var calculator = new Calculator();
            Assert.Same(calculator, Resolve<ICalculator>(x => x.RegisterInstance<ICalculator>(calculator)));
        }
    }
}
