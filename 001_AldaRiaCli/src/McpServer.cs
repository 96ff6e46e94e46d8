using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using AldaRia.Control;

namespace AldaRia.Cli;

/// <summary>
/// A Model Context Protocol server over stdio: newline-delimited JSON-RPC on stdin and
/// stdout, one request per line. It exposes the AldaRia automation API as tools, so an
/// MCP-capable assistant can find a desk, open it, look at its screen, drive it and read
/// its diagnostics without any wrapper script.
///
/// Every tool call becomes one request to this computer's AldaRia over its control pipe.
///
/// Desks are real computers in use. Connect hidden (no tab) and disconnect when done.
/// </summary>
internal static class McpServer
{
    /// <summary>
    /// Newest first: Initialize falls back to the first entry.
    /// </summary>
    private static readonly string[] Versions = ["2025-06-18", "2025-03-26", "2024-11-05"];

    private const string IdHelp = "The desk's 9-digit AldaRia id (spaces allowed). Leave out to use the only open session.";

    private static readonly Tool[] Tools =
    [
        new("aldaria_status", "status", "This PC's AldaRia: its own id, server, version and open sessions.",
            Schema(new JsonObject()),
            TimeoutMs: 15000),
        new("aldaria_desks", "desks", "The address book: every desk with its id, name and whether it is online.",
            Schema(Props(("online_only", "boolean", "Only desks that are online now."))),
            TimeoutMs: 15000),
        new("aldaria_sessions", "sessions", "The remote sessions open right now.",
            Schema(new JsonObject()),
            TimeoutMs: 15000),
        new("aldaria_connect", "connect",
            "Open a session to a desk and wait until it is live. hidden=true (the default here) keeps it out " +
            "of the user's tabs; control=true asks for control. The desk may need its owner to accept, or an " +
            "unattended password set by its owner.",
            Schema(Props(("id", "string", "The desk's 9-digit id."),
                         ("hidden", "boolean", "Connect in the background, without opening a tab (default true)."),
                         ("control", "boolean", "Ask for control of the desk (needed for input)."),
                         ("wait_ms", "integer", "How long to wait for the session to become live (default 25000).")),
                required: "id"),
            TimeoutMs: 90000),
        new("aldaria_screenshot", "screenshot",
            "A fresh picture of the desk's screen, returned as an image. Works on a hidden session.",
            Schema(Props(("id", "string", IdHelp),
                         ("scale", "number", "Picture size, 0.1 to 1 (default 0.5)."))),
            TimeoutMs: 60000),
        new("aldaria_input", "input",
            "Drive the desk with the mouse and keyboard. x and y are fractions of the screen (0..1, from the " +
            "top left). Actions: move, click, double, right, scroll (delta), text (text), key (key, dir tap|down|up), " +
            "combo (keys like ctrl+c or win+r).",
            Schema(Props(("id", "string", IdHelp),
                         ("action", "string", "move | click | double | right | scroll | text | key | combo"),
                         ("x", "number", "0..1 across the screen."),
                         ("y", "number", "0..1 down the screen."),
                         ("delta", "integer", "Scroll amount, e.g. 120 or -120."),
                         ("text", "string", "Text to type (action text)."),
                         ("key", "string", "A key name: enter, esc, tab, f5, a … (action key)."),
                         ("dir", "string", "tap (default), down or up (action key)."),
                         ("keys", "string", "A combination such as ctrl+c, win+r, ctrl+alt+del (action combo).")),
                required: "action"),
            TimeoutMs: 30000),
        new("aldaria_exec", "exec",
            "Run a command on the desk and get its output and exit code. The desk runs it only when its owner " +
            "turned on remote commands; it is shown at the desk and written to the audit log.",
            Schema(Props(("id", "string", IdHelp),
                         ("cmd", "string", "The command text."),
                         ("shell", "string", "cmd (default) or powershell."),
                         ("elevated", "boolean", "Run with administrator rights. A desk without them shows the Windows prompt, which someone at (or driving) the desk must allow; the timeout covers that wait."),
                         ("timeout_ms", "integer", "How long the command may run on the desk (1000..300000, default 60000)."),
                         ("wait_ms", "integer", "How long to wait for the desk to let you in first (default 30000).")),
                required: "cmd"),
            TimeoutMs: 600000),
        new("aldaria_diagnostics", "diagnostics", "Run the desk's diagnostics: network, routes, its public address.",
            Schema(Props(("id", "string", IdHelp),
                         ("full", "boolean", "Include the full report."))),
            TimeoutMs: 120000),
        new("aldaria_logs", "logs", "Collect the desk's AldaRia logs into a zip on this PC.",
            Schema(Props(("id", "string", IdHelp),
                         ("days", "integer", "How many days back (default 2)."))),
            TimeoutMs: 180000),
        new("aldaria_disconnect", "disconnect", "Close a session (or all of them).",
            Schema(Props(("id", "string", IdHelp),
                         ("all", "boolean", "Close every open session."))),
            TimeoutMs: 15000),
        new("aldaria_activity", "log", "Recent lines of this AldaRia's activity log.",
            Schema(Props(("lines", "integer", "How many lines (default 40)."))),
            TimeoutMs: 15000)
    ];

