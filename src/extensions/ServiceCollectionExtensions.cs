using VelraTro.Aggregate;
using VelraTro.Aggregate.Configuration;
using Polly;
using System;
using System.Linq;
using System.Net;
using System.Net.Http;

namespace Microsoft.Extensions.DependencyInjection
{
    public static class ServiceCollectionExtensions
    {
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
            services.Configure(setupAction);

            var policy = Policy
                .Handle<HttpRequestException>()
                .OrResult<HttpResponseMessage>(response => httpStatusCodesWorthRetrying.Contains(response.StatusCode))
                .WaitAndRetryAsync(3, t => TimeSpan.FromMilliseconds(10));
            services.AddHttpClient("Aggregate").AddPolicyHandler(policy);

            services.AddScoped<AggregateContext>();

            return services;
        }
    }
}
