/*
 * Starts a downstream web app with canned JSON endpoints on a random loopback port. It also builds
 * back ends whose configuration routes "svc" to that app and "closed" to a port nothing listens
 * on. InitializeAsync must run before Backend or Request, because both read Port and _closedPort.
 * Request fakes one incoming back-end call by putting a DefaultHttpContext on the accessor of a
 * new scope, so services resolved from it see host backend.test and header X-Trace t1. Hits counts
 * calls per status code, which lets tests see how many retries happened.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Xunit;

namespace VelraTro.Aggregate.Tests
{
    /// <summary>
    /// A downstream service of the tests' own on 127.0.0.1, and a back end configured to reach it as "svc".
    /// </summary>
    public sealed class Downstream : IAsyncLifetime
    {
        /// <summary>
        /// The downstream app; _backend is built once and is only used to resolve services, never
        /// started.
        /// </summary>
        private WebApplication _app;
        private WebApplication _backend;
        /// <summary>
        /// Taken from a listener that is stopped straight away, so connections to this port are
        /// refused.
        /// </summary>
        private int _closedPort;

        /// <summary>
        /// Every test in a class that shares this fixture adds to these counts.
        /// </summary>
        public ConcurrentDictionary<int, int> Hits { get; } = new ConcurrentDictionary<int, int>();

        public int Port { get; private set; }

        public async Task InitializeAsync()
        {
            _app = Host();
            // Map with no verb answers any method. The reply echoes the method, query string,
            // X-Trace, Host and body, so tests can see exactly what was sent.
            _app.Map("/api/echo", async (HttpContext ctx) => new
            {
                errorCode = 0,
                message = $"{ctx.Request.Method} {ctx.Request.QueryString} {ctx.Request.Headers["X-Trace"]} {ctx.Request.Host} {await new StreamReader(ctx.Request.Body).ReadToEndAsync()}"
            });
            _app.MapGet("/api/user", () => new { errorCode = 0, data = new { id = 1, name = "Ann" } });
            // The value sits in data.value; tests expect SendAsync<int> to turn it into 2.
            _app.MapGet("/api/count", () => new { errorCode = 0, data = new { value = 2 } });
            // The list sits in data.items, and tests expect it to come back as a plain list.
            _app.MapGet("/api/list", () => new { errorCode = 0, data = new { items = new[] { "Ann", "Bob" } } });
            // Sends only a bool; tests expect SendAsync<Exists> to supply the matching message as
            // well.
            _app.MapGet("/api/exists", (string name) => new { errorCode = 0, data = new { value = name == "Ann" } });
            // A non-zero errorCode sent with HTTP 200, which tests expect to come back as
            // FailException 1001.
            _app.MapGet("/api/fail", () => new { errorCode = 1001, message = "用户不存在" });
            // Plain text rather than JSON, for the unreadable-reply test.
            _app.MapGet("/api/text", () => "hello");
            _app.MapGet("/api/status/{code:int}", (int code) =>
            {
                // The call is counted before the status is returned, so every attempt shows up,
                // retries included.
                Hits.AddOrUpdate(code, 1, (k, n) => n + 1);
                return Results.StatusCode(code);
            });
            await _app.StartAsync();
            // Port 0 lets the OS choose a port, so the real port can only be read after
            // StartAsync.
            Port = new Uri(_app.Urls.First()).Port;

            var closed = new TcpListener(IPAddress.Loopback, 0);
            closed.Start();
            _closedPort = ((IPEndPoint)closed.LocalEndpoint).Port;
            // Stopping at once leaves the port number known but with nothing listening on it.
            closed.Stop();

            // Built last, because Backend copies Port and _closedPort into configuration at the
            // moment it is called.
            _backend = Backend().Build();
        }

        public async Task DisposeAsync()
        {
            await _app.DisposeAsync();
            await _backend.DisposeAsync();
        }

        /// <summary>
        /// A back end's builder: routes "svc" to this downstream and "closed" to a port nothing listens on.
        /// </summary>
        public WebApplicationBuilder Backend()
        {
            var builder = WebApplication.CreateBuilder();
            builder.WebHost.UseUrls("http://127.0.0.1:0");
            builder.Logging.ClearProviders();
            // Route 0 is "svc" and route 1 is "closed"; AddAggregate reads them from the
            // DownstreamConfiguration section.
            builder.Configuration.AddInMemoryCollection(new Dictionary<string, string>
            {
                ["DownstreamConfiguration:ReRoutes:0:ServiceName"] = "svc",
                ["DownstreamConfiguration:ReRoutes:0:Host"] = "127.0.0.1",
                ["DownstreamConfiguration:ReRoutes:0:Port"] = Port.ToString(),
                ["DownstreamConfiguration:ReRoutes:1:ServiceName"] = "closed",
                ["DownstreamConfiguration:ReRoutes:1:Host"] = "127.0.0.1",
                ["DownstreamConfiguration:ReRoutes:1:Port"] = _closedPort.ToString()
            });
            builder.Services.AddAggregate();
            return builder;
        }

        /// <summary>
        /// The services of one request to the back end, from host backend.test with header X-Trace.
        /// </summary>
        public IServiceProvider Request()
        {
            // A new scope for each call, so every fake request gets its own scoped instances.
            var services = _backend.Services.CreateScope().ServiceProvider;
            var http = new DefaultHttpContext { RequestServices = services };
            http.Request.Host = new HostString("backend.test");
            http.Request.Headers["X-Trace"] = "t1";
            // This must be set before IServiceContext is resolved: ServiceContext copies the
            // headers when it is constructed, and uses empty headers if no HttpContext is present.
            services.GetRequiredService<IHttpContextAccessor>().HttpContext = http;
            return services;
        }

        /// <summary>
        /// A web app with no logging on a random loopback port, used for the downstream app.
        /// </summary>
        public static WebApplication Host()
        {
            var builder = WebApplication.CreateBuilder();
            builder.WebHost.UseUrls("http://127.0.0.1:0");
            builder.Logging.ClearProviders();
            return builder.Build();
        }
    }
}
