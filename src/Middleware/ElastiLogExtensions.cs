/*
 * Wires request logging into an ASP.NET Core app in two steps that must both run. AddElastiLog
 * registers a named HttpClient, the shared singletons (data service, sender, factory, middleware)
 * and one options object built at registration time. UseElastiLog then adds a logger provider
 * built on the root service provider and puts the middleware into the pipeline. The middleware and
 * the ElastiLog proxy share the factory, which holds the current request's logger instance.
 */
using System;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using System.Net.Http;
using System.Net.Security;

namespace ElastiLog.Middleware;

public static class ElastiLogExtensions
{
        public static void AddElastiLog(this IServiceCollection services, Action<ElastiLogOptions> config = null)
        {
            //The Elastic certificate must pass validation; a self-signed one must be trusted by the machine
            services.AddHttpClient("ElastiLog").ConfigurePrimaryHttpMessageHandler(() =>
            {
                // The callback returns true only when sslPolicyErrors is None, so a name mismatch
                // or chain error fails the TLS handshake.
                return new SocketsHttpHandler
                {
                    SslOptions =
                    {
                        RemoteCertificateValidationCallback = (sender, certificate, chain, sslPolicyErrors) => sslPolicyErrors == SslPolicyErrors.None
                    }
                }; 
            });
            
            services.AddHttpContextAccessor();
            services.AddSingleton<HttpDataService>();
            services.AddSingleton<ElastiLogSender>();
            services.AddSingleton<ElastiLogFactory>();
            services.AddSingleton<ElastiLogMiddleware>();
            services.AddTransient<StandaloneElastiLogScope>();
            // Consumers injecting ElastiLog get one ElastiLogProxy over the factory whose current
            // instance the middleware sets per request.
            services.AddSingleton<ElastiLog>(sp =>
            {
                var factory = sp.GetRequiredService<ElastiLogFactory>();
                return new ElastiLogProxy(factory); 
            });

            // Config runs once, here; a null config leaves the field defaults.
            var options = new ElastiLogOptions();
            config?.Invoke(options);
            services.AddSingleton(options);            
        }
        
        public static IApplicationBuilder UseElastiLog(this IApplicationBuilder app)
        {
            //No new context yet. app.ApplicationServices is the root service provider.
            app.ApplicationServices.GetRequiredService<Microsoft.Extensions.Logging.ILoggerFactory>()            
                  .AddProvider(new LoggerProvider(app.ApplicationServices));
            
            // Only requests that reach this point in the pipeline get logged, so call order
            // matters.
            app.UseMiddleware<ElastiLogMiddleware>();

            return app;
        }
}
