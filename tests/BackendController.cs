/*
 * Calls the downstream service "svc" through all three SendAsync entry points. It joins the echoed
 * text, both counts and the exists message into one pipe-separated string, which EntryPointTests
 * takes apart.
 */
using Microsoft.AspNetCore.Mvc;
using VelraTro.Model;

namespace VelraTro.Aggregate.Tests
{
    /// <summary>
    /// A back end's controller that calls "svc" through each entry point.
    /// </summary>
    [Route("backend")]
    public class BackendController : ControllerBase
    {
        [HttpGet]
        public async Task<string> Get([FromServices] IServiceContext context)
        {
            var plain = await ControllerContext.SendAsync(HttpMethod.Get, "svc/api/echo", new { id = 7 });
            var count = await ControllerContext.SendAsync<int>(HttpMethod.Get, "svc/api/count");
            var provider = await HttpContext.RequestServices.SendAsync<int>(HttpMethod.Get, "svc/api/count");
            var exists = await context.SendAsync<Exists>(HttpMethod.Get, "svc/api/exists", new { name = "Ann" });
            // For the canned replies this gives the echo text, then 2, 2, and the exists message
            // for Ann.
            return $"{plain.Message}|{count.Data}|{provider.Data}|{exists.Data.Message}";
        }
    }
}
