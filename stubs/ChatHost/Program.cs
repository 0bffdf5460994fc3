// Stand-in for the Blibli chat host and for the account's bot engine, which can't be had here.
// It keeps its state in data.json (session token and cookies, user, stores, products, orders, bot
// credentials) and in what clients send it. It serves:
// - /.ws: the realtime socket. "auth" checks the token; "q" listens on a path, and from then on
//   every entry written under that path is pushed to the socket.
// - /api/...: the HTTP API the agent calls, each call checking the session's cookies.
// - /dev/entry and /dev/expire: for a run, write an entry into a room as the store or as the
//   user's own app, and expire the token.
// - /bot/init and /bot/message: the bot engine.
// - /file/...: the files in file/.
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.Extensions.FileProviders;

var app = WebApplication.CreateBuilder(args).Build();
string root = app.Environment.ContentRootPath;
var data = JsonNode.Parse(File.ReadAllText(Path.Combine(root, "data.json")));
string userId = (string)data["user"]["id"];
bool expired = false;
var sockets = new List<Listener>();

JsonNode Find(string list, string key, string value) =>
    data[list].AsArray().FirstOrDefault(x => (string)x[key] == value);

async Task SendFrame(Listener listener, JsonNode frame)
{
    await listener.Lock.WaitAsync();
    try
    {
        await listener.Socket.SendAsync(Encoding.UTF8.GetBytes(frame.ToJsonString()), WebSocketMessageType.Text, true, default);
    }
    catch (Exception) { }
    finally
    {
        listener.Lock.Release();
    }
}

// Pushes an entry written at path to every socket listening on it or on a path above it.
async Task Write(string path, JsonNode entry)
{
    Listener[] targets;
    lock (sockets) targets = sockets.Where(l => l.Paths.Any(p => path == p || path.StartsWith(p + "/"))).ToArray();
    foreach (var listener in targets)
        await SendFrame(listener, new JsonObject { ["t"] = "d", ["d"] = new JsonObject { ["a"] = "d", ["b"] = new JsonObject { ["p"] = path, ["d"] = entry.DeepClone() } } });
}

// Writes an entry into the user's room with the store, then updates the user's session entry
// for that store.
async Task WriteEntry(string storeCode, JsonObject entry)
{
    entry["chatId"] ??= Guid.NewGuid().ToString("N");
    entry["createdDate"] ??= DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    await Write($"sellerChat/chatRooms/{userId}_{storeCode}/{entry["chatId"]}", entry);
    await Write($"sellerChat/customerChatSessions/{userId}/sessions/{storeCode}", new JsonObject
    {
        ["storeCode"] = storeCode,
        ["customerId"] = userId,
        ["senderType"] = entry["senderType"]?.DeepClone(),
        ["chat"] = new JsonObject { ["type"] = entry["type"]?.DeepClone(), ["text"] = entry["text"]?.DeepClone() }
    });
}

bool HasSession(HttpRequest request) => !expired && request.Headers.Cookie.ToString().Contains((string)data["cookies"]);

bool IsBot(JsonNode body) => (string)body?["username"] == (string)data["bot"]["username"] && (string)body?["password"] == (string)data["bot"]["password"];

app.UseWebSockets();
app.UseStaticFiles(new StaticFileOptions { FileProvider = new PhysicalFileProvider(Path.Combine(root, "file")), RequestPath = "/file", ServeUnknownFileTypes = true });

app.Map("/.ws", async context =>
{
    if (!context.WebSockets.IsWebSocketRequest)
    {
        context.Response.StatusCode = 400;
        return;
    }
    var listener = new Listener(await context.WebSockets.AcceptWebSocketAsync());
    lock (sockets) sockets.Add(listener);
    var buffer = new byte[64 * 1024];
    try
    {
        while (listener.Socket.State == WebSocketState.Open)
        {
            var text = new StringBuilder();
            WebSocketReceiveResult result;
            do
            {
                result = await listener.Socket.ReceiveAsync(buffer, default);
                text.Append(Encoding.UTF8.GetString(buffer, 0, result.Count));
            } while (!result.EndOfMessage);
            if (result.MessageType == WebSocketMessageType.Close) break;
            // Numeric frames are keep-alive pings.
            if (long.TryParse(text.ToString(), out _)) continue;
            var request = JsonNode.Parse(text.ToString())["d"];
            string status = "ok";
            if ((string)request["a"] == "auth")
            {
                status = expired ? "expired_token" : (string)request["b"]["cred"] == (string)data["token"] ? "ok" : "invalid_token";
                app.Logger.LogInformation("auth: {status}", status);
            }
            else if ((string)request["a"] == "q")
            {
                lock (sockets) listener.Paths.Add((string)request["b"]["p"]);
            }
            await SendFrame(listener, new JsonObject { ["t"] = "d", ["d"] = new JsonObject { ["r"] = request["r"]?.DeepClone(), ["b"] = new JsonObject { ["s"] = status, ["d"] = new JsonObject() } } });
            if (status.EndsWith("_token")) await listener.Socket.CloseAsync(WebSocketCloseStatus.PolicyViolation, status, default);
        }
    }
    catch (Exception) { }
    finally
    {
        lock (sockets) sockets.Remove(listener);
    }
});

