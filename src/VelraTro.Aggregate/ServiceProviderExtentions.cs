using System.Net.Http;
using VelraTro.Model;
using Microsoft.Extensions.DependencyInjection;

namespace VelraTro.Aggregate
{
    /// <summary>
    /// Lets code holding only a service provider call downstream routes.
    /// </summary>
    public static class ServiceProviderExtentions
    {
        /// <summary>
        /// Sends the asynchronous.
        /// </summary>
        /// <param name="service">The service.</param>
        /// <param name="method">The method.</param>
        /// <param name="relativeUri">The relative URI.</param>
        /// <param name="parameter">The parameter.</param>
        /// <param name="type">The type.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns>
        /// Retrun.
        /// </returns>
        public static async Task<ApiResult> SendAsync(this IServiceProvider service, HttpMethod method, string relativeUri, object parameter = null, Type type = null, CancellationToken cancellationToken = default)
        {
            // Both services must be registered in this provider's scope, or GetRequiredService
            // throws InvalidOperationException.
            var aggregateContext = service.GetRequiredService<AggregateContext>();
            var serviceContext = service.GetRequiredService<IServiceContext>();

            // The resolved IServiceContext supplies the headers forwarded downstream.
            return await aggregateContext.SendAsync<ApiResult>(serviceContext, relativeUri, parameter, method, type, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Sends the asynchronous.
        /// </summary>
        /// <typeparam name="TResponse">The type of the response.</typeparam>
        /// <param name="service">The service.</param>
        /// <param name="method">The method.</param>
        /// <param name="relativeUri">The relative URI.</param>
        /// <param name="parameter">The parameter.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns>
        /// Retrun.
        /// </returns>
        public static async Task<ApiResult<TResponse>> SendAsync<TResponse>(this IServiceProvider service, HttpMethod method, string relativeUri, object parameter = null, Type type = null, CancellationToken cancellationToken = default)
        {
            // Same resolution as the non-generic overload.
            AggregateContext aggregateContext = service.GetRequiredService<AggregateContext>();
            IServiceContext serviceContext = service.GetRequiredService<IServiceContext>();

            // The type argument is not used in choosing the route.
            return await aggregateContext.SendAsync<TResponse>(serviceContext, relativeUri, parameter, method, type, cancellationToken).ConfigureAwait(false);
        }
    }
}
