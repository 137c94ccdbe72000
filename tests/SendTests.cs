/*
 * Runs AggregateContext.SendAsync against the Downstream fixture. It covers registration from
 * configuration and how parameters go out: a query string for GET and a camelCase JSON body for
 * POST. It also covers forwarding of X-Trace, unwrapping of typed reply shapes, and failures.
 * Resolve gives each test a new scope whose fake request has host backend.test and X-Trace t1.
 * Every failure surfaces as FailException. A non-zero errorCode keeps the downstream's code and
 * message, while failing statuses, refused connections and unreadable replies end with messages
 * set by the client.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using VelraTro.Model;
using Xunit;

namespace VelraTro.Aggregate.Tests
{
    public class SendTests : IClassFixture<Downstream>
    {
        private readonly Downstream _downstream;

        public SendTests(Downstream downstream)
        {
            _downstream = downstream;
        }

        [Fact]
        public void AddAggregateRegistersFromConfiguration()
        {
            var services = _downstream.Request();

            // Route 0 is "svc", so its port has to equal the fixture's downstream port.
            Assert.Equal(_downstream.Port, services.GetRequiredService<IOptions<ReRouteOptions>>().Value.Routes.First().Port);
            Assert.NotNull(services.GetRequiredService<AggregateContext>());
            Assert.Equal("t1", services.GetRequiredService<IServiceContext>().RequestHeaders["X-Trace"]);
        }

        [Fact]
        public void AddAggregateWithoutRoutesThrows()
        {
            var builder = WebApplication.CreateBuilder();

            // Nothing in this builder configures downstream routes, so registration itself throws.
            var exception = Assert.Throws<Exception>(() => builder.Services.AddAggregate());

            Assert.Equal("未配置下游访问信息", exception.Message);
        }

        [Fact]
        public async Task PlainReplyWithQueryBodyAndHeaders()
        {
            var (aggregate, context) = Resolve();
            var downstreamHost = "127.0.0.1:" + _downstream.Port;

            // For GET the object becomes query pairs, and "a b" is encoded as a%20b.
            var get = await aggregate.SendAsync(context, "svc/api/echo", new { id = 5, name = "a b" }, HttpMethod.Get);
            // For POST, Id becomes id in a JSON body and no query string is sent, which is why the
            // expected text has two spaces after POST.
            var post = await aggregate.SendAsync(context, "svc/api/echo", new { Id = 5 }, HttpMethod.Post);

            // Host is the downstream address rather than backend.test, and t1 comes from the fake
            // request's X-Trace header.
            Assert.StartsWith($"GET ?id=5&name=a%20b t1 {downstreamHost} ", get.Message);
            Assert.Equal($"POST  t1 {downstreamHost} {{\"id\":5}}", post.Message);
        }

        [Fact]
        public async Task TypedReplies()
        {
            var (aggregate, context) = Resolve();

            // Each reply shape is unwrapped into Data: data itself for User, data.value for int,
            // and data.items for the list.
            var user = await aggregate.SendAsync<User>(context, "svc/api/user", null, HttpMethod.Get);
            var count = await aggregate.SendAsync<int>(context, "svc/api/count", null, HttpMethod.Get);
            var list = await aggregate.SendAsync<List<string>>(context, "svc/api/list", null, HttpMethod.Get);
            // The downstream returns only a bool, yet the tests expect a message for each outcome.
            var exists = await aggregate.SendAsync<Exists>(context, "svc/api/exists", new { name = "Ann" }, HttpMethod.Get);
            var missing = await aggregate.SendAsync<Exists>(context, "svc/api/exists", new { name = "Zed" }, HttpMethod.Get);

            Assert.Equal("1 Ann", $"{user.Data.Id} {user.Data.Name}");
            Assert.Equal(2, count.Data);
            Assert.Equal(new[] { "Ann", "Bob" }, list.Data);
            Assert.True(exists.Data.Value);
            Assert.Equal("已存在", exists.Data.Message);
            Assert.False(missing.Data.Value);
            Assert.Equal("不存在", missing.Data.Message);
        }

        [Fact]
        public async Task NonZeroErrorCodeThrows()
        {
            var (aggregate, context) = Resolve();

            // errorCode 1001 arrives with HTTP 200, and both the plain and the typed overload
            // still throw.
            var plain = await Assert.ThrowsAsync<FailException>(() => aggregate.SendAsync(context, "svc/api/fail", null, HttpMethod.Get));
            var typed = await Assert.ThrowsAsync<FailException>(() => aggregate.SendAsync<User>(context, "svc/api/fail", null, HttpMethod.Get));

            foreach (var exception in new[] { plain, typed })
            {
                Assert.Equal(1001, exception.ErrorCode);
                Assert.Equal("用户不存在", exception.Message);
                // RequestUri holds the full downstream URI, so only its end is compared.
                Assert.EndsWith("/api/fail", exception.RequestUri);
            }
        }

        [Fact]
        public async Task FailingStatusesAndConnectionErrorsAreRetriedThenFail()
        {
            var (aggregate, context) = Resolve();

            var unavailable = await Assert.ThrowsAsync<FailException>(() => aggregate.SendAsync(context, "svc/api/status/503", null, HttpMethod.Get));
            var badRequest = await Assert.ThrowsAsync<FailException>(() => aggregate.SendAsync(context, "svc/api/status/400", null, HttpMethod.Get));
            // The "closed" route points at a port with no listener, so the connection itself
            // fails.
            var closed = await Assert.ThrowsAsync<FailException>(() => aggregate.SendAsync(context, "closed/api/x", null, HttpMethod.Get));

            // Four hits for 503 show it is sent again after failing, while the single hit for 400
            // shows that status is not retried.
            Assert.Equal(4, _downstream.Hits[503]);
            Assert.Equal(1, _downstream.Hits[400]);
            // All three failures share one message, whatever the cause.
            Assert.All(new[] { unavailable, badRequest, closed }, exception => Assert.Equal("请求失败，请重试", exception.Message));
            Assert.EndsWith("/api/status/503", unavailable.RequestUri);
        }

        [Fact]
        public async Task UnreadableReplyThrowsAndServingGoesOn()
        {
            var (aggregate, context) = Resolve();

            // A text/plain reply can't be read as the expected JSON; the exception message names
            // its content type.
            var exception = await Assert.ThrowsAsync<FailException>(() => aggregate.SendAsync<User>(context, "svc/api/text", null, HttpMethod.Get));
            // Pauses before checking that the same client still serves calls after the failed
            // read.
            await Task.Delay(200);

            Assert.Contains("text/plain", exception.Message);
            Assert.Equal(2, (await aggregate.SendAsync<int>(context, "svc/api/count", null, HttpMethod.Get)).Data);
        }

        /// <summary>
        /// Both come from one scope, so they share the fake request's headers.
        /// </summary>
        private (AggregateContext, IServiceContext) Resolve()
        {
            var services = _downstream.Request();
            return (services.GetRequiredService<AggregateContext>(), services.GetRequiredService<IServiceContext>());
        }

        /// <summary>
        /// Receives /api/user's data, with id and name mapped onto Id and Name.
        /// </summary>
        public class User
        {
            public int Id { get; set; }

            public string Name { get; set; }
        }
    }
}
