/*
 * Sets up a web app that binds the "ElastiLog" configuration section and registers the library,
 * taking start logging from the "EnableStartLogging" key, with its middleware added before the
 * endpoints. The /hello endpoint writes fields, a message and a nested scope into the request's
 * log, and /fail throws. A standalone scope then logs startup work before the app runs.
 */
using ElastiLog;
using ElastiLog.Middleware;

var builder = WebApplication.CreateBuilder(args);
builder.Services.Configure<ElastiLogConfiguration>(builder.Configuration.GetSection("ElastiLog"));
builder.Services.AddElastiLog(options => options.EnableStartLogging = builder.Configuration.GetValue<bool>("EnableStartLogging"));

var app = builder.Build();
app.UseElastiLog();

app.MapGet("/hello", (string? name, ElastiLog.ElastiLog log, ILogger<Program> logger) =>
{
    log["name"] = name;
    log.Message("Saying hello");
    // A nested scope is sent as its own child document that shares the request's correlation id.
    using (log.BeginScope("greeting"))
    {
        log["greeting"] = $"Hello {name}";
        logger.LogInformation("Greeted {Name}", name);
    }
    return $"Hello {name}";
});

app.MapGet("/fail", string () => throw new InvalidOperationException("Something went wrong"));

// Work outside a request, such as a startup or background job, logs through a standalone scope.
using (var scope = app.Services.GetRequiredService<StandaloneElastiLogScope>())
{
    app.Services.GetRequiredService<ElastiLog.ElastiLog>()["job"] = "startup";
    app.Services.GetRequiredService<ILogger<Program>>().LogInformation("Example started");
}

app.Run();
