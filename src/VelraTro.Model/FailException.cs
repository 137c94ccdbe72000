namespace VelraTro.Model
{
    /// <summary>
    /// A failed call, with the error code and the requested URI.
    /// </summary>
    public class FailException : Exception
    {
        /// <summary>
        /// RequestUri stays null.
        /// </summary>
        public FailException(int errorCode, string message)
            : this(errorCode, message, null)
        {
        }

        /// <summary>
        /// With no code given, -1 is used, as in ApiResult.FailureResult.
        /// </summary>
        public FailException(string message, string requestUri)
            : this(-1, message, requestUri)
        {
        }

        public FailException(int errorCode, string message, string requestUri)
            : base(message)
        {
            ErrorCode = errorCode;
            RequestUri = requestUri;
        }

        public int ErrorCode { get; }

        public string RequestUri { get; }

        /// <summary>
        /// Shows the error code and the URI with the exception, as logs print it.
        /// </summary>
        public override string ToString()
        {
            // Appends the code and URI after the stack trace, so whatever prints the exception
            // shows them.
            return $"{base.ToString()}{Environment.NewLine}ErrorCode: {ErrorCode}, RequestUri: {RequestUri}";
        }
    }
}
