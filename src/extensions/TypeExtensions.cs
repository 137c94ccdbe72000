namespace System
{
    public static class TypeExtensions
    {
        /// <summary>
        /// Whether the type implements or derives from <typeparamref name="T"/>.
        /// </summary>
        public static bool Implemented<T>(this Type type)
        {
            // Also true when type is T itself.
            return typeof(T).IsAssignableFrom(type);
        }
    }
}
