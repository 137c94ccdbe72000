/*
 * Forwards a call from the current service context to a downstream service over HTTP and turns the
 * JSON reply into an ApiResult. Both SendAsync overloads leave the transport to HandlerRequest.
 * HandlerRequest resolves the downstream URI through ReRouteOptions, copies the incoming headers,
 * sends the request with the "Aggregate" client and hands the reply content to a callback from the
 * caller. That callback deserializes the body, records the request URI and logs an unsuccessful
 * result, and the caller throws FailException for it once HandlerRequest returns. One JSON
 * formatter, kept in static fields shared by every instance, writes request bodies and reads
 * replies.
 */
using System.Net.Http;
using System.Net.Http.Formatting;
using VelraTro.Model;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Primitives;

namespace VelraTro.Aggregate
{
    /// <summary>
    /// The aggregate context.
    /// </summary>
    public partial class AggregateContext
    {
        /// <summary>
        /// Route table and host source; its GetDownstreamUri turns an upstream path into the
        /// absolute downstream URI.
        /// </summary>
        private readonly ReRouteOptions _options;
        private readonly ILoggerFactory _loggerFactory;
        private readonly IHttpClientFactory _httpClientFactory;
        private readonly ILogger _logger;

        /// <summary>
        /// Lower-case names of incoming headers that MapHeaders leaves out, so the outgoing Host
        /// comes from the downstream URI rather than from the caller.
        /// </summary>
        private readonly string[] _unsupportedHeaders = new string[] { "host" };
        /// <summary>
        /// Static, so the formatter and the list built around it are created on first use and
        /// shared by all instances.
        /// </summary>
        private static MediaTypeFormatter _mediaType;
        private static IEnumerable<MediaTypeFormatter> _formatters;

        /// <summary>
        /// Initializes a new instance of the <see cref="AggregateContext"/> class.
        /// </summary>
        /// <param name="optionsAccessor">The options accessor.</param>
        /// <param name="httpClientFactory">The HTTP client factory.</param>
        /// <param name="loggerFactory">The logger factory.</param>
        public AggregateContext(IOptions<ReRouteOptions> optionsAccessor, IHttpClientFactory httpClientFactory, ILoggerFactory loggerFactory)
        {
            _options = optionsAccessor?.Value;
            _httpClientFactory = httpClientFactory;
            _loggerFactory = loggerFactory;
            _logger = _loggerFactory.CreateLogger<AggregateContext>();
        }

        /// <summary>
        /// Sends the request asynchronous.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="upstreamUrlPath">The upstream URL path.</param>
        /// <param name="parameter">The parameter.</param>
        /// <param name="method">The method.</param>
        /// <param name="type">The type.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns>
        /// Returns contines.
        /// </returns>
        public async Task<ApiResult> SendAsync(IServiceContext context, string upstreamUrlPath, object parameter, HttpMethod method, Type type = null, CancellationToken cancellationToken = default)
        {
            // Starts as a failure and is replaced inside the callback, so if the body deserializes
            // to null the method returns null without throwing.
            ApiResult result = ApiResult.FailureResult();
            Uri requestUri = null;

            // The callback runs only after a success status code, and HandlerRequest wraps
            // anything it throws into FailException.
            await HandlerRequest(context, upstreamUrlPath, parameter, method, async (request, content) =>
           {
               result = await content.ReadAsAsync<ApiResult>(MediaTypeFormatters, cancellationToken).ConfigureAwait(false);

               // Captured so the FailException below can name the URI, since the request object
               // exists only inside HandlerRequest.
               requestUri = request.RequestUri;
               // The unsuccessful result is logged here with the live request and parameter, and
               // the throw waits until HandlerRequest has returned.
               if (result != null && !result.IsSuccessful)
               {
                   LogError(request, new FailException(result.ErrorCode, result.Message), parameter, null);
               }
           }, cancellationToken: cancellationToken).ConfigureAwait(false);

            // Thrown outside HandlerRequest, so it reaches the caller with its error code intact
            // instead of being rewrapped by HandlerRequest's catch blocks.
            if (result != null && !result.IsSuccessful)
            {
                throw new FailException(result.ErrorCode, result.Message, requestUri?.AbsoluteUri);
            }

            return result;
        }

