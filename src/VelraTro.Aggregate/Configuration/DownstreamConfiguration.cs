/*
 * Holds the list of reroute entries as one configuration object.
 */
namespace VelraTro.Aggregate.Configuration
{
    public class DownstreamConfiguration
    {
        public IEnumerable<ReRoute> ReRoutes { get; set; }
    }
}
