// Stands in, on one local port, for the three outside servers the Data Link connector calls: Visma.Connect's
// sign-in (SignIn.cs), Business NXT's GraphQL API (BusinessNxt.cs) and NxtPlatform's rights API (Rights.cs).
// Written from the connector's own calls; answers come from standins-data.json, changed in memory only.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.WebUtilities;

var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
var settings = builder.Configuration.GetSection("StandIns");
builder.WebHost.UseUrls($"http://127.0.0.1:{settings.GetValue("Port", 5080)}");

var dataFile = Path.Combine(builder.Environment.ContentRootPath, settings["DataFile"] ?? "standins-data.json");
var data = JsonNode.Parse(File.ReadAllText(dataFile), documentOptions: new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip })!.AsObject();
var standIns = new StandIns(data, settings["SignInUser"] ?? "u-anna", settings.GetValue("AccessTokenSeconds", 120));
if (standIns.User(standIns.SignInUser) is null)
{
    throw new InvalidOperationException($"StandIns:SignInUser '{standIns.SignInUser}' is not a user of {dataFile}.");
}

var app = builder.Build();
app.MapSignIn(standIns);
app.MapBusinessNxt(standIns);
app.MapRights(standIns);
app.Logger.LogInformation("Stand-ins signing in {User}; access tokens live {Seconds}s.", standIns.SignInUser, standIns.TokenSeconds);
app.Run();

/// <summary>The data and the tokens the stand-ins share; the data and its rows are touched under <see cref="Gate"/>.</summary>
sealed class StandIns(JsonObject data, string signInUser, int tokenSeconds)
{
    public JsonObject Data { get; set; } = data;
    public object Gate { get; } = new();
    public string SignInUser => signInUser;
    public int TokenSeconds => tokenSeconds;
    public byte[] IdTokenKey { get; } = RandomNumberGenerator.GetBytes(32);
    public ConcurrentDictionary<string, Grant> Codes { get; } = new();
    public ConcurrentDictionary<string, Grant> AccessTokens { get; } = new();
    public ConcurrentDictionary<string, Grant> RefreshTokens { get; } = new();

    public JsonObject? User(string id)
    {
        lock (Gate) return Data["users"]?[id] as JsonObject;
    }

    /// <summary>The user whose live access token the request carries as its bearer token, or null.</summary>
    public string? BearerUser(HttpRequest request)
    {
        var header = request.Headers.Authorization.ToString();
        if (!header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)) return null;
        var token = header[7..].Trim();
        if (!AccessTokens.TryGetValue(token, out var grant)) return null;
        if (grant.Expires > DateTimeOffset.UtcNow) return grant.User;
        AccessTokens.TryRemove(token, out _);
        return null;
    }

    public static string NewToken() => WebEncoders.Base64UrlEncode(RandomNumberGenerator.GetBytes(32));
}

/// <summary>What a code or token was issued for.</summary>
sealed record Grant(string User, string Client, string Scope, DateTimeOffset Expires, string? RedirectUri = null, string? Challenge = null);