        /// <summary>
        /// Sends the request asynchronous.
        /// </summary>
        /// <typeparam name="TResponse">The type of the response.</typeparam>
        /// <param name="context">The context.</param>
        /// <param name="upstreamUrlPath">The upstream URL path.</param>
        /// <param name="parameter">The parameter.</param>
        /// <param name="method">The method.</param>
        /// <param name="type">The type.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns>
        /// Return contines.
        /// </returns>
        public async Task<ApiResult<TResponse>> SendAsync<TResponse>(IServiceContext context, string upstreamUrlPath, object parameter, HttpMethod method, Type type = null, CancellationToken cancellationToken = default)
        {
            var result = ApiResult.FailureResult<TResponse>();
            Uri requestUri = null;

            await HandlerRequest(context, upstreamUrlPath, parameter, method, async (request, content) =>
           {
               var t = typeof(TResponse);

               // Scalars arrive wrapped in a ValueResponse whose Value becomes Data. String is
               // tested here, before the IEnumerable branch, because string also implements
               // IEnumerable. Example: with TResponse int the body is read as
               // ApiResult<ValueResponse<int>>, and Data becomes Data.Value, or 0 when Data is
               // null.
               if (t.IsValueType || t == typeof(string) || t == typeof(DateTime) || t == typeof(DateTimeOffset) || t == typeof(TimeSpan))
               {
                   var response = await content.ReadAsAsync<ApiResult<ValueResponse<TResponse>>>(MediaTypeFormatters, cancellationToken).ConfigureAwait(false);

                   if (response != null)
                   {
                       result = new ApiResult<TResponse>()
                       {
                           ErrorCode = response.ErrorCode,
                           Data = response.Data != null ? response.Data.Value : default,
                           Message = response.Message,
                           ParamErrors = response.ParamErrors
                       };
                   }
               }
               else if (t == typeof(Exists))
               {
                   // An Exists reply is read as a boolean value and converted through Exists.Get
                   // with two fixed messages, only when the response is successful; otherwise Data
                   // stays default.
                   var response = await content.ReadAsAsync<ApiResult<ValueResponse<bool>>>(MediaTypeFormatters, cancellationToken).ConfigureAwait(false);

                   if (response != null)
                   {
                       result = new ApiResult<TResponse>()
                       {
                           ErrorCode = response.ErrorCode,
                           Data = response.IsSuccessful && response.Data != null ? Exists.Get(response.Data.Value, "已存在", "不存在").ChangeType<TResponse>() : default,
                           Message = response.Message,
                           ParamErrors = response.ParamErrors
                       };
                   }
               }
               else if (t.Implemented<System.Collections.IEnumerable>())
               {
                   // Collection types are read as an IEnumerableResult, and only its Items are
                   // kept as Data.
                   var response = await content.ReadAsAsync<ApiResult<IEnumerableResult<TResponse>>>(MediaTypeFormatters, cancellationToken).ConfigureAwait(false);

                   if (response != null)
                   {
                       result = new ApiResult<TResponse>()
                       {
                           ErrorCode = response.ErrorCode,
                           Data = response.Data != null ? response.Data.Items : default,
                           Message = response.Message,
                           ParamErrors = response.ParamErrors
                       };
                   }
               }
               else
               {
                   result = await content.ReadAsAsync<ApiResult<TResponse>>(MediaTypeFormatters, cancellationToken).ConfigureAwait(false);
               }


               requestUri = request.RequestUri;
               if (result != null && !result.IsSuccessful)
               {
                   LogError(request, new FailException(result.ErrorCode, result.Message), parameter, null);
               }

           }, cancellationToken: cancellationToken).ConfigureAwait(false);

            // Same rule as the non-generic overload: a null result is returned as is, and an
            // unsuccessful one becomes FailException with its code, message and request URI.
            if (result != null && !result.IsSuccessful)
            {
                throw new FailException(result.ErrorCode, result.Message, requestUri?.AbsoluteUri);
            }

            return result;
        }

