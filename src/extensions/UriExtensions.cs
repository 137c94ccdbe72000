/*
 * Appends an object's public properties to a URI as query-string pairs.
 */
using Microsoft.AspNetCore.WebUtilities;

namespace System
{
    public static class UriExtensions
    {
        /// <summary>
        /// Adds the parameter's public properties as query-string pairs.
        /// </summary>
        public static Uri AddQueryString(this Uri uri, object parameter)
        {
            // Names keep their declared casing, so new { id = 5 } adds id=5.
            var query = parameter.GetType().GetProperties()
                .Select(property => new KeyValuePair<string, string>(property.Name, property.GetValue(parameter)?.ToString()));
            // QueryHelpers encodes each value, so "a b" becomes a%20b, and it joins with & when
            // the URI already has a query.
            return new Uri(QueryHelpers.AddQueryString(uri.AbsoluteUri, query));
        }
    }
}
