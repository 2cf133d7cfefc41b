// Stand-in for the named-pipe server NamedPipeClientWrapper talks to. On the connection pipe
// "<name>" it writes a new session id as a JSON string line, then serves "<name>_<id>": each
// JSON line in gets back {"Echo": <that message>, "Received": <messages so far this session>};
// and "<name>_<id>_Events": each message received is pushed there again as a JSON line.
using System.IO.Pipes;
using System.Text.Json;
using System.Text.Json.Nodes;

class NamedPipeServer(string name)
{
    public async Task RunAsync()
    {
        while (true)
        {
            var connection = NewPipe(name);
            await connection.WaitForConnectionAsync();
            var id = Guid.NewGuid().ToString("N");
            var session = NewPipe($"{name}_{id}");
            var events = NewPipe($"{name}_{id}_Events");
            _ = ServeAsync(connection, session, events);
            await new StreamWriter(connection) { AutoFlush = true }.WriteLineAsync(JsonSerializer.Serialize(id));
        }
    }

    private static NamedPipeServerStream NewPipe(string pipeName) =>
        new(pipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);

    private static async Task ServeAsync(NamedPipeServerStream connection, NamedPipeServerStream session, NamedPipeServerStream events)
    {
        using (connection)
        using (session)
        using (events)
        {
            await Task.WhenAll(session.WaitForConnectionAsync(), events.WaitForConnectionAsync());
            var reader = new StreamReader(session);
            var replies = new StreamWriter(session) { AutoFlush = true };
            var pushes = new StreamWriter(events) { AutoFlush = true };
            var received = 0;
            try
            {
                for (var line = await reader.ReadLineAsync(); line != null; line = await reader.ReadLineAsync())
                {
                    var reply = new JsonObject { ["Echo"] = JsonNode.Parse(line), ["Received"] = ++received };
                    await replies.WriteLineAsync(reply.ToJsonString());
                    await pushes.WriteLineAsync(line);
                }
            }
            catch (IOException)
            {
                // the client closed its end
            }
        }
    }
}
