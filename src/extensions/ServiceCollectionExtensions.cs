/*
 * Startup registration for the aggregate feature. The downstream route list is read from the
 * IConfiguration already in the service collection, so that must be registered before AddAggregate
 * is called. The routes are copied into ReRouteOptions. A named HttpClient with a retry policy is
 * registered, along with per-request AggregateContext and IServiceContext.
 */
using VelraTro.Aggregate;
using VelraTro.Aggregate.Configuration;
using VelraTro.Model;
using Microsoft.Extensions.Configuration;
using Polly;
using System;
using System.Linq;
using System.Net;
using System.Net.Http;

namespace Microsoft.Extensions.DependencyInjection
{
    public static class ServiceCollectionExtensions
    {
        /// <summary>
        /// 404 is retried along with timeouts and server errors.
        /// </summary>
        private static readonly HttpStatusCode[] httpStatusCodesWorthRetrying = {
            HttpStatusCode.NotFound, // 404
            HttpStatusCode.RequestTimeout, // 408
            HttpStatusCode.InternalServerError, // 500
            HttpStatusCode.BadGateway, // 502
            HttpStatusCode.ServiceUnavailable, // 503
            HttpStatusCode.GatewayTimeout // 504
        };

        public static IServiceCollection AddAggregate(this IServiceCollection services)
        {
            var config = services.GetConfigObject<DownstreamConfiguration>();
            // Startup stops when the section is missing or lists no routes.
            if (config == null || config.ReRoutes == null || config.ReRoutes.Count() == 0) { throw new Exception("未配置下游访问信息"); }
            return services.AddAggregate(options =>
            {
                options.Routes = config.ReRoutes;
            });
        }

        private static IServiceCollection AddAggregate(this IServiceCollection services, Action<ReRouteOptions> setupAction)
        {
            if (services == null)
            {
                throw new ArgumentNullException("services");
            }

            if (setupAction == null)
            {
                throw new ArgumentNullException("setupAction");
            }

            services.AddOptions();
            // Configure only records the delegate. The route list is copied into ReRouteOptions
            // when the options are first resolved.
            services.Configure(setupAction);

            // The request is retried after an HttpRequestException or a listed status. It waits 10
            // ms between tries, with 3 retries, so there are at most 4 attempts.
            var policy = Policy
                .Handle<HttpRequestException>()
                .OrResult<HttpResponseMessage>(response => httpStatusCodesWorthRetrying.Contains(response.StatusCode))
                .WaitAndRetryAsync(3, t => TimeSpan.FromMilliseconds(10));
            // The policy applies only to clients created under the name "Aggregate".
            services.AddHttpClient("Aggregate").AddPolicyHandler(policy);

            services.AddScoped<AggregateContext>();
            services.AddHttpContextAccessor();
            services.AddScoped<IServiceContext, ServiceContext>();

            return services;
        }

        /// <summary>
        /// Binds the configuration section named after <typeparamref name="T"/> from the IConfiguration registered in the services.
        /// </summary>
        public static T GetConfigObject<T>(this IServiceCollection services)
        {
            // LastOrDefault takes the most recent registration, the same one the container would
            // resolve.
            var descriptor = services.LastOrDefault(item => item.ServiceType == typeof(IConfiguration));
            // A factory registration is invoked with a null provider, so it works only if the
            // factory ignores its argument. A type-only registration yields null.
            var configuration = (IConfiguration)(descriptor?.ImplementationInstance ?? descriptor?.ImplementationFactory?.Invoke(null));
            // The section name is the type's simple name, for example "DownstreamConfiguration".
            return configuration == null ? default : configuration.GetSection(typeof(T).Name).Get<T>();
        }
    }
}
