// Stand-in for Elasticsearch, which can't be had here. It is not Elasticsearch: it serves only the
// calls that ElastiLogSender makes, keeps the documents in memory and prints each one it stores.
//   PUT /{index}/_doc/{id}  stores the body under that id: 201 "created", or 200 "updated".
//   POST or PUT to any other path stores the body under a new id in the index named by the
//   path's first segment: 201 "created".
// Started with --ExpectedAuthorization VALUE, it answers 401 and stores nothing when a request
// lacks that Authorization header value. It listens on http://localhost:9200 unless --urls is given.
using System.Collections.Concurrent;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.ClearProviders();
if (string.IsNullOrEmpty(builder.Configuration["urls"]))
{
    builder.WebHost.UseUrls("http://localhost:9200");
}
var app = builder.Build();
var expectedAuthorization = app.Configuration["ExpectedAuthorization"];
var indexes = new ConcurrentDictionary<string, ConcurrentDictionary<string, string>>();

app.Use(async (context, next) =>
{
    if (!string.IsNullOrEmpty(expectedAuthorization) && context.Request.Headers.Authorization != expectedAuthorization)
    {
        context.Response.StatusCode = StatusCodes.Status401Unauthorized;
        await context.Response.WriteAsJsonAsync(new { error = "missing or wrong Authorization header", status = 401 });
        return;
    }
    await next(context);
});

async Task<IResult> Store(HttpRequest request, string index, string id)
{
    var body = await new StreamReader(request.Body).ReadToEndAsync();
    var documents = indexes.GetOrAdd(index, _ => new ConcurrentDictionary<string, string>());
    var created = true;
    documents.AddOrUpdate(id, body, (_, _) => { created = false; return body; });
    var authorization = request.Headers.Authorization.ToString();
    Console.WriteLine($"{request.Method} {request.Path}{(authorization.Length > 0 ? " Authorization: " + authorization : "")} {body}");
    return Results.Json(new { _index = index, _id = id, result = created ? "created" : "updated" },
        statusCode: created ? StatusCodes.Status201Created : StatusCodes.Status200OK);
}

app.MapPut("/{index}/_doc/{id}", (HttpRequest request, string index, string id) => Store(request, index, id));
app.MapMethods("/{index}/{**rest}", new[] { "POST", "PUT" },
    (HttpRequest request, string index) => Store(request, index, Guid.NewGuid().ToString("N")));

app.Run();
