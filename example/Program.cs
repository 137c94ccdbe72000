// Hosts the example back end: MVC controllers plus the aggregate client.
var builder = WebApplication.CreateBuilder(args);
builder.Services.AddControllers();
builder.Services.AddAggregate();

var app = builder.Build();
app.MapControllers();
app.Run();
