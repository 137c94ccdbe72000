// A stand-in for a downstream microservice, for the example back end (example/) to forward to; not part of the library.
// It holds users in memory and answers in the ApiResult shapes that AggregateContext reads.
var app = WebApplication.CreateBuilder(args).Build();
var users = new Dictionary<int, string> { [1] = "Alice", [2] = "Bob" };

object Reply(object data) => new { errorCode = 0, data };
object Fail(int errorCode, string message) => new { errorCode, message };

app.MapGet("api/users/{id:int}", (int id) =>
{
    lock (users)
    {
        return users.TryGetValue(id, out var name) ? Reply(new { id, name }) : Fail(404, "用户不存在");
    }
});
app.MapGet("api/users", () =>
{
    lock (users)
    {
        return Reply(new { items = users.Select(user => new { id = user.Key, name = user.Value }).ToList() });
    }
});
app.MapGet("api/users/count", () =>
{
    lock (users)
    {
        return Reply(new { value = users.Count });
    }
});
app.MapGet("api/users/exists", (string name) =>
{
    lock (users)
    {
        return Reply(new { value = users.ContainsValue(name) });
    }
});
app.MapPost("api/users", (Dictionary<string, string> user) =>
{
    if (!user.TryGetValue("name", out var name) || string.IsNullOrWhiteSpace(name))
    {
        return Fail(1001, "用户名不能为空");
    }

    lock (users)
    {
        var id = users.Keys.DefaultIfEmpty().Max() + 1;
        users[id] = name;
        return Reply(new { value = id });
    }
});
app.Run();
