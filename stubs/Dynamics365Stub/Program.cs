// Stand-in for the two servers the module talks to, which can't be reached here: the identity
// platform's token endpoint and an organisation's Dynamics 365 Web API. It is no part of the module.
// Records live in memory only. Started as:
// dotnet run --project stubs/Dynamics365Stub -- --urls http://127.0.0.1:5080 --ClientId <id> --ClientSecret <secret> --PageSize <n>
using Microsoft.AspNetCore.Mvc;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

// Imitates the token endpoint and the Web API in memory: the token route hands out random bearer
// tokens for the configured client id and secret. Every API route first checks that it issued the
// token, then runs one request at a time behind a single gate over the shared record lists.
var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();

var clientId = app.Configuration["ClientId"];
var clientSecret = app.Configuration["ClientSecret"];
var pageSize = app.Configuration.GetValue("PageSize", 5000);
var tokens = new ConcurrentDictionary<string, bool>();
var sets = new Dictionary<string, List<JsonObject>>();
var setsGate = new SemaphoreSlim(1, 1);

IResult Error(int statusCode, string message)
{
    return Results.Json(new { error = new { code = statusCode.ToString(), message } }, statusCode: statusCode);
}

async Task<JsonObject?> ReadObject(HttpRequest request)
{
    try
    {
        return JsonNode.Parse(await new StreamReader(request.Body).ReadToEndAsync()) as JsonObject;
    }
    catch (JsonException)
    {
        return null;
    }
}

List<JsonObject> Records(string set)
{
    if (!sets.TryGetValue(set, out var records))
        sets[set] = records = new List<JsonObject>();
    return records;
}

string IdKey(string set)
{
    return (set.EndsWith('s') ? set[..^1] : set) + "id";
}

JsonObject? Find(string set, Guid id)
{
    return Records(set).FirstOrDefault(record => record[IdKey(set)]?.GetValue<string>() == id.ToString());
}

app.MapPost("/{tenant}/oauth2/token", async (HttpRequest request) =>
{
    var form = request.HasFormContentType ? await request.ReadFormAsync() : FormCollection.Empty;
    if (form["grant_type"] != "client_credentials" || string.IsNullOrEmpty(clientId) || form["client_id"] != clientId || form["client_secret"] != clientSecret)
        return Results.Json(new { error = "invalid_client", error_description = "The client id or secret is not valid for the client_credentials grant." }, statusCode: 401);

    var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
    tokens[token] = true;
    // Issued tokens stay valid here for as long as the stub runs, even though expires_in is sent;
    // tokens from the real identity platform stop being accepted after that time.
    return Results.Json(new { token_type = "Bearer", expires_in = 3599, access_token = token });
});

var api = app.MapGroup("/api/data/v9.1").AddEndpointFilter(async (context, next) =>
{
    var authorization = context.HttpContext.Request.Headers.Authorization.ToString();
    if (!authorization.StartsWith("Bearer ") || !tokens.ContainsKey(authorization["Bearer ".Length..]))
        return Error(401, "The bearer token is missing or was not issued by this server.");

    await setsGate.WaitAsync();
    try
    {
        return await next(context);
    }
    finally
    {
        setsGate.Release();
    }
});

api.MapPost("/{set}", async (string set, HttpRequest request) =>
{
    var record = await ReadObject(request);
    if (record == null)
        return Error(400, "The request body must be a JSON object.");

    record[IdKey(set)] = Guid.NewGuid().ToString();
    Records(set).Add(record);
    return Results.NoContent();
});

api.MapGet("/{set}", (string set, HttpRequest request, [FromQuery(Name = "$skiptoken")] int? skiptoken) =>
{
    var skip = skiptoken ?? 0;
    var records = Records(set);
    var page = new JsonObject { ["value"] = new JsonArray(records.Skip(skip).Take(pageSize).Select(record => record.DeepClone()).ToArray()) };
    if (records.Count > skip + pageSize)
        page["@odata.nextLink"] = $"{request.Scheme}://{request.Host}{request.PathBase}{request.Path}?$skiptoken={skip + pageSize}";
    return Results.Json(page);
});

api.MapGet("/{set}({id:guid})", (string set, Guid id) =>
{
    var record = Find(set, id);
    return record == null ? Error(404, $"No {set} record with id {id}.") : Results.Json(record);
});

api.MapMethods("/{set}({id:guid})", new[] { "PATCH" }, async (string set, Guid id, HttpRequest request) =>
{
    var record = Find(set, id);
    if (record == null)
        return Error(404, $"No {set} record with id {id}.");

    var changes = await ReadObject(request);
    if (changes == null)
        return Error(400, "The request body must be a JSON object.");

    foreach (var property in changes)
        record[property.Key] = property.Value?.DeepClone();
    return Results.NoContent();
});

api.MapDelete("/{set}({id:guid})", (string set, Guid id) =>
{
    var record = Find(set, id);
    if (record == null)
        return Error(404, $"No {set} record with id {id}.");

    Records(set).Remove(record);
    return Results.NoContent();
});

app.Run();