app.MapGet("/api/user", (HttpRequest request) =>
    HasSession(request) ? Results.Json(data["user"]) : Results.Unauthorized());

app.MapGet("/api/seller/{code}", (HttpRequest request, string code) =>
{
    if (!HasSession(request)) return Results.Unauthorized();
    var store = Find("stores", "code", code);
    return store == null ? Results.NotFound() : Results.Json(new { aliasName = (string)store["aliasName"], logoUrl = (string)store["logoUrl"] });
});

app.MapGet("/api/product/{id}", (HttpRequest request, string id, string merchant) =>
{
    if (!HasSession(request)) return Results.Unauthorized();
    var product = data["products"].AsArray().FirstOrDefault(x => (string)x["id"] == id && (string)x["merchant"] == merchant);
    return product == null ? Results.NotFound() : Results.Json(new { data = product });
});

app.MapGet("/api/order/{id}", (HttpRequest request, string id) =>
{
    if (!HasSession(request)) return Results.Unauthorized();
    var order = Find("orders", "id", id);
    return order == null ? Results.NotFound() : Results.Json(new { data = order });
});

// The user's send to a store: a text, or an image given in base64 that is kept under file/chat/.
app.MapPost("/api/message/{code}", async (HttpRequest request, string code) =>
{
    if (!HasSession(request)) return Results.Unauthorized();
    if (Find("stores", "code", code) == null) return Results.NotFound($"unknown store {code}");
    var body = await JsonNode.ParseAsync(request.Body);
    string type = (string)body["type"];
    var entry = new JsonObject
    {
        ["type"] = type,
        ["sender"] = (string)data["user"]["name"],
        ["senderType"] = "CUSTOMER",
        ["createdDate"] = body["createdDate"]?.DeepClone(),
        ["reply"] = body["reply"]?.DeepClone()
    };
    if (type == "TEXT")
    {
        entry["text"] = new JsonObject { ["body"] = (string)body["text"] };
    }
    else if (type == "IMAGE")
    {
        string folder = $"chat/{code}/{DateTime.UtcNow:yyyy}/{DateTime.UtcNow:MM}";
        string name = $"{userId}_{Guid.NewGuid():N}{Path.GetExtension((string)body["fileName"])}";
        Directory.CreateDirectory(Path.Combine(root, "file", folder));
        await File.WriteAllBytesAsync(Path.Combine(root, "file", folder, name), Convert.FromBase64String((string)body["image"]));
        entry["image"] = new JsonObject { ["imagePath"] = $"{request.Scheme}://{request.Host}/file/{folder}/{name}" };
    }
    else return Results.BadRequest($"unknown type {type}");
    await WriteEntry(code, entry);
    return Results.Json(entry);
});

// For a run: writes an entry into the room with storeCode as given (senderType STORE for the
// store, CUSTOMER for the user's own app); sender defaults to the store's alias or the user's name.
app.MapPost("/dev/entry", async (HttpRequest request) =>
{
    var entry = (await JsonNode.ParseAsync(request.Body)).AsObject();
    string code = (string)entry["storeCode"];
    var store = Find("stores", "code", code);
    if (store == null) return Results.NotFound($"unknown store {code}");
    entry.Remove("storeCode");
    entry["sender"] ??= (string)entry["senderType"] == "CUSTOMER" ? (string)data["user"]["name"] : (string)store["aliasName"];
    await WriteEntry(code, entry);
    return Results.Json(entry);
});

app.MapPost("/dev/expire", async () =>
{
    expired = true;
    Listener[] all;
    lock (sockets) all = sockets.ToArray();
    foreach (var listener in all)
    {
        await SendFrame(listener, new JsonObject { ["t"] = "d", ["d"] = new JsonObject { ["a"] = "ac", ["b"] = new JsonObject { ["s"] = "expired_token", ["d"] = "token expired" } } });
        try { await listener.Socket.CloseOutputAsync(WebSocketCloseStatus.PolicyViolation, "expired_token", default); } catch (Exception) { }
    }
    return Results.Ok();
});

app.MapPost("/bot/init", async (HttpRequest request) =>
{
    var body = await JsonNode.ParseAsync(request.Body);
    return IsBot(body) ? Results.Text($"bot ready on channel {(string)body["channel"]}") : Results.Text("invalid bot credentials", statusCode: 401);
});

app.MapPost("/bot/message", async (HttpRequest request) =>
{
    var body = await JsonNode.ParseAsync(request.Body);
    if (!IsBot(body)) return Results.Text("invalid bot credentials", statusCode: 401);
    return Results.Json(new[] { new { type = "text", text = $"You wrote: {(string)body["text"]}" } });
});

app.Run();

class Listener(WebSocket socket)
{
    public WebSocket Socket = socket;
    public SemaphoreSlim Lock = new(1);
    public List<string> Paths = new();
}
