/*
 * Stand-in for the folder-sync web service, written from the calls that GalmeLix makes, for the
 * loopback --integration-test job. It serves /api/folder-sync/v1/{action}/ on a free 127.0.0.1
 * port for one fresh bearer token and one binding at revision 1, keeping bindings, transfers and
 * inventories in memory. Run: dotnet run --project stubs/FolderService -- FIXTURE, which writes
 * { origin, synthetic, binding, token } to FIXTURE and serves until stopped.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;

namespace FolderService;

public static class FolderService
{
    sealed class Binding
    {
        public string Id = Guid.NewGuid().ToString();
        public int Revision = 1;
        public long Sequence;
        public bool Removed;
        public string Label = "";
        public string[] Observed = [];
    }

    sealed class Transfer
    {
        public string Id = Guid.NewGuid().ToString();
        public long Size;
        public string Sha256 = "", Record = "";
        public int Position;
        public long Sequence;
        public Binding Binding = null!;
        public readonly MemoryStream Bytes = new();
    }

    sealed class Refused(int status, string code) : Exception(code)
    {
        public readonly int Status = status;
    }

    public static void Main(string[] args)
    {
        var (origin, binding, token) = Start();
        File.WriteAllText(args[0], JsonSerializer.Serialize(new { origin, synthetic = true, binding, token }));
        Console.WriteLine("Serving " + origin + "; fixture " + args[0]);
        Thread.Sleep(Timeout.Infinite);
    }

    /// <summary>
    /// Starts listening on a free loopback port and returns the origin, the one binding and the
    /// token that the service accepts. Requests are served one at a time until the process ends.
    /// </summary>
    public static (string Origin, string Binding, string Token) Start()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var origin = $"http://127.0.0.1:{port}";
        var listener = new HttpListener();
        listener.Prefixes.Add(origin + "/");
        listener.Start();
        var token = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));
        var bindings = new Dictionary<string, Binding>();
        var first = new Binding { Label = "Synthetic" };
        bindings[first.Id] = first;
        var transfers = new Dictionary<string, Transfer>();
        var requests = new Dictionary<string, Transfer>();
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                var context = await listener.GetContextAsync();
                int status = 200;
                object reply;
                try
                {
                    if (context.Request.Headers["Authorization"] != "Bearer " + token) throw new Refused(401, "unauthorized");
                    var segments = context.Request.Url!.AbsolutePath.Trim('/').Split('/');
                    if (segments.Length != 4 || segments[0] != "api" || segments[1] != "folder-sync" || segments[2] != "v1") throw new Refused(404, "not_found");
                    using var body = JsonDocument.Parse(context.Request.HasEntityBody ? new StreamReader(context.Request.InputStream).ReadToEnd() : "{}");
                    reply = Handle(segments[3], body.RootElement, bindings, transfers, requests);
                }
                catch (Refused refused) { status = refused.Status; reply = new { error = refused.Message }; }
                catch (Exception error) when (error is KeyNotFoundException or InvalidOperationException or FormatException or JsonException) { status = 400; reply = new { error = "invalid_request" }; }
                context.Response.StatusCode = status;
                context.Response.ContentType = "application/json";
                var bytes = JsonSerializer.SerializeToUtf8Bytes(reply);
                await context.Response.OutputStream.WriteAsync(bytes);
                context.Response.Close();
            }
        });
        return (origin, first.Id, token);
    }

    static object Handle(string action, JsonElement input, Dictionary<string, Binding> bindings, Dictionary<string, Transfer> transfers, Dictionary<string, Transfer> requests)
    {
        string Text(string name) => input.GetProperty(name).GetString() ?? throw new Refused(400, "invalid_request");
        Binding Current() => bindings.GetValueOrDefault(Text("binding")) ?? throw new Refused(404, "binding_not_found");
        Binding Fenced()
        {
            var binding = Current();
            if (input.GetProperty("revision").GetInt32() != binding.Revision) throw new Refused(409, "binding_changed");
            return binding;
        }
        object List() => new { bindings = bindings.Values.Select(b => new { id = b.Id, revision = b.Revision, sequence = b.Sequence, active = !b.Removed, removed = b.Removed }).ToArray() };
        switch (action)
        {
            case "heartbeat" or "state":
                return List();
            case "bind":
            {
                var binding = new Binding { Label = Text("label") };
                bindings[binding.Id] = binding;
                return new { binding = binding.Id, revision = binding.Revision };
            }
            case "configure" or "restore":
            {
                var binding = Fenced();
                if (input.TryGetProperty("label", out var label)) binding.Label = label.GetString() ?? binding.Label;
                binding.Revision++;
                if (action == "restore") binding.Removed = false;
                return new { binding = binding.Id, revision = binding.Revision };
            }
            case "remove" or "leave":
            {
                // A removal repeated after a lost reply answers as done.
                var binding = Current();
                if (!binding.Removed)
                {
                    binding = Fenced();
                    binding.Removed = true;
                    binding.Revision++;
                }
                return new { binding = binding.Id, revision = binding.Revision, removed = true };
            }
            case "begin":
            {
                var binding = Current();
                if (binding.Removed) throw new Refused(409, "binding_removed");
                binding = Fenced();
                var key = Text("request_key");
                if (!requests.TryGetValue(key, out var transfer))
                {
                    transfer = new Transfer { Binding = binding, Size = input.GetProperty("size").GetInt64(), Sha256 = Text("sha256"), Sequence = input.GetProperty("sequence").GetInt64() };
                    requests[key] = transfers[transfer.Id] = transfer;
                }
                return transfer.Record != ""
                    ? new { complete = true, record = transfer.Record }
                    : new { complete = false, transfer = transfer.Id, received = transfer.Bytes.Length, next_position = transfer.Position };
            }
            case "chunk":
            {
                var transfer = transfers.GetValueOrDefault(Text("transfer")) ?? throw new Refused(404, "transfer_not_found");
                if (transfer.Record != "") throw new Refused(409, "transfer_complete");
                var content = input.GetProperty("content").GetBytesFromBase64();
                if (Convert.ToHexStringLower(SHA256.HashData(content)) != Text("sha256")) throw new Refused(400, "chunk_hash");
                if (input.GetProperty("position").GetInt32() != transfer.Position) throw new Refused(400, "chunk_order");
                if (transfer.Bytes.Length + content.Length > transfer.Size) throw new Refused(400, "chunk_size");
                transfer.Bytes.Write(content);
                transfer.Position++;
                return new { ok = true, received = transfer.Bytes.Length };
            }
            case "finish":
            {
                var transfer = transfers.GetValueOrDefault(Text("transfer")) ?? throw new Refused(404, "transfer_not_found");
                if (transfer.Record == "")
                {
                    if (transfer.Bytes.Length != transfer.Size || Convert.ToHexStringLower(SHA256.HashData(transfer.Bytes.ToArray())) != transfer.Sha256)
                        throw new Refused(400, "transfer_mismatch");
                    transfer.Record = Guid.NewGuid().ToString();
                    transfer.Binding.Sequence = Math.Max(transfer.Binding.Sequence, transfer.Sequence);
                }
                return new { complete = true, record = transfer.Record };
            }
            case "inventory":
            {
                var binding = Fenced();
                binding.Observed = input.GetProperty("source_ids").EnumerateArray().Select(id => id.GetString() ?? "").ToArray();
                return new { ok = true };
            }
            default:
                throw new Refused(404, "unknown_action");
        }
    }
}
