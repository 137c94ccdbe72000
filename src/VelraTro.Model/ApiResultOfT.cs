namespace VelraTro.Model
{
    /// <summary>
    /// The api result with data.
    /// </summary>
    /// <typeparam name="T">The type of the data.</typeparam>
    public class ApiResult<T> : ApiResult
    {
        /// <summary>
        /// Left at its default (null or 0) in results from FailureResult&lt;T&gt;.
        /// </summary>
        public T Data { get; set; }
    }
}
