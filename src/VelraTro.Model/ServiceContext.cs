using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

namespace VelraTro.Model
{
    /// <summary>
    /// The service context: headers of the current request, services of the scope it was made in.
    /// </summary>
    public class ServiceContext : IServiceContext
    {
        private readonly IServiceProvider _services;

        public ServiceContext(IHttpContextAccessor httpContextAccessor, IServiceProvider services)
        {
            // Headers are taken once, at construction. With no current HttpContext an empty
            // dictionary is used instead, so callers never get null.
            RequestHeaders = httpContextAccessor.HttpContext?.Request.Headers ?? new HeaderDictionary();
            _services = services;
        }

        public IHeaderDictionary RequestHeaders { get; }

        public T GetRequiredService<T>()
        {
            // Throws when T is not registered.
            return _services.GetRequiredService<T>();
        }
    }
}
