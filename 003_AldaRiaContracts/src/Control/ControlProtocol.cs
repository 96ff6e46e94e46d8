using System.Text.Json;
using AldaRia.Contracts.Ipc;

namespace AldaRia.Control;

/// <summary>One command to the desktop app over its control pipe; a true switch is an empty value.</summary>
public sealed class ControlRequest
{
    public string Command { get; set; } = "";
    public Dictionary<string, string?>? Args { get; set; }
}

/// <summary>The desktop app's answer: <see cref="Error"/> when it refused, <see cref="Data"/> when it has something to say.</summary>
public sealed class ControlResponse
{
    public bool Ok { get; set; }
    public string? Error { get; set; }
    public JsonElement? Data { get; set; }
}

/// <summary>The control pipe: one per user, and on it one request and one reply, each a <see cref="PipeFraming"/> frame with a
/// JSON body.</summary>
public static class ControlProtocol
{
    public const byte Request = 0x01;
    public const byte Reply = 0x81;

    /// <summary>The pipe of the AldaRia running for this user.</summary>
    public static string PipeName => "AldaRia.Control." + Environment.UserName;

    /// <summary>The wire JSON: camelCase names.</summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>Indented and unescaped, for showing data to a person.</summary>
    public static readonly JsonSerializerOptions JsonPretty = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    public static Task WriteAsync<T>(Stream pipe, byte type, T message, CancellationToken ct) =>
        PipeFraming.WriteAsync(pipe, type, JsonSerializer.SerializeToUtf8Bytes(message, Json), ct);

    /// <summary>The next message of type <paramref name="type"/>; null when the pipe ended first.</summary>
    public static async Task<T?> ReadAsync<T>(Stream pipe, byte type, CancellationToken ct)
    {
        var frame = await PipeFraming.ReadAsync(pipe, ct).ConfigureAwait(false);
        if (frame is not var (got, body)) return default;
        if (got != type) throw new InvalidDataException($"control pipe frame of type {got}, not {type}");
        return JsonSerializer.Deserialize<T>(body, Json);
    }
}
