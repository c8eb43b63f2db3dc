// Stand-in for the Braridex API server, which can't be had here and commands other machines.
// Not the real service: devices and sessions live in memory, the REST routes under /api/1/ and the
// three CBOR WebSockets answer what the library sends and reads, and the /agent routes let a
// person or a test play the support agent. It checks each socket's bearer token and no other key:
// it relays, it is no licence server.
// Start: dotnet run --project stubs/server -- --urls http://127.0.0.1:5080
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text.Json.Nodes;
using PeterO.Cbor;

var app = WebApplication.CreateBuilder(args).Build();
app.UseWebSockets();

var devices = new ConcurrentDictionary<string, Device>();
var sessions = new ConcurrentDictionary<string, Session>();

Session? FindSession(string idOrCode) =>
    sessions.TryGetValue(idOrCode, out var session) ? session : sessions.Values.FirstOrDefault(s => s.Code == idOrCode);

Session NewSession(string deviceId)
{
    string code;
    do code = Random.Shared.Next(1000000).ToString("D6"); while (FindSession(code) != null);
    var session = new Session(Guid.NewGuid().ToString("N"), code, deviceId);
    sessions[session.Id] = session;
    return session;
}

static IResult Json(JsonNode node) => Results.Text(node.ToJsonString(), "application/json");

static IResult NotFound(string what) =>
    Results.Json(new { message = $"{what} not found", type = "NotFound" }, statusCode: 404);

static async Task<JsonObject> ReadJson(HttpRequest request)
{
    var text = await new StreamReader(request.Body).ReadToEndAsync();
    return string.IsNullOrWhiteSpace(text) ? new JsonObject() : JsonNode.Parse(text)!.AsObject();
}

// JSON numbers go as CBOR integers or floats, as an agent's client sends them.
static CBORObject Message(string name, JsonNode? data) =>
    CBORObject.NewMap().Add("event", name)
        .Add("data", CBORObject.FromJSONString(data?.ToJsonString() ?? "{}", new JSONOptions("numberconversion=intorfloat")));

// Sends an agent's {"event", "data"} as CBOR; a base64 "data.image" goes as a byte string.
static Task<bool> Relay(Peer? peer, JsonObject body)
{
    var message = Message(body["event"]?.GetValue<string>() ?? "", body["data"]);
    if (body["data"]?["image"] is JsonValue image)
        message["data"]["image"] = CBORObject.FromObject(Convert.FromBase64String(image.GetValue<string>()));
    return peer?.Send(message) ?? Task.FromResult(false);
}

// Copies the named fields that the body holds into the resource.
static void Apply(JsonObject body, JsonObject resource, params string[] names)
{
    foreach (var name in names)
        if (body.ContainsKey(name))
            resource[name] = body[name]?.DeepClone();
}

static async Task Accept(HttpContext context, string token, Action<Peer> connected, Func<Peer, CBORObject, Task> received)
{
    if (!context.WebSockets.IsWebSocketRequest || context.Request.Headers.Authorization != $"Bearer {token}")
    {
        context.Response.StatusCode = StatusCodes.Status401Unauthorized;
        return;
    }
    var peer = new Peer(await context.WebSockets.AcceptWebSocketAsync());
    connected(peer);
    await peer.Receive(message => received(peer, message));
}

// Device side: what the library calls.

app.MapPut("/api/1/devices/{id}", async (string id, HttpRequest request) =>
{
    var body = await ReadJson(request);
    var device = devices.GetOrAdd(id, _ => new Device(id));
    lock (device)
    {
        device.Info = body["device"]?.DeepClone();
        device.CustomData = body["custom_data"]?.DeepClone();
        device.License = request.Headers["X-BraridexLicense"].ToString();
        return Json(device.ToJson());
    }
});

app.MapDelete("/api/1/devices/{id}", (string id) =>
    devices.TryRemove(id, out var device) ? Json(device.ToJson()) : NotFound("Device"));

app.Map("/ws/devices/{id}", async (HttpContext context, string id) =>
{
    if (!devices.TryGetValue(id, out var device))
    {
        context.Response.StatusCode = StatusCodes.Status404NotFound;
        return;
    }
    await Accept(context, device.Token, peer => device.Socket = peer, (_, _) => Task.CompletedTask);
});

