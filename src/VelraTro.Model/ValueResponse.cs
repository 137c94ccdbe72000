namespace VelraTro.Model
{
    /// <summary>
    /// A reply holding one value: <c>data.value</c>.
    /// </summary>
    /// <typeparam name="T">The type of the value.</typeparam>
    public class ValueResponse<T>
    {
        /// <summary>
        /// Holds data of the form {value: ...}; data {value: 2} gives Value 2.
        /// </summary>
        public T Value { get; set; }
    }
}
