/*
 * Holds the configured routes and maps an upstream path to an absolute downstream URI. The first
 * path segment picks a route through a cached lookup, and the rest of the path is joined to a base
 * URI built from that route's hosts. When a route has several usable hosts, one is drawn at random
 * in proportion to its Weight. Value returns the instance itself, so it serves as its own IOptions
 * accessor.
 */
using System.Collections.Concurrent;
using System.Linq;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;

namespace VelraTro.Aggregate
{
    /// <summary>
    /// The re route options.
    /// </summary>
    public class ReRouteOptions : IOptions<ReRouteOptions>
    {
        private IEnumerable<ReRoute> _routes;
        /// <summary>
        /// Per-key lookup cache: a key's result, including null for no match, is stored on first
        /// lookup and is not affected by later changes to Routes.
        /// </summary>
        private ConcurrentDictionary<string, ReRoute> _currentReRoutes;
        private readonly WeightFilter<Uri> _weightFilter;

        /// <summary>
        /// Initializes a new instance of the <see cref="ReRouteOptions"/> class.
        /// </summary>
        public ReRouteOptions()
        {
            _weightFilter = new WeightFilter<Uri>();
        }

        /// <summary>
        /// 路由
        /// </summary>
        public IEnumerable<ReRoute> Routes
        {
            get
            {
                // A null list and an empty list both count as not configured, and the getter
                // throws.
                if (_routes != null && _routes.Count() > 0)
                {
                    return _routes;
                }

                throw new Exception("未配置下游微服务数据");
            }
            set
            {
                _routes = value;
            }
        }

        /// <summary>
        /// Gets the value.
        /// </summary>
        /// <value>
        /// The value.
        /// </value>
        public virtual ReRouteOptions Value => this;

        /// <summary>
        /// Gets the downstream URI.
        /// </summary>
        /// <param name="upstreamPath">The upstream path.</param>
        /// <returns>
        /// Retrun.
        /// </returns>
        public Uri GetDownstreamUri(string upstreamPath)
        {
            upstreamPath = upstreamPath.TrimStart('/');
            ReRoute downstreamRoute = GetRoute(upstreamPath);
            // Example: "/order/api/list" becomes "order/api/list", and IndexOf('/') is 5, so
            // subPath is "/api/list". Because subPath starts with a slash, the Uri constructor
            // resolves it against the root of the base URI.
            string subPath = upstreamPath.Remove(0, upstreamPath.IndexOf('/'));
            return new Uri(GetDownstreamUri(downstreamRoute), subPath);
        }

        /// <summary>
        /// Gets the route.
        /// </summary>
        /// <param name="upstreamPath">The upstream path.</param>
        /// <returns>
        /// Retrun.
        /// </returns>
        private ReRoute GetRoute(string upstreamPath)
        {
            if (_currentReRoutes == null)
            {
                _currentReRoutes = new ConcurrentDictionary<string, ReRoute>();
            }

            upstreamPath = upstreamPath.TrimStart('/');
            // For "order/api/list" the first slash is at 5, so 6 is passed to Left, and slashes
            // are trimmed from the result to form the key.
            var key = upstreamPath.Left(upstreamPath.IndexOf('/') + 1).Trim('/');

            return _currentReRoutes.GetOrAdd(key, (k) =>
            {
                // Routes is read only for a missing key, so an empty route list throws here. The
                // first route wins if its trimmed UpstreamPathTemplate starts with the key or its
                // ServiceName equals the key, case ignored.
                return Routes
                    .FirstOrDefault(item =>
                    (!string.IsNullOrWhiteSpace(item.UpstreamPathTemplate) && item.UpstreamPathTemplate.TrimStart('/').StartsWith(k, StringComparison.OrdinalIgnoreCase)) ||
                    (!string.IsNullOrWhiteSpace(item.ServiceName) && item.ServiceName.Equals(k, StringComparison.OrdinalIgnoreCase)));
            });
        }

        /// <summary>
        /// Gets the downstream URI.
        /// </summary>
        /// <param name="downstreamRoute">The downstrea route.</param>
        /// <returns>
        /// Return.
        /// </returns>
        private Uri GetDownstreamUri(ReRoute downstreamRoute)
        {
            IEnumerable<DownstreamHostAndPort> downstreamHostAndPorts = null;
            if (downstreamRoute.DownstreamHostAndPorts != null)
            {
                downstreamHostAndPorts = downstreamRoute.DownstreamHostAndPorts.Where(item => item != null && !string.IsNullOrWhiteSpace(item.Host));
            }

            // Null entries and entries with a blank Host are dropped first. Only when none remain
            // does the route's Host, or else its ServiceName, serve as the target.
            if (downstreamHostAndPorts != null && downstreamHostAndPorts.Count() > 0)
            {
                IEnumerable<WeightFilter<Uri>.WeightSource> weightSources;
                if (downstreamHostAndPorts.Count() > 1)
                {
                    weightSources = downstreamHostAndPorts.Select(hostAndPort => new WeightFilter<Uri>.WeightSource
                    {
                        Source = new UriBuilder(downstreamRoute.Scheme, hostAndPort.Host.Trim(), hostAndPort.Port).Uri,
                        Weight = hostAndPort.Weight
                    });

                    // Example with weights 1 and 3: Elect draws from 1 to 4, where 1 selects the
                    // first host and 2 to 4 the second, so the second gets about three calls in
                    // four.
                    return _weightFilter.Elect(weightSources).Source;
                }
                else
                {
                    var hostAndPort = downstreamHostAndPorts.FirstOrDefault();
                    return new UriBuilder(downstreamRoute.Scheme, hostAndPort.Host.Trim(), hostAndPort.Port).Uri;
                }
            }
            else
            {
                var uriBuilder = new UriBuilder(downstreamRoute.Scheme,
                    !string.IsNullOrWhiteSpace(downstreamRoute.Host) ? downstreamRoute.Host.Trim() : downstreamRoute.ServiceName.Trim(),
                    downstreamRoute.Port);
                return uriBuilder.Uri;
            }
        }
    }
}