app.MapPost("/api/1/sessions", (HttpRequest request) =>
    Json(NewSession(request.Headers["X-BraridexDevice"].ToString()).ToJson()));

app.MapGet("/api/1/sessions/{idOrCode}", (string idOrCode) =>
    FindSession(idOrCode) is Session session ? Json(session.ToJson()) : NotFound("Session"));

app.MapPut("/api/1/sessions/{idOrCode}", async (string idOrCode, HttpRequest request) =>
{
    if (FindSession(idOrCode) is not Session session)
        return NotFound("Session");
    var body = await ReadJson(request);
    lock (session)
    {
        Apply(body, session.Resource, "state", "remote_control", "device", "custom_data", "capabilities");
        // From "active" on, the session also carries its stream socket.
        if (session.Resource["state"]?.GetValue<string>() == "active")
        {
            session.Resource["stream_url"] = $"/ws/sessions/{session.Id}/stream";
            session.Resource["stream_token"] = session.StreamToken;
        }
        return Json(session.ToJson());
    }
});

app.Map("/ws/sessions/{id}/control", async (HttpContext context, string id) =>
{
    if (!sessions.TryGetValue(id, out var session))
    {
        context.Response.StatusCode = StatusCodes.Status404NotFound;
        return;
    }
    await Accept(context, session.ControlToken, peer => session.Controls.Add(peer), (_, _) => Task.CompletedTask);
});

app.Map("/ws/sessions/{id}/stream", async (HttpContext context, string id) =>
{
    if (!sessions.TryGetValue(id, out var session))
    {
        context.Response.StatusCode = StatusCodes.Status404NotFound;
        return;
    }
    await Accept(context, session.StreamToken, peer => session.Stream = peer, async (peer, message) =>
    {
        var data = message["data"];
        lock (session)
        {
            switch (message["event"]?.AsString())
            {
                case "frame":
                    session.Frame = data["data"].GetByteString();
                    session.FrameMimeType = data["mime_type"].AsString();
                    session.Frames++;
                    break;
                case "mouse":
                    session.Mouse = JsonNode.Parse(data.ToJSONString());
                    break;
                case "alive":
                    session.Alive = JsonNode.Parse(data.ToJSONString());
                    break;
            }
        }
        if (message["id"] is CBORObject id)
            await peer.Send(CBORObject.NewMap().Add("ack", id));
    });
});

// Agent side: the stand-in's own routes.

app.MapGet("/agent/devices", () =>
    Json(new JsonArray(devices.Values.Select(device => (JsonNode)device.ToJson()).ToArray())));

app.MapPost("/agent/devices/{id}/sessions", async (string id) =>
{
    if (!devices.TryGetValue(id, out var device))
        return NotFound("Device");
    var session = NewSession(id);
    session.Resource["agent"] = Session.Agent();
    var notification = new JsonObject { ["braridexio-code"] = session.Code };
    await (device.Socket?.Send(Message("notification", notification)) ?? Task.FromResult(false));
    return Json(session.ToJson());
});

app.MapPost("/agent/devices/{id}/send", async (string id, HttpRequest request) =>
    devices.TryGetValue(id, out var device) && await Relay(device.Socket, await ReadJson(request))
        ? Results.Ok() : NotFound("Device socket"));

app.MapGet("/agent/sessions/{code}", (string code) =>
{
    if (FindSession(code) is not Session session)
        return NotFound("Session");
    lock (session)
    {
        var json = session.ToJson();
        json["frames"] = session.Frames;
        json["frame_mime_type"] = session.FrameMimeType;
        json["mouse"] = session.Mouse?.DeepClone();
        json["alive"] = session.Alive?.DeepClone();
        return Json(json);
    }
});

app.MapGet("/agent/sessions/{code}/frame", (string code) =>
    FindSession(code) is { Frame: byte[] frame } session ? Results.Bytes(frame, session.FrameMimeType) : NotFound("Frame"));

app.MapPost("/agent/sessions/{code}/join", async (string code, HttpRequest request) =>
{
    var body = await ReadJson(request);
    return await Change(code, session =>
    {
        session.Resource["agent"] = Session.Agent();
        Apply(body, session.Resource, "require_consent", "video_codecs", "scale");
    });
});

app.MapPost("/agent/sessions/{code}/remote_control", (string code) =>
    Change(code, session => session.Resource["remote_control"] = "requested"));

