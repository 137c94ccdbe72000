/*
 * One downstream host, with its port (default 80) and election weight (default 1).
 */
namespace VelraTro.Aggregate
{
    public class DownstreamHostAndPort
    {
        public string Host { get; set; }

        public int Port { get; set; } = 80;

        public int Weight { get; set; } = 1;
    }
}
