/*
 * Starts a real back end that hosts BackendController and calls it over HTTP. The test checks that
 * all three entry points reach "svc" and that the query string and the caller's X-Trace header are
 * passed through. It also checks that the Host header sent downstream is the downstream's own
 * address.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace VelraTro.Aggregate.Tests
{
    public class EntryPointTests : IClassFixture<Downstream>
    {
        private readonly Downstream _downstream;

        public EntryPointTests(Downstream downstream)
        {
            _downstream = downstream;
        }

        [Fact]
        public async Task ControllerServiceProviderAndServiceContext()
        {
            var builder = _downstream.Backend();
            // BackendController lives in the test assembly, so it has to be added as an
            // application part.
            builder.Services.AddControllers().AddApplicationPart(typeof(BackendController).Assembly);
            await using var backend = builder.Build();
            backend.MapControllers();
            await backend.StartAsync();
            using var client = new HttpClient();
            client.DefaultRequestHeaders.Add("X-Trace", "t9");

            var reply = await client.GetStringAsync(backend.Urls.First() + "/backend");

            // The value t9 comes from this live client, not from Request's t1, which shows headers
            // are taken from the current request.
            Assert.StartsWith($"GET ?id=7 t9 127.0.0.1:{_downstream.Port} ", reply);
            // Both counts are 2 and the last part is the exists message for Ann.
            Assert.EndsWith("|2|2|已存在", reply);
        }
    }
}
