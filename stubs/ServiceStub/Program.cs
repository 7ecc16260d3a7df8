// Stand-in for the remote REST services that the two libraries call; these machines have none.
// It keeps everything in memory: an item resource for the Rest library, a login with refresh
// tokens and a pre-correction resource for the restClient library.
// Start: dotnet run --project stubs/ServiceStub -- --urls http://127.0.0.1:5080 [--user NAME --password SECRET]
using System.Collections.Concurrent;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var app = builder.Build();

var user = app.Configuration["user"] ?? "demo";
var password = app.Configuration["password"] ?? "demo-password";

var items = new ConcurrentDictionary<int, Item>();
var nextId = 0;
var accessTokens = new ConcurrentDictionary<string, bool>();
var refreshTokens = new ConcurrentDictionary<string, bool>();
var correction = new Correction(false, 0, 0);

IResult Error(int status, string code, string message, params object[] errors) =>
    Results.Json(new { code, message, errors }, statusCode: status);

// The restClient library reads the "Message" key as written, so it is not camel-cased.
IResult Refused(string message) => Results.Json(new Dictionary<string, string> { ["Message"] = message }, statusCode: 401);

string Issue(ConcurrentDictionary<string, bool> tokens)
{
    var token = Guid.NewGuid().ToString("N");
    tokens[token] = true;
    return token;
}

bool Authorized(HttpRequest request)
{
    var header = request.Headers.Authorization.ToString();
    return header.StartsWith("Bearer ") && accessTokens.ContainsKey(header.Substring(7));
}

app.MapGet("/items", (string name, int? page_size) => items.Values
    .Where(x => name == null || x.Name.Contains(name, StringComparison.OrdinalIgnoreCase))
    .OrderBy(x => x.Id)
    .Take(page_size ?? int.MaxValue));

app.MapGet("/items/{id:int}", (int id) => items.TryGetValue(id, out var item)
    ? Results.Ok(item)
    : Error(404, "not_found", $"Item {id} was not found", new { propertyName = "id", message = "No item has this id" }));

app.MapPost("/items", (Item item) =>
{
    if (string.IsNullOrWhiteSpace(item.Name))
        return Error(400, "invalid", "The item is invalid", new { propertyName = "name", message = "Name is required" });

    var id = Interlocked.Increment(ref nextId);
    items[id] = item with { Id = id };
    // No body: the client takes the new id from the Location header.
    return Results.Created($"/items/{id}", null);
});

app.MapPut("/items/{id:int}", (int id, Item item) =>
{
    if (!items.ContainsKey(id))
        return Error(404, "not_found", $"Item {id} was not found");
    if (string.IsNullOrWhiteSpace(item.Name))
        return Error(400, "invalid", "The item is invalid", new { propertyName = "name", message = "Name is required" });

    items[id] = item with { Id = id };
    return Results.NoContent();
});

app.MapDelete("/items/{id:int}", (int id) => items.TryRemove(id, out _)
    ? Results.NoContent()
    : Error(404, "not_found", $"Item {id} was not found"));

app.MapPost("/login", (Login login) => login.Name == user && login.Password == password
    ? Results.Json(new { access_token = Issue(accessTokens), token_type = "Bearer", expires_in = 3600, refresh_token = Issue(refreshTokens) })
    : Refused("Wrong user name or password"));

app.MapPost("/login/refresh", (RefreshRequest refresh) => refresh.Refresh != null && refreshTokens.TryRemove(refresh.Refresh, out _)
    ? Results.Json(new { data = new { token = Issue(accessTokens), refreshToken = Issue(refreshTokens) } })
    : Refused("Unknown refresh token"));

app.MapGet("/precorrection", (HttpRequest request) => Authorized(request) ? Results.Json(correction) : Results.Unauthorized());

app.MapPut("/precorrection", (HttpRequest request, Correction value) =>
{
    if (!Authorized(request))
        return Results.Unauthorized();

    correction = value;
    return Results.Json(correction);
});

app.Run();

record Item(int Id, string Name, string Description);
record Login(string Name, string Password);
record RefreshRequest(string Refresh);
record Correction(bool AreDataCalculated, int Right, int Left);
