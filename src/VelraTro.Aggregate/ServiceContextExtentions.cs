using System.Net.Http;
using VelraTro.Model;
using Microsoft.AspNetCore.Http;

namespace VelraTro.Aggregate
{
    /// <summary>
    /// Lets a service context call downstream routes through the registered AggregateContext.
    /// </summary>
    public static class ServiceContextExtentions
    {
        /// <summary>
        /// Sends the asynchronous.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="method">The method.</param>
        /// <param name="relativeUri">The relative URI.</param>
        /// <param name="parameter">The parameter.</param>
        /// <param name="type">The type.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns>
        /// Retrun.
        /// </returns>
        public static async Task<ApiResult> SendAsync(this IServiceContext context, HttpMethod method, string relativeUri, object parameter = null, Type type = null, CancellationToken cancellationToken = default)
        {
            // AggregateContext is resolved from the context on every call.
            return await context.GetRequiredService<AggregateContext>().SendAsync<ApiResult>(context, relativeUri, parameter, method, type, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Sends the asynchronous.
        /// </summary>
        /// <typeparam name="TResponse">The type of the response.</typeparam>
        /// <param name="context">The context.</param>
        /// <param name="method">The method.</param>
        /// <param name="relativeUri">The relative URI.</param>
        /// <param name="parameter">The parameter.</param>
        /// <param name="type">The type.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns>
        /// Retrun.
        /// </returns>
        public static async Task<ApiResult<TResponse>> SendAsync<TResponse>(this IServiceContext context, HttpMethod method, string relativeUri, object parameter = null, Type type = null, CancellationToken cancellationToken = default)
        {
            return await context.GetRequiredService<AggregateContext>().SendAsync<TResponse>(context, relativeUri, parameter, method, type, cancellationToken).ConfigureAwait(false);
        }
    }
}
