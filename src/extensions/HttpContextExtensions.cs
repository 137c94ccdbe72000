using Microsoft.Extensions.DependencyInjection;

namespace Microsoft.AspNetCore.Http
{
    public static class HttpContextExtensions
    {
        /// <summary>
        /// Gets the service from the request's services.
        /// </summary>
        public static T GetRequiredService<T>(this HttpContext context)
        {
            // Throws when T is not registered in the request's scope.
            return context.RequestServices.GetRequiredService<T>();
        }
    }
}