    /// <summary>
    /// TimeoutMs is how long SendAsync waits for AldaRia. It is separate from the wait_ms and
    /// timeout_ms arguments the desk itself uses, so it is set longer than their defaults.
    /// </summary>
    private sealed record Tool(string Name, string Command, string Description, JsonObject Schema, int TimeoutMs = 200000);

    private static JsonObject Props(params (string Name, string Type, string Description)[] props) => new(
        props.Select(p => new KeyValuePair<string, JsonNode?>(p.Name, new JsonObject
        {
            ["type"] = p.Type,
            ["description"] = p.Description
        })));

    private static JsonObject Schema(JsonObject properties, params string[] required)
    {
        var s = new JsonObject { ["type"] = "object", ["properties"] = properties };
        // The required key is left out entirely when no field is required.
        if (required.Length > 0) s["required"] = new JsonArray(required.Select(r => (JsonNode?)r).ToArray());
        return s;
    }

    public static async Task<int> RunAsync(string machine)
    {
        Console.InputEncoding = Encoding.UTF8;
        // UTF-8 without a byte-order mark and a bare "\n" line ending, since each reply must be
        // exactly one JSON line; AutoFlush sends each reply as soon as it is written.
        var stdout = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false))
        {
            AutoFlush = true,
            NewLine = "\n"
        };
        // Status goes to stderr because stdout carries only protocol messages.
        Console.Error.WriteLine($"aldaria mcp: serving AldaRia tools for machine '{machine}' on stdio.");
        string? line;
        while ((line = await Console.In.ReadLineAsync()) != null)
        {
            // Blank lines are skipped without any reply.
            if (line.Length == 0) continue;
            JsonNode? request;
            try { request = JsonNode.Parse(line); }
            catch (JsonException) { await WriteAsync(stdout, Error(null, -32700, "Parse error")); continue; }
            if (request is not JsonObject msg) { await WriteAsync(stdout, Error(null, -32600, "Invalid request")); continue; }

            var id = msg["id"]?.DeepClone();
            // Requests without an id are notifications and get no reply, even when the method is
            // unknown. The id is deep-cloned so it can be put into the reply object; a JsonNode
            // can belong to only one parent.
            if (id is null) continue; // notification - nothing to answer

            try
            {
                var method = msg["method"]?.GetValue<string>();
                // Unknown methods yield null and are answered with -32601; a known method always
                // returns a non-null object, so null here means not found.
                var result = method switch
                {
                    "initialize" => Initialize(msg["params"] as JsonObject),
                    "ping" => new JsonObject(),
                    "tools/list" => new JsonObject { ["tools"] = new JsonArray(Tools.Select(Describe).ToArray()) },
                    "tools/call" => await CallAsync(machine, msg["params"] as JsonObject),
                    _ => null
                };
                await WriteAsync(stdout, result is not null
                    ? new JsonObject { ["jsonrpc"] = "2.0", ["id"] = id, ["result"] = result }
                    : Error(id, -32601, "Method not found: " + method));
            }
            catch (Exception error)
            {
                // Any exception while handling a request, such as a non-string method or tool
                // name, becomes a -32603 error for that id, and the loop keeps serving.
                await WriteAsync(stdout, Error(id, -32603, error.Message));
            }
        }
        // End of stdin ends the server with exit code 0.
        return 0;
    }

    private static JsonObject Initialize(JsonObject? p)
    {
        var asked = p?["protocolVersion"]?.GetValue<string>();
        return new JsonObject
        {
            ["protocolVersion"] = asked != null && Versions.Contains(asked) ? asked : Versions[0],
            ["capabilities"] = new JsonObject { ["tools"] = new JsonObject() },
            ["serverInfo"] = new JsonObject
            {
                ["name"] = "aldaria",
                ["title"] = "AldaRia",
                ["version"] = Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "1.0.0"
            },
            ["instructions"] =
                "Remote desktop tools for the AldaRia running on this computer. Find a desk with aldaria_desks, " +
                "open it with aldaria_connect (hidden by default), look with aldaria_screenshot, act with " +
                "aldaria_input or aldaria_exec, and close it with aldaria_disconnect. Desks are real computers in " +
                "use: look before you click, and ask the user before anything that changes or deletes data."
        };
    }

    private static JsonNode? Describe(Tool t) => new JsonObject
    {
        ["name"] = t.Name,
        ["description"] = t.Description,
        ["inputSchema"] = t.Schema.DeepClone()
    };

    /// <summary>Runs one tool by turning its arguments into a control request and its answer back into MCP content.</summary>
    private static async Task<JsonObject> CallAsync(string machine, JsonObject? p)
    {
        var name = p?["name"]?.GetValue<string>() ?? "";
        var tool = Tools.FirstOrDefault(t => t.Name == name);
        if (tool is null) return ToolError("Unknown tool: " + name);

        // Missing or non-object arguments are treated as an empty set.
        var args = p?["arguments"] as JsonObject ?? [];
        // Keys match without regard to case, so an id sent in any case is still found for the
        // digit filter below.
        var request = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
        foreach (var (key, value) in args)
        {
            if (value is null) continue;
            // Booleans become switches: true is sent as an empty value, which the control request
            // reads as a bare flag, and false is left out. Every other value, numbers included, is
            // passed as its JSON text.
            string? text = value is JsonValue scalar && scalar.TryGetValue(out bool flag)
                ? flag ? "" : null // a true boolean is a bare switch; a false one is simply omitted
                : value.ToString();
            if (text == null) continue;
            switch (key)
            {
                // Only the key matters here: any true online_only becomes filter=online, and a
                // false one never gets this far.
                case "online_only": request["filter"] = "online"; break;
                // The tool's wait_ms and timeout_ms are renamed to the control request's wait and
                // timeout.
                case "wait_ms": request["wait"] = text; break;
                case "timeout_ms": request["timeout"] = text; break;
                default: request[key] = text; break;
            }
        }

        // The desk's id is its spaced form; the pipe keys on the normalised one.
        if (request.TryGetValue("id", out var id)) request["id"] = new string(id.Where(char.IsDigit).ToArray());

        // Connect defaults to hidden only when the caller sent no hidden argument. An explicit
        // hidden=false is dropped above, so the request then has no hidden key and the session
        // opens in a tab.
        if (tool.Command == "connect" && !args.ContainsKey("hidden")) request["hidden"] = ""; // hidden by default
        string? shot = null;
        if (tool.Command == "screenshot")
        {
            if (!request.ContainsKey("scale")) request["scale"] = "0.5";
            // Each screenshot gets its own temp file, so calls running at the same time never
            // share a path. The picture is read back from this file and not from the response
            // data.
            shot = Path.Combine(Path.GetTempPath(), $"aldaria-mcp-{Guid.NewGuid():N}.png");
            request["out"] = shot;
        }

        ControlResponse? response;
        try { response = await Program.SendAsync(machine, new ControlRequest { Command = tool.Command, Args = request }, tool.TimeoutMs); }
        catch (TimeoutException) { return ToolError("AldaRia did not answer in time."); }
        // A null response means nothing answered on the control pipe, which is read as AldaRia not
        // running for this user.
        if (response is null) return ToolError("AldaRia is not running for this user on this computer. Start AldaRia, then try again.");
        if (!response.Ok) return ToolError(response.Error ?? "AldaRia refused the request.");

        var content = new JsonArray();
        // The response data is re-parsed into a JsonNode so it can be pretty-printed; with no data
        // the text is just "ok".
        var data = response.Data is { } d ? JsonNode.Parse(d.GetRawText()) : null;
        // A missing file is not an error: the reply then carries only the text part.
        if (shot is not null && File.Exists(shot))
        {
            try
            {
                content.Add(new JsonObject
                {
                    ["type"] = "image",
                    ["mimeType"] = "image/png",
                    ["data"] = Convert.ToBase64String(await File.ReadAllBytesAsync(shot))
                });
            }
            finally
            {
                // The temp file is removed whether or not reading it succeeded; a failure to
                // delete is ignored so that it never hides the image or the original error.
                try { File.Delete(shot); } catch (IOException) { }
            }
        }
        content.Add(new JsonObject { ["type"] = "text", ["text"] = data?.ToJsonString(ControlProtocol.JsonPretty) ?? "ok" });
        // Tool failures are returned as results with isError=true, not as JSON-RPC errors, so the
        // assistant sees the message.
        return new JsonObject { ["content"] = content, ["isError"] = false };
    }

    private static JsonObject ToolError(string message) => new()
    {
        ["content"] = new JsonArray(new JsonObject { ["type"] = "text", ["text"] = message }),
        ["isError"] = true
    };

    private static JsonObject Error(JsonNode? id, int code, string message) => new()
    {
        ["jsonrpc"] = "2.0",
        ["id"] = id,
        ["error"] = new JsonObject { ["code"] = code, ["message"] = message }
    };

    private static Task WriteAsync(StreamWriter stdout, JsonObject message)
        => stdout.WriteLineAsync(message.ToJsonString());
}
