using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace VelraTro.Aggregate
{
    /// <summary>
    /// The aggregate context: logging.
    /// </summary>
    public partial class AggregateContext
    {
        /// <summary>
        /// Logs a failed request at error level.
        /// </summary>
        /// <param name="request">The request.</param>
        /// <param name="exception">The exception.</param>
        /// <param name="parameter">The parameter.</param>
        /// <param name="response">The response.</param>
        private void LogError(HttpRequestMessage request, Exception exception, object parameter, string response)
        {
            // The parameter is logged as camelCase JSON and the response as raw text; a null
            // RequestUri logs a null Uri instead of throwing.
            _logger.LogError(exception, "请求失败 Method:{Method} Uri:{Uri} Parameter:{Parameter} Response:{Response}",
                request.Method, request.RequestUri?.AbsoluteUri, JsonConvert.SerializeObject(parameter, Json.Constant.WebApiSerializerSettings), response);
        }
    }
}
