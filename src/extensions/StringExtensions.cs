namespace System
{
    public static class StringExtensions
    {
        /// <summary>
        /// The first <paramref name="length"/> characters.
        /// </summary>
        public static string Left(this string value, int length)
        {
            // Length must be between 0 and value.Length, else ArgumentOutOfRangeException.
            return value.Substring(0, length);
        }
    }
}
