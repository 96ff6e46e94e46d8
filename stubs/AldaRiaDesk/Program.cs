// STAND-IN for the AldaRia desktop app, which serves the control pipe and drives the desks; that app is not in this repository
// and is not rebuilt here. This console program serves this user's control pipe with the library's ControlProtocol and answers
// every command `aldaria mcp` sends from its own state: its id and address book come from desks.json beside it, sessions are
// what connect opened, the screen is a plain picture it draws, input is checked and logged, exec runs `sh -c` on this machine,
// and diagnostics report this machine's network interfaces.
using System.Diagnostics;
using System.IO.Compression;
using System.IO.Pipes;
using System.Net.NetworkInformation;
using System.Text.Json;
using AldaRia.Control;

var book = JsonSerializer.Deserialize<Book>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "desks.json")), ControlProtocol.Json)!;
var desk = new Desk(book);
Console.Error.WriteLine($"AldaRia desk stand-in {book.Self}: serving pipe {ControlProtocol.PipeName}; Ctrl+C stops it.");
using var stop = new CancellationTokenSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Cancel(); };
try
{
    while (true)
    {
        var pipe = new NamedPipeServerStream(ControlProtocol.PipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
            PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        await pipe.WaitForConnectionAsync(stop.Token);
        _ = Task.Run(async () =>
        {
            await using var _ = pipe;
            try
            {
                var request = await ControlProtocol.ReadAsync<ControlRequest>(pipe, ControlProtocol.Request, stop.Token);
                if (request is not null) await ControlProtocol.WriteAsync(pipe, ControlProtocol.Reply, await desk.HandleAsync(request), stop.Token);
            }
            catch (Exception e) { Console.Error.WriteLine("client dropped: " + e.Message); }
        });
    }
}
catch (OperationCanceledException) { }

record Entry(string Id, string Name, bool Online);
record Book(string Self, List<Entry> Desks);
record Session(string Id, string Name, bool Hidden, bool Control, DateTimeOffset Since);

sealed class Desk(Book book)
{
    static readonly string[] Actions = ["move", "click", "double", "right", "scroll", "text", "key", "combo"];
    readonly object _gate = new();
    readonly Dictionary<string, Session> _sessions = [];
    readonly List<string> _activity = [];

    public async Task<ControlResponse> HandleAsync(ControlRequest r)
    {
        var args = new Dictionary<string, string?>(r.Args ?? [], StringComparer.OrdinalIgnoreCase);
        Log($"{r.Command} {string.Join(' ', args.Select(a => a.Value == "" ? a.Key : $"{a.Key}={a.Value}"))}");
        try
        {
            return r.Command switch
            {
                "status" => Ok(new { id = book.Self, server = "none (stand-in)", version = "stand-in", sessions = Sessions() }),
                "desks" => Ok(book.Desks.Where(d => !args.TryGetValue("filter", out var f) || f != "online" || d.Online)),
                "sessions" => Ok(Sessions()),
                "connect" => Connect(args),
                "disconnect" => Disconnect(args),
                "screenshot" => Screenshot(args),
                "input" => Input(args),
                "exec" => await ExecAsync(args),
                "diagnostics" => Diagnostics(args),
                "logs" => Logs(),
                "log" => Ok(Tail(int.Parse(args.GetValueOrDefault("lines") ?? "40"))),
                _ => Refuse("unknown command " + r.Command),
            };
        }
        catch (Exception e) when (e is FormatException or ArgumentException) { return Refuse(e.Message); }
    }

    Session[] Sessions() { lock (_gate) return _sessions.Values.ToArray(); }

    ControlResponse Connect(Dictionary<string, string?> args)
    {
        var id = args.GetValueOrDefault("id") ?? "";
        var entry = book.Desks.FirstOrDefault(d => d.Id == id);
        if (entry is null) return Refuse($"no desk {id} in the address book");
        if (!entry.Online) return Refuse($"desk {id} ({entry.Name}) is offline");
        var session = new Session(id, entry.Name, args.ContainsKey("hidden"), args.ContainsKey("control"), DateTimeOffset.Now);
        lock (_gate) _sessions[id] = session;
        return Ok(session);
    }

    ControlResponse Disconnect(Dictionary<string, string?> args)
    {
        lock (_gate)
        {
            if (args.ContainsKey("all")) { var n = _sessions.Count; _sessions.Clear(); return Ok(new { closed = n }); }
            if (Target(args, out var why) is not { } s) return Refuse(why);
            _sessions.Remove(s.Id);
            return Ok(new { closed = 1, id = s.Id });
        }
    }

    /// <summary>The open session a request is for: its id, or the only one open.</summary>
    Session? Target(Dictionary<string, string?> args, out string why)
    {
        why = "";
        lock (_gate)
        {
            if (args.GetValueOrDefault("id") is { Length: > 0 } id)
            {
                if (_sessions.TryGetValue(id, out var s)) return s;
                why = $"no open session with desk {id}: connect first";
                return null;
            }
            if (_sessions.Count == 1) return _sessions.Values.First();
            why = _sessions.Count == 0 ? "no open session: connect first" : "several sessions are open: say which id";
            return null;
        }
    }

    ControlResponse Screenshot(Dictionary<string, string?> args)
    {
        if (Target(args, out var why) is not { } s) return Refuse(why);
        var scale = double.Parse(args.GetValueOrDefault("scale") ?? "0.5", System.Globalization.CultureInfo.InvariantCulture);
        if (scale is < 0.1 or > 1) return Refuse("scale is 0.1 to 1");
        var (w, h) = ((int)(1920 * scale), (int)(1080 * scale));
        var path = args.GetValueOrDefault("out") ?? Path.Combine(Path.GetTempPath(), $"desk-{s.Id}.png");
        File.WriteAllBytes(path, Png.Plain(w, h, int.Parse(s.Id)));
        return Ok(new { id = s.Id, width = w, height = h, path });
    }

    ControlResponse Input(Dictionary<string, string?> args)
    {
        if (Target(args, out var why) is not { } s) return Refuse(why);
        if (!s.Control) return Refuse($"the session with desk {s.Id} has no control: connect with control");
        var action = args.GetValueOrDefault("action") ?? "";
        if (!Actions.Contains(action)) return Refuse($"unknown action '{action}': {string.Join(" | ", Actions)}");
        string? Need(string name) => args.GetValueOrDefault(name) is { Length: > 0 } v ? v : throw new ArgumentException($"action {action} needs {name}");
        double Fraction(string name) => double.Parse(Need(name)!, System.Globalization.CultureInfo.InvariantCulture) is var v and >= 0 and <= 1
            ? v : throw new ArgumentException($"{name} is a fraction of the screen, 0 to 1");
        var done = action switch
        {
            "move" or "click" or "double" or "right" => $"{action} at ({Fraction("x")}, {Fraction("y")})",
            "scroll" => $"scroll {int.Parse(Need("delta")!)}",
            "text" => $"type {Need("text")!.Length} characters",
            "key" => args.GetValueOrDefault("dir") is null or "tap" or "down" or "up"
                ? $"key {Need("key")} {args.GetValueOrDefault("dir") ?? "tap"}" : throw new ArgumentException("dir is tap, down or up"),
            _ => $"combo {Need("keys")}",
        };
        Log($"desk {s.Id}: {done}");
        return Ok(new { id = s.Id, done });
    }

    async Task<ControlResponse> ExecAsync(Dictionary<string, string?> args)
    {
        if (Target(args, out var why) is not { } s) return Refuse(why);
        var timeout = int.Parse(args.GetValueOrDefault("timeout") ?? "60000");
        if (timeout is < 1000 or > 300000) return Refuse("timeout is 1000 to 300000 ms");
        var psi = new ProcessStartInfo("sh") { RedirectStandardOutput = true, RedirectStandardError = true };
        psi.ArgumentList.Add("-c");
        psi.ArgumentList.Add(args.GetValueOrDefault("cmd") ?? throw new ArgumentException("exec needs cmd"));
        using var p = Process.Start(psi)!;
        var output = p.StandardOutput.ReadToEndAsync();
        var errors = p.StandardError.ReadToEndAsync();
        using var cts = new CancellationTokenSource(timeout);
        try { await p.WaitForExitAsync(cts.Token); }
        catch (OperationCanceledException) { p.Kill(entireProcessTree: true); return Refuse($"the command ran past {timeout} ms and was stopped"); }
        Log($"desk {s.Id}: exec exited {p.ExitCode}");
        return Ok(new { id = s.Id, exitCode = p.ExitCode, output = await output, errors = await errors });
    }

    ControlResponse Diagnostics(Dictionary<string, string?> args)
    {
        if (Target(args, out var why) is not { } s) return Refuse(why);
        var full = args.ContainsKey("full");
        return Ok(new
        {
            id = s.Id,
            interfaces = NetworkInterface.GetAllNetworkInterfaces().Select(n => new
            {
                name = n.Name,
                status = n.OperationalStatus.ToString(),
                addresses = n.GetIPProperties().UnicastAddresses.Select(a => a.Address.ToString()),
                gateways = full ? n.GetIPProperties().GatewayAddresses.Select(g => g.Address.ToString()) : null,
            }),
        });
    }

    ControlResponse Logs()
    {
        var path = Path.Combine(Path.GetTempPath(), $"aldaria-logs-{Guid.NewGuid():N}.zip");
        using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
        using (var w = new StreamWriter(zip.CreateEntry("activity.log").Open()))
            foreach (var line in Tail(int.MaxValue)) w.WriteLine(line);
        return Ok(new { path });
    }

    string[] Tail(int lines) { lock (_gate) return _activity.Skip(Math.Max(0, _activity.Count - lines)).ToArray(); }

    void Log(string line) { lock (_gate) _activity.Add($"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss} {line}"); }

    static ControlResponse Ok(object data) => new() { Ok = true, Data = JsonSerializer.SerializeToElement(data, ControlProtocol.Json) };
    static ControlResponse Refuse(string error) => new() { Ok = false, Error = error };
}

/// <summary>A plain picture: a grey screen with a band of colour, as an 8-bit RGB PNG.</summary>
static class Png
{
    public static byte[] Plain(int width, int height, int seed)
    {
        var raw = new byte[(width * 3 + 1) * height];
        for (var y = 0; y < height; y++)
            for (var x = 0; x < width; x++)
            {
                var i = y * (width * 3 + 1) + 1 + x * 3;
                var band = y < height / 8;
                raw[i] = band ? (byte)seed : (byte)200;
                raw[i + 1] = band ? (byte)(seed >> 8) : (byte)200;
                raw[i + 2] = band ? (byte)(seed >> 16) : (byte)200;
            }
        var ms = new MemoryStream();
        ms.Write([0x89, (byte)'P', (byte)'N', (byte)'G', 0x0D, 0x0A, 0x1A, 0x0A]);
        var header = new byte[13];
        System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(header, width);
        System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), height);
        header[8] = 8; header[9] = 2;
        Chunk(ms, "IHDR", header);
        var packed = new MemoryStream();
        using (var z = new ZLibStream(packed, CompressionLevel.Fastest)) z.Write(raw);
        Chunk(ms, "IDAT", packed.ToArray());
        Chunk(ms, "IEND", []);
        return ms.ToArray();
    }

    static void Chunk(Stream s, string type, byte[] data)
    {
        var body = new byte[4 + data.Length];
        System.Text.Encoding.ASCII.GetBytes(type, body);
        data.CopyTo(body, 4);
        Span<byte> n = stackalloc byte[4];
        System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(n, data.Length);
        s.Write(n);
        s.Write(body);
        System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(n, Crc(body));
        s.Write(n);
    }

    static uint Crc(byte[] data)
    {
        var c = 0xFFFFFFFFu;
        foreach (var b in data)
        {
            c ^= b;
            for (var k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
        }
        return ~c;
    }
}
