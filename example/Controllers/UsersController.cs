/*
 * Each action passes its request on to the downstream users service and returns the ApiResult it
 * gets back unchanged. Every path begins with "users", and that first segment picks the configured
 * route. The actions use three different entry points: ControllerContext, the request's service
 * provider, and an injected IServiceContext.
 */
using Microsoft.AspNetCore.Mvc;
using VelraTro.Aggregate.Example.Models;
using VelraTro.Model;

namespace VelraTro.Aggregate.Example.Controllers
{
    /// <summary>
    /// Forwards to the users service through each entry point of the library.
    /// </summary>
    [ApiController]
    [Route("users")]
    public class UsersController : ControllerBase
    {
        [HttpGet("{id:int}")]
        public async Task<ApiResult<User>> Get(int id)
        {
            return await ControllerContext.SendAsync<User>(HttpMethod.Get, $"users/api/users/{id}");
        }

        [HttpGet]
        public async Task<ApiResult<List<User>>> List()
        {
            return await ControllerContext.SendAsync<List<User>>(HttpMethod.Get, "users/api/users");
        }

        [HttpGet("count")]
        public async Task<ApiResult<int>> Count()
        {
            return await HttpContext.RequestServices.SendAsync<int>(HttpMethod.Get, "users/api/users/count");
        }

        [HttpGet("exists")]
        public async Task<ApiResult<Exists>> Exists(string name, [FromServices] IServiceContext context)
        {
            // This is a GET, so the anonymous object is sent as the query pair name=….
            return await context.SendAsync<Exists>(HttpMethod.Get, "users/api/users/exists", new { name });
        }

        [HttpPost]
        public async Task<ApiResult> Add(User user)
        {
            // Only Name is sent, as a camelCase JSON body with the key name; Id is left out.
            return await ControllerContext.SendAsync(HttpMethod.Post, "users/api/users", new { user.Name });
        }
    }
}
