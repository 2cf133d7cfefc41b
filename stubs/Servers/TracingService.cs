// Stand-in for the local tracing service that WRTApis drives, listening on localhost:8082.
// POST /api/wrt/set_preset {"preset_id": ...} keeps the preset (null clears it). GET
// /api/wrt/commands/dump answers at once, then collects: it writes the preset in force and the
// time into a new folder and pushes, on every web socket of /ws/wrt2g_notif_channel, a
// progress notification and then "trace_stop_notif" with type SUCCESS and data
// "Collected data folder: <folder>". With no preset set the last notification has type ERROR.
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

static class TracingService
{
    private static readonly ConcurrentDictionary<WebSocket, SemaphoreSlim> Channels = new();
    private static string _preset;

    public static WebApplication Start()
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        var app = builder.Build();
        app.Urls.Add("http://localhost:8082");
        app.UseWebSockets();

        app.MapPost("/api/wrt/set_preset", async (HttpRequest request) =>
        {
            var body = await JsonNode.ParseAsync(request.Body) as JsonObject;
            if (body == null || !body.TryGetPropertyValue("preset_id", out var preset) || body.Count != 1)
            {
                return Results.BadRequest(new { status = "expected {\"preset_id\": ...}" });
            }
            _preset = preset?.GetValue<string>();
            return Results.Ok(new { status = "ok" });
        });

        app.MapGet("/api/wrt/commands/dump", () =>
        {
            _ = Task.Run(Dump);
            return Results.Ok(new { status = "dump started" });
        });

        app.Map("/ws/wrt2g_notif_channel", async (HttpContext context) =>
        {
            if (!context.WebSockets.IsWebSocketRequest)
            {
                return Results.BadRequest();
            }
            using var socket = await context.WebSockets.AcceptWebSocketAsync();
            Channels[socket] = new SemaphoreSlim(1);
            var buffer = new byte[1024];
            try
            {
                while (socket.State == WebSocketState.Open && !(await socket.ReceiveAsync(buffer, default)).CloseStatus.HasValue)
                {
                }
            }
            catch (WebSocketException)
            {
                // the client went away without a close handshake
            }
            Channels.TryRemove(socket, out _);
            return Results.Empty;
        });
        return app;
    }

    private static async Task Dump()
    {
        var preset = _preset;
        await Push("trace_stop_notif", "INFO", "Stopping trace collection");
        if (preset == null)
        {
            await Push("trace_stop_notif", "ERROR", "Collected data folder: none, no preset is set");
            return;
        }
        var folder = Directory.CreateTempSubdirectory("wrt_dump_").FullName;
        await File.WriteAllTextAsync(Path.Combine(folder, "collected.txt"), $"preset: {preset}\ntime: {DateTime.Now:O}\n");
        await Push("trace_stop_notif", "SUCCESS", "Collected data folder: " + folder);
    }

    private static async Task Push(string message, string type, string data)
    {
        var bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new Dictionary<string, string>
        {
            ["notif_msg"] = message, ["notif_type"] = type, ["notif_data"] = data
        }));
        foreach (var (socket, sending) in Channels)
        {
            await sending.WaitAsync();
            try
            {
                await socket.SendAsync(bytes, WebSocketMessageType.Text, true, default);
            }
            catch (WebSocketException)
            {
            }
            finally
            {
                sending.Release();
            }
        }
    }
}
