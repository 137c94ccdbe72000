/*
 * One route, matched by an upstream template prefix or a service name and resolved to weighted
 * hosts or a single host.
 */
namespace VelraTro.Aggregate
{
    public class ReRoute
    {
        public string Title { get; set; }

        public string UpstreamPathTemplate { get; set; }

        public string ServiceName { get; set; }

        public IEnumerable<DownstreamHostAndPort> DownstreamHostAndPorts { get; set; }

        public string Host { get; set; }

        public string Scheme { get; set; } = "http";

        public int Port { get; set; } = 80;
    }
}
