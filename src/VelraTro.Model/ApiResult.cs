/*
 * Wraps a downstream reply as an error code, a message and parameter errors. Any error code other
 * than zero counts as a failure. FailureResult builds failed results that carry code -1.
 */
namespace VelraTro.Model
{
    /// <summary>
    /// The api result.
    /// </summary>
    public class ApiResult
    {
        /// <summary>
        /// 错误码，0 为成功
        /// </summary>
        public int ErrorCode { get; set; }

        public string Message { get; set; }

        /// <summary>
        /// 参数错误，按下游返回的内容原样保留
        /// </summary>
        public object ParamErrors { get; set; }

        public bool IsSuccessful => ErrorCode == 0;

        public static ApiResult FailureResult()
        {
            return new ApiResult { ErrorCode = -1 };
        }

        public static ApiResult<T> FailureResult<T>()
        {
            return new ApiResult<T> { ErrorCode = -1 };
        }
    }
}
