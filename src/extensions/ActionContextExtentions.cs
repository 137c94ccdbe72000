/*
 * Extension methods let a controller send a downstream request without resolving services itself.
 * Each one pulls IServiceContext and AggregateContext from the current request's services and
 * hands the call to AggregateContext.SendAsync, adding the controller's type. The two overloads
 * differ only in the type argument they pass.
 */
using VelraTro.Aggregate;
using VelraTro.Model;
using Microsoft.AspNetCore.Http;
using System.Net.Http;
using System.Threading.Tasks;

namespace Microsoft.AspNetCore.Mvc
{
    public static class ActionContextExtentions
    {
        public static async Task<ApiResult> SendAsync(this ControllerContext context, HttpMethod method, string relativeUri, object parameter = null)
        {
            var serviceCtx = context.HttpContext.GetRequiredService<IServiceContext>();
            var aggregateCtx = context.HttpContext.GetRequiredService<AggregateContext>();
            // The last argument is the controller class that declares the action.
            // ConfigureAwait(false) lets the rest run without the captured synchronization
            // context.
            return await aggregateCtx.SendAsync<ApiResult>(serviceCtx, relativeUri, parameter, method, context.ActionDescriptor.ControllerTypeInfo.AsType()).ConfigureAwait(false);
        }

        public static async Task<ApiResult<TResponse>> SendAsync<TResponse>(this ControllerContext context, HttpMethod method, string relativeUri, object parameter = null)
        {
            var serviceCtx = context.HttpContext.GetRequiredService<IServiceContext>();
            var aggregateCtx = context.HttpContext.GetRequiredService<AggregateContext>();
            // Here TResponse is passed straight through, so the result carries the caller's
            // response type.
            return await aggregateCtx.SendAsync<TResponse>(serviceCtx, relativeUri, parameter, method, context.ActionDescriptor.ControllerTypeInfo.AsType()).ConfigureAwait(false);
        }
    }
}
