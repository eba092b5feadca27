// A plain stand-in for the IDS server, a sign-in service that can't be had here. It serves what
// Melnotro.Sdk.Ids calls: the client config, event channel keys, RS256 tokens with their OpenID
// Connect discovery document and key set, and a classic ASP.NET SignalR 2 event channel (the
// serverSentEvents transport only), to which api/logout sends hub "LogOut", method "Notify".
// Start: dotnet run --project stubs/IdsServer -- --urls "http://localhost:5080;https://localhost:5443"
// With --PathBase /ids it serves everything under that path instead, as an IDS behind a tenant path.
using System.Buffers.Text;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Channels;
using Microsoft.AspNetCore.Http.Features;

var builder = WebApplication.CreateBuilder(args);
// SignalR 2 clients read case-sensitive keys (C, M, S, H, A, Response): names stay as written.
builder.Services.ConfigureHttpJsonOptions(options => options.SerializerOptions.PropertyNamingPolicy = null);
var app = builder.Build();
var pathBase = new PathString(app.Configuration["PathBase"]);

using var signingKey = RSA.Create(2048);
var keyId = Guid.NewGuid().ToString("N");
var sessionKeys = new ConcurrentDictionary<string, string>();
var issuedTokens = new ConcurrentDictionary<string, bool>();
var streams = new ConcurrentDictionary<string, EventStream>();
long lastMessageId = 1;

string Issuer() => (app.Urls.FirstOrDefault(url => url.StartsWith("https://")) ?? app.Urls.First()).TrimEnd('/') + pathBase + "/";
string Encode(object value) => Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(value));

app.Use(async (context, next) =>
{
    // Kestrel keeps "//" in the path; the library asks for "//signalr/signalr/..." when its base URL ends in "/".
    context.Request.Path = new PathString(Regex.Replace(context.Request.Path.Value ?? "/", "/{2,}", "/"));
    if (!context.Request.Path.StartsWithSegments(pathBase, out var path))
    {
        context.Response.StatusCode = StatusCodes.Status404NotFound;
        return;
    }

    (context.Request.PathBase, context.Request.Path) = (pathBase, path);
    string authToken = context.Request.Headers["AFSAuthToken"];
    if (context.Request.Path.StartsWithSegments("/signalr")
        && (authToken is null || !(issuedTokens.ContainsKey(authToken) || sessionKeys.Values.Contains(authToken))))
    {
        context.Response.StatusCode = StatusCodes.Status401Unauthorized;
        return;
    }

    await next();
});
app.UseRouting();

app.MapGet("/api/clientconfig", () => new { AcceptedTokenIssuers = new[] { Issuer() } });

app.MapGet("/api/eventchannels/securitytokens", (HttpRequest request) =>
{
    string sessionId = request.Headers["AFSSessionID"];
    return string.IsNullOrEmpty(sessionId)
        ? Results.Unauthorized()
        : Results.Json(new { Keys = new[] { sessionKeys.GetOrAdd(sessionId, _ => Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(32))) } });
});

app.MapPost("/api/tokens", (string sub, string sid, int? lifetime) =>
{
    var claims = new Dictionary<string, object>
    {
        ["iss"] = Issuer(),
        ["sub"] = sub,
        ["jti"] = Guid.NewGuid().ToString("N"),
        ["exp"] = DateTimeOffset.UtcNow.AddSeconds(lifetime ?? 3600).ToUnixTimeSeconds()
    };
    if (sid is not null)
    {
        claims["sid"] = sid;
    }

    var content = Encode(new { alg = "RS256", typ = "JWT", kid = keyId }) + "." + Encode(claims);
    var signature = signingKey.SignData(Encoding.ASCII.GetBytes(content), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    var token = content + "." + Base64Url.EncodeToString(signature);
    issuedTokens[token] = true;
    return token;
});

app.MapGet("/.well-known/openid-configuration", (HttpRequest request) => new
{
    issuer = $"{request.Scheme}://{request.Host}{request.PathBase}/",
    jwks_uri = $"{request.Scheme}://{request.Host}{request.PathBase}/.well-known/jwks"
});

app.MapGet("/.well-known/jwks", () =>
{
    var key = signingKey.ExportParameters(false);
    return new { keys = new[] { new { kty = "RSA", use = "sig", alg = "RS256", kid = keyId, n = Base64Url.EncodeToString(key.Modulus), e = Base64Url.EncodeToString(key.Exponent) } } };
});

app.MapPost("/api/logout", (JsonElement batch) =>
{
    var frame = JsonSerializer.Serialize(new
    {
        C = $"d-{Interlocked.Increment(ref lastMessageId)}",
        M = new[] { new { H = "LogOut", M = "Notify", A = new object[] { batch } } }
    });
    return streams.Values.Count(stream => stream.Frames.Writer.TryWrite(frame));
});

app.MapGet("/signalr/signalr/negotiate", () => new
{
    Url = "/signalr/signalr",
    ConnectionToken = Guid.NewGuid().ToString("N"),
    ConnectionId = Guid.NewGuid().ToString(),
    KeepAliveTimeout = (double?)null,
    DisconnectTimeout = 30.0,
    ConnectionTimeout = 110.0,
    TransportConnectTimeout = 5.0,
    LongPollDelay = 0.0,
    TryWebSockets = false,
    ProtocolVersion = "1.5"
});

app.MapGet("/signalr/signalr/connect", (HttpContext context, string connectionToken) =>
    Stream(context, connectionToken, "initialized", "{\"C\":\"d-1\",\"S\":1,\"M\":[]}"));

app.MapGet("/signalr/signalr/reconnect", (HttpContext context, string connectionToken) =>
    Stream(context, connectionToken, "initialized"));

app.MapGet("/signalr/signalr/start", () => new { Response = "started" });

app.MapPost("/signalr/signalr/abort", (string connectionToken) =>
{
    if (streams.TryRemove(connectionToken, out var stream))
    {
        stream.Close.Cancel();
    }
});

app.Run();

// Sends a connection's frames as server-sent events until the client aborts or drops, or the stand-in stops.
async Task Stream(HttpContext context, string connectionToken, params string[] firstFrames)
{
    var stream = new EventStream();
    streams[connectionToken] = stream;
    Array.ForEach(firstFrames, frame => stream.Frames.Writer.TryWrite(frame));
    context.Response.ContentType = "text/event-stream";
    context.Features.Get<IHttpResponseBodyFeature>()?.DisableBuffering();
    using var done = CancellationTokenSource.CreateLinkedTokenSource(
        context.RequestAborted, stream.Close.Token, app.Lifetime.ApplicationStopping);
    try
    {
        await foreach (var frame in stream.Frames.Reader.ReadAllAsync(done.Token))
        {
            await context.Response.WriteAsync($"data: {frame}\n\n", done.Token);
            await context.Response.Body.FlushAsync(done.Token);
        }
    }
    catch (OperationCanceledException)
    {
    }
    finally
    {
        streams.TryRemove(new KeyValuePair<string, EventStream>(connectionToken, stream));
    }
}

/// <summary>
/// One open server-sent events stream of an event channel connection.
/// </summary>
internal sealed class EventStream
{
    public Channel<string> Frames { get; } = Channel.CreateUnbounded<string>();

    public CancellationTokenSource Close { get; } = new();
}
