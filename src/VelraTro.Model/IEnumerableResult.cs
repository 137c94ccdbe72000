namespace VelraTro.Model
{
    /// <summary>
    /// A reply holding a list: <c>data.items</c>.
    /// </summary>
    /// <typeparam name="T">The type of the list.</typeparam>
    public class IEnumerableResult<T>
    {
        /// <summary>
        /// T is the whole list type, such as List&lt;string&gt;, not the element type.
        /// </summary>
        public T Items { get; set; }
    }
}
