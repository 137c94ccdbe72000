/*
 * Checks how ReRouteOptions.GetDownstreamUri turns a path into a downstream URI. A route is picked
 * either by UpstreamPathTemplate or by a ServiceName equal to the first path segment. The rest of
 * the path and the query are kept as they are. When a route lists several hosts, one is picked at
 * random by weight.
 */
using Xunit;

namespace VelraTro.Aggregate.Tests
{
    public class RouteTests
    {
        [Fact]
        public void FirstSegmentPicksTheRouteAndTheRestIsKept()
        {
            var options = new ReRouteOptions
            {
                Routes = new[]
                {
                    new ReRoute { UpstreamPathTemplate = "/orders/{everything}", Host = "orders.local", Port = 8080 },
                    new ReRoute { ServiceName = "users", Scheme = "https", Port = 443 },
                    new ReRoute { ServiceName = "one", Host = "ignored", DownstreamHostAndPorts = new[] { new DownstreamHostAndPort { Host = " d ", Port = 82 } } }
                }
            };

            Assert.Equal("http://orders.local:8080/api/1?x=2", options.GetDownstreamUri("/orders/api/1?x=2").AbsoluteUri);
            // With no Host set, the service name becomes the host; 443 is the default port for
            // https, so it does not appear in AbsoluteUri.
            Assert.Equal("https://users/api/me", options.GetDownstreamUri("users/api/me").AbsoluteUri);
            // DownstreamHostAndPorts takes precedence over Host, and " d " is trimmed to d.
            Assert.Equal("http://d:82/x", options.GetDownstreamUri("one/x").AbsoluteUri);
        }

        [Fact]
        public void HostsArePickedByWeight()
        {
            var options = new ReRouteOptions
            {
                Routes = new[]
                {
                    new ReRoute
                    {
                        ServiceName = "svc",
                        DownstreamHostAndPorts = new[]
                        {
                            new DownstreamHostAndPort { Host = "a", Weight = 0 },
                            new DownstreamHostAndPort { Host = "b", Port = 81 },
                            new DownstreamHostAndPort { Host = " ", Weight = 50 },
                            new DownstreamHostAndPort { Host = "c", Weight = 3 }
                        }
                    }
                }
            };

            // With 400 picks it is very unlikely that the random choice misses either host that
            // can be picked.
            var picks = Enumerable.Range(0, 400).Select(i => options.GetDownstreamUri("svc/x").Authority).ToList();

            // Weight 0 and a blank host are never picked, while b, which has no weight set, still
            // is.
            Assert.Equal(new[] { "b:81", "c" }, picks.Distinct().OrderBy(host => host));
            // The test expects c, with weight 3, to be picked more often than b with its default
            // weight.
            Assert.True(picks.Count(host => host == "c") > picks.Count(host => host == "b"));
        }
    }
}