        /// <summary>
        /// Handlers the request.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="upstreamUrlPath">The upstream URL path.</param>
        /// <param name="parameter">The parameter.</param>
        /// <param name="method">The method.</param>
        /// <param name="readResponse">The read response.</param>
        /// <param name="type">The type.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns>
        /// Return results.
        /// </returns>
        /// <exception cref="FailException">
        /// 请求失败，请重试 - request.RequestUri.AbsoluteUri
        /// or.
        /// </exception>
        /// <exception cref="Exception">
        /// cex.Message.
        /// </exception>
        private async Task HandlerRequest(IServiceContext context, string upstreamUrlPath, object parameter, HttpMethod method, Func<HttpRequestMessage, HttpContent, Task> readResponse, Type type = null, CancellationToken cancellationToken = default)
        {
            var client = _httpClientFactory.CreateClient("Aggregate");
            var uri = _options.GetDownstreamUri(upstreamUrlPath);

            // For any method other than POST and PUT, the URI returned by AddQueryString for the
            // parameter replaces the route URI.
            if (parameter != null && method != HttpMethod.Post && method != HttpMethod.Put)
            {
                uri = uri.AddQueryString(parameter);
                _logger.LogInformation("Uri:" + uri.AbsoluteUri);
            }

            using (var request = new HttpRequestMessage(method, uri))
            {
                MapHeaders(context, request);

                // A non-null parameter is also set as the JSON body whatever the method,
                // serialized with its runtime type.
                if (parameter != null)
                {
                    request.Content = new ObjectContent(parameter.GetType(), parameter, MediaType);
                }

                try
                {
                    // Disposing the response releases its content, so readResponse is awaited
                    // inside this block to finish reading first.
                    using (var message = await client.SendAsync(request, cancellationToken).ConfigureAwait(false))
                    {
                        // HTTP 响应代码处理
                        message.EnsureSuccessStatusCode();
                        // Reached only for 2xx replies, because EnsureSuccessStatusCode throws
                        // HttpRequestException otherwise.
                        await readResponse(request, message.Content).ConfigureAwait(false);
                    }
                }
                catch (HttpRequestException hex)
                {
                    // Transport and status failures are logged with the request and parameter,
                    // then replaced by a FailException with a fixed message and the request URI.
                    LogError(request, hex, parameter, null);
                    throw new FailException("请求失败，请重试", request.RequestUri.AbsoluteUri);
                }
                catch (Exception cex)
                {
                    // An exception whose type is named AspectInvocationException is unwrapped one
                    // level, so the message comes from its inner exception.
                    if (cex.GetType().Name.Equals("AspectInvocationException"))
                    {
                        cex = cex.InnerException;
                    }

                    // Every other exception, including deserialization errors and cancellation,
                    // leaves as a FailException with the original message and the request URI and
                    // is not logged here.
                    throw new FailException(cex.Message, request.RequestUri.AbsoluteUri);
                }
            }
        }

        private void MapHeaders(IServiceContext context, HttpRequestMessage requestMessage)
        {
            foreach (var header in context.RequestHeaders)
            {
                if (IsSupportedHeader(header))
                {
                    // TryAddWithoutValidation skips format checks and returns false rather than
                    // throwing for content-header names such as Content-Type, so those are not
                    // copied.
                    requestMessage.Headers.TryAddWithoutValidation(header.Key, header.Value.ToArray());
                }
            }
        }

        private bool IsSupportedHeader(KeyValuePair<string, StringValues> header)
        {
            // Lower-casing the key makes the check case-insensitive, so Host and HOST are both
            // excluded.
            return !_unsupportedHeaders.Contains(header.Key.ToLower());
        }

        /// <summary>
        /// Gets the type of the media.
        /// </summary>
        /// <value>
        /// The type of the media.
        /// </value>
        private MediaTypeFormatter MediaType
        {
            get
            {
                // Built on first access with the serializer settings from
                // Json.Constant.WebApiSerializerSettings.
                if (_mediaType == null)
                {
                    _mediaType = new JsonMediaTypeFormatter()
                    {
                        SerializerSettings = Json.Constant.WebApiSerializerSettings
                    };
                }

                return _mediaType;
            }
        }

        /// <summary>
        /// Gets the media type formatters.
        /// </summary>
        /// <value>
        /// The media type formatters.
        /// </value>
        private IEnumerable<MediaTypeFormatter> MediaTypeFormatters
        {
            get
            {
                // The reader list holds only the JSON formatter, so replies are read with the same
                // settings used for request bodies.
                if (_formatters == null || _formatters.Count() == 0)
                {
                    _formatters = new List<MediaTypeFormatter>() { MediaType };
                }

                return _formatters;
            }
        }
    }
}
