using System.Diagnostics;
using System.Text.Json.Nodes;

namespace AldaRia.Tests;

/// <summary>Drives <c>aldaria mcp</c> over its stdin and stdout; both classes share the user's one control pipe, so they run in turn.</summary>
[CollectionDefinition("control pipe")]
public class ControlPipeCollection;

/// <summary>
/// Launches built assemblies through dotnet with all three standard streams redirected; callers own
/// the process.
/// </summary>
internal static class Mcp
{
    public static Process Start(string dll, params string[] args)
    {
        var psi = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, dll));
        foreach (var a in args) psi.ArgumentList.Add(a);
        return Process.Start(psi)!;
    }

    /// <summary>Sends the lines to a fresh <c>aldaria mcp</c> and returns what it answered, one reply a line.</summary>
    public static async Task<JsonNode[]> Ask(params string[] lines)
    {
        using var p = Start("aldaria.dll", "mcp");
        foreach (var line in lines) await p.StandardInput.WriteLineAsync(line);
        // Closing stdin is the end-of-input signal that lets mcp answer and exit.
        p.StandardInput.Close();
        // A hung server fails the test after 60 s instead of blocking the run.
        var output = await p.StandardOutput.ReadToEndAsync().WaitAsync(TimeSpan.FromSeconds(60));
        await p.WaitForExitAsync();
        Assert.Equal(0, p.ExitCode);
        // One JSON-RPC message a line; blank lines are dropped.
        return output.Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(l => JsonNode.Parse(l)!).ToArray();
    }

    /// <summary>One tools/call; its result.</summary>
    public static async Task<JsonNode> Call(string tool, object? arguments = null)
    {
        var request = new JsonObject { ["jsonrpc"] = "2.0", ["id"] = 1, ["method"] = "tools/call",
            ["params"] = new JsonObject { ["name"] = tool, ["arguments"] = System.Text.Json.JsonSerializer.SerializeToNode(arguments ?? new { }) } };
        // A single request gets a single reply, hence index 0.
        return (await Ask(request.ToJsonString()))[0]["result"]!;
    }

    /// <summary>
    /// Takes the last content item, since a result may put other items, such as an image, first.
    /// </summary>
    public static string Text(JsonNode result) => result["content"]!.AsArray().Last()!["text"]!.GetValue<string>();
    public static bool IsError(JsonNode result) => result["isError"]!.GetValue<bool>();
}

/// <summary>The desktop app's stand-in, serving this user's control pipe while the tests of a class run.</summary>
public sealed class DeskStandIn : IDisposable
{
    private readonly Process _desk = Mcp.Start("AldaRiaDesk.dll");

    public DeskStandIn()
    {
        // Blocks until the desk reports its pipe is up, so no test races it; if the process exits
        // first, ReadLine gives null and the wait ends.
        while (_desk.StandardError.ReadLine() is { } line && !line.Contains("serving pipe")) { }
    }

    /// <summary>
    /// Waiting for exit frees the pipe before the next class in the collection starts.
    /// </summary>
    public void Dispose() { _desk.Kill(); _desk.WaitForExit(); _desk.Dispose(); }
}

/// <summary>
/// Shares the collection with McpWithoutDeskTests, which needs no desk serving, so the two never
/// overlap.
/// </summary>
[Collection("control pipe")]
public class McpTests : IClassFixture<DeskStandIn>
{
    [Fact]
    public async Task InitializePingAndToolsList()
    {
        var replies = await Mcp.Ask(
            """{"jsonrpc":"2.0","id":1,"method":"initialize","params":{"protocolVersion":"2024-11-05"}}""",
            """{"jsonrpc":"2.0","method":"notifications/initialized"}""",
            """{"jsonrpc":"2.0","id":2,"method":"ping"}""",
            """{"jsonrpc":"2.0","id":3,"method":"tools/list"}""");
        // The notification gets no reply, so four lines yield three replies.
        Assert.Equal(3, replies.Length);
        Assert.Equal("2024-11-05", replies[0]["result"]!["protocolVersion"]!.GetValue<string>());
        Assert.Empty(replies[1]["result"]!.AsObject());
        // Tracks the exact tool count; adding or removing a tool must update it.
        Assert.Equal(11, replies[2]["result"]!["tools"]!.AsArray().Count);
    }

    [Fact]
    public async Task StatusDesksAndSessionsComeFromTheDesk()
    {
        Assert.Contains("100200300", Mcp.Text(await Mcp.Call("aldaria_status")));
        var online = Mcp.Text(await Mcp.Call("aldaria_desks", new { online_only = true }));
        Assert.Contains("Back office", online);
        Assert.DoesNotContain("Storage PC", online);
        Assert.Contains("Storage PC", Mcp.Text(await Mcp.Call("aldaria_desks")));
        await Mcp.Call("aldaria_connect", new { id = "234 567 890" });
        // The spaced id given to connect is listed without spaces.
        Assert.Contains("234567890", Mcp.Text(await Mcp.Call("aldaria_sessions")));
    }

