/*
 * An ASP.NET Core app that serves a greeting for the "name" query value through IGreeter, whose
 * Greet is marked with LogAttribute. ConfigureServices registers Greeter scoped, then hands the
 * collection to AddInterceptor and returns the provider it builds. Each request resolves IGreeter
 * from that provider, so LogAttribute's hook logs the call.
 */
using Microsoft.AspNetCore;
using VelraTro.DynamicProxy;

namespace Example
{
    public class LogAttribute : InterceptorAttribute
    {
        public override void Executing(InterceptorContext context)
        {
            // Runs before Greet and logs the method name and its argument array under the
            // LogAttribute logger category.
            context.Factory.CreateLogger<LogAttribute>().LogInformation("{Method}({Arguments})", context.ServiceMethod.Name, context.Invocation.Arguments);
        }
    }

    public interface IGreeter
    {
        [Log]
        string Greet(string name);
    }

    public class Greeter : IGreeter
    {
        public string Greet(string name) => $"Hello, {name}!";
    }

    public class Startup
    {
        public IServiceProvider ConfigureServices(IServiceCollection services)
        {
            return services.AddScoped<IGreeter, Greeter>().AddInterceptor();
        }

        public void Configure(IApplicationBuilder app)
        {
            app.Run(x => x.Response.WriteAsync(x.RequestServices.GetService<IGreeter>().Greet(x.Request.Query["name"])));
        }

        public static void Main(string[] args)
        {
            WebHost.CreateDefaultBuilder(args).UseStartup<Startup>().Build().Run();
        }
    }
}