app.MapPost("/agent/sessions/{code}/end", (string code) =>
    Change(code, session => session.Resource["state"] = "ended"));

// The server closes the session's stream socket, as on a restart.
app.MapPost("/agent/sessions/{code}/close", async (string code) =>
{
    if (FindSession(code) is not { Stream: Peer peer })
        return NotFound("Session stream");
    await peer.Close();
    return Results.Ok();
});

app.MapPost("/agent/sessions/{code}/send", async (string code, HttpRequest request) =>
    FindSession(code) is Session session && await Relay(session.Stream, await ReadJson(request))
        ? Results.Ok() : NotFound("Session stream"));

// An agent's change, pushed to the device on the session's control sockets.
async Task<IResult> Change(string code, Action<Session> change)
{
    if (FindSession(code) is not Session session)
        return NotFound("Session");
    JsonObject json;
    lock (session)
    {
        change(session);
        json = session.ToJson();
    }
    foreach (var peer in session.Controls.ToArray())
        await peer.Send(Message("session", json));
    return Json(json);
}

app.Run();

class Device(string id)
{
    public string Id { get; } = id;
    public string Token { get; } = Guid.NewGuid().ToString("N");
    public JsonNode? Info { get; set; }
    public JsonNode? CustomData { get; set; }
    public string? License { get; set; }
    public Peer? Socket { get; set; }

    public JsonObject ToJson() => new()
    {
        ["id"] = Id,
        ["device"] = Info?.DeepClone(),
        ["custom_data"] = CustomData?.DeepClone(),
        ["license"] = License,
        ["next_registration"] = 300,
        ["notification_url"] = $"/ws/devices/{Id}",
        ["notification_token"] = Token,
    };
}

class Session
{
    public Session(string id, string code, string deviceId)
    {
        Id = id;
        Code = code;
        Resource = new JsonObject
        {
            ["id"] = id,
            ["code"] = code,
            ["state"] = "pending",
            ["device_id"] = deviceId,
            ["control_url"] = $"/ws/sessions/{id}/control",
            ["control_token"] = ControlToken,
        };
    }

    public string Id { get; }
    public string Code { get; }
    public string ControlToken { get; } = Guid.NewGuid().ToString("N");
    public string StreamToken { get; } = Guid.NewGuid().ToString("N");
    public JsonObject Resource { get; }
    public ConcurrentBag<Peer> Controls { get; } = new();
    public Peer? Stream { get; set; }
    public byte[]? Frame { get; set; }
    public string? FrameMimeType { get; set; }
    public int Frames { get; set; }
    public JsonNode? Mouse { get; set; }
    public JsonNode? Alive { get; set; }

    public static JsonObject Agent() => new() { ["name"] = "Support Agent" };

    public JsonObject ToJson() => Resource.DeepClone().AsObject();
}

class Peer(WebSocket socket)
{
    private readonly SemaphoreSlim sendLock = new(1);

    public async Task<bool> Send(CBORObject message)
    {
        await sendLock.WaitAsync();
        try
        {
            await socket.SendAsync(message.EncodeToBytes(), WebSocketMessageType.Binary, true, CancellationToken.None);
            return true;
        }
        catch (Exception e) when (e is WebSocketException or InvalidOperationException or ObjectDisposedException)
        {
            return false;
        }
        finally
        {
            sendLock.Release();
        }
    }

    public async Task Close()
    {
        await sendLock.WaitAsync();
        try
        {
            await socket.CloseOutputAsync(WebSocketCloseStatus.EndpointUnavailable, null, CancellationToken.None);
        }
        finally
        {
            sendLock.Release();
        }
    }

    public async Task Receive(Func<CBORObject, Task> received)
    {
        var buffer = new byte[64 * 1024];
        using var message = new MemoryStream();
        while (socket.State == WebSocketState.Open)
        {
            WebSocketReceiveResult result;
            try
            {
                result = await socket.ReceiveAsync(buffer, CancellationToken.None);
            }
            catch (WebSocketException)
            {
                return;
            }
            if (result.MessageType == WebSocketMessageType.Close)
            {
                await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
                return;
            }
            message.Write(buffer, 0, result.Count);
            if (!result.EndOfMessage)
                continue;
            var cbor = CBORObject.DecodeFromBytes(message.ToArray());
            message.SetLength(0);
            await received(cbor);
        }
    }
}