    [Fact]
    public async Task ConnectKeepsItsSwitchesAndRefusesUnknownOrOfflineDesks()
    {
        var session = JsonNode.Parse(Mcp.Text(await Mcp.Call("aldaria_connect", new { id = "123456789", control = true })))!;
        // Hidden defaults to true when not passed; control is kept as given.
        Assert.True(session["hidden"]!.GetValue<bool>() && session["control"]!.GetValue<bool>());
        var shown = JsonNode.Parse(Mcp.Text(await Mcp.Call("aldaria_connect", new { id = "234567890", hidden = false })))!;
        Assert.False(shown["hidden"]!.GetValue<bool>());
        Assert.True(Mcp.IsError(await Mcp.Call("aldaria_connect", new { id = "999999999" })));
        Assert.Contains("offline", Mcp.Text(await Mcp.Call("aldaria_connect", new { id = "345678901" })));

        Assert.False(Mcp.IsError(await Mcp.Call("aldaria_disconnect", new { id = "123456789" })));
        Assert.Contains("no open session", Mcp.Text(await Mcp.Call("aldaria_screenshot", new { id = "123456789" })));
        Assert.False(Mcp.IsError(await Mcp.Call("aldaria_disconnect", new { all = true })));
        Assert.Equal("[]", Mcp.Text(await Mcp.Call("aldaria_sessions")));
    }

    [Fact]
    public async Task ScreenshotComesBackAsAnImage()
    {
        await Mcp.Call("aldaria_connect", new { id = "123456789" });
        var result = await Mcp.Call("aldaria_screenshot", new { id = "123456789", scale = 0.25 });
        var image = result["content"]![0]!;
        Assert.Equal("image", image["type"]!.GetValue<string>());
        var png = Convert.FromBase64String(image["data"]!.GetValue<string>());
        Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, png[..4]);
        // PNG width sits big-endian at byte 16; 480 at scale 0.25 means a 1920-pixel-wide source.
        Assert.Equal(480, System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(16)));
    }

    [Fact]
    public async Task InputIsCheckedAndLogged()
    {
        await Mcp.Call("aldaria_connect", new { id = "123456789", control = true });
        Assert.False(Mcp.IsError(await Mcp.Call("aldaria_input", new { id = "123456789", action = "combo", keys = "ctrl+c" })));
        // Coordinates are fractions of the screen, so x = 2 is refused while y = 0.5 passes.
        Assert.Contains("x is a fraction", Mcp.Text(await Mcp.Call("aldaria_input", new { id = "123456789", action = "click", x = 2, y = 0.5 })));
        Assert.Contains("unknown action", Mcp.Text(await Mcp.Call("aldaria_input", new { id = "123456789", action = "jump" })));
        Assert.Contains("combo ctrl+c", Mcp.Text(await Mcp.Call("aldaria_activity", new { lines = 5 })));
    }

    [Fact]
    public async Task ExecReturnsOutputAndExitCode()
    {
        await Mcp.Call("aldaria_connect", new { id = "123456789" });
        var result = JsonNode.Parse(Mcp.Text(await Mcp.Call("aldaria_exec", new { id = "123456789", cmd = "echo from-desk; exit 3" })))!;
        // The exit code passes through and the output keeps its trailing newline.
        Assert.Equal((3, "from-desk\n"), (result["exitCode"]!.GetValue<int>(), result["output"]!.GetValue<string>()));
    }

    [Fact]
    public async Task DiagnosticsAndLogs()
    {
        await Mcp.Call("aldaria_connect", new { id = "123456789" });
        Assert.Contains("127.0.0.1", Mcp.Text(await Mcp.Call("aldaria_diagnostics", new { id = "123456789" })));
        var zip = JsonNode.Parse(Mcp.Text(await Mcp.Call("aldaria_logs", new { id = "123456789" })))!["path"]!.GetValue<string>();
        using (var archive = System.IO.Compression.ZipFile.OpenRead(zip))
            Assert.Contains("diagnostics", new StreamReader(archive.GetEntry("activity.log")!.Open()).ReadToEnd());
        // The returned archive stays on disk until the caller deletes it.
        File.Delete(zip);
    }

    [Fact]
    public async Task WrongCallsGetTheirErrors()
    {
        var replies = await Mcp.Ask("{not json", """{"jsonrpc":"2.0","id":7,"method":"resources/list"}""",
            """{"jsonrpc":"2.0","id":8,"method":"tools/call","params":{"name":"aldaria_fly"}}""");
        // -32700 is the JSON-RPC parse error and -32601 method not found; an unknown tool is a
        // tool result, not a protocol error.
        Assert.Equal(-32700, replies[0]["error"]!["code"]!.GetValue<int>());
        Assert.Equal(-32601, replies[1]["error"]!["code"]!.GetValue<int>());
        Assert.Contains("Unknown tool", Mcp.Text(replies[2]["result"]!));
    }
}

[Collection("control pipe")]
public class McpWithoutDeskTests
{
    [Fact]
    public async Task AToolCallSaysAldaRiaIsNotRunning()
    {
        var result = await Mcp.Call("aldaria_status");
        Assert.True(Mcp.IsError(result));
        Assert.Contains("not running", Mcp.Text(result));
    }
}
