namespace System
{
    public static class ObjectExtensions
    {
        /// <summary>
        /// Converts the value to <typeparamref name="T"/>.
        /// </summary>
        public static T ChangeType<T>(this object value)
        {
            // Needs an IConvertible value unless it already is T; null fails for value types.
            return (T)Convert.ChangeType(value, typeof(T));
        }
    }
}
