using Microsoft.AspNetCore.Http;

namespace VelraTro.Model
{
    /// <summary>
    /// The context of the current call: the request's headers and the services.
    /// </summary>
    public interface IServiceContext
    {
        /// <summary>
        /// In ServiceContext this is an empty set when no request is current.
        /// </summary>
        IHeaderDictionary RequestHeaders { get; }

        T GetRequiredService<T>();
    }
}
