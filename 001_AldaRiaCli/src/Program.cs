using System.IO.Pipes;
using AldaRia.Control;

namespace AldaRia.Cli;

/// <summary>The <c>aldaria</c> command line.</summary>
internal static class Program
{
    /// <summary>How long to look for AldaRia on its pipe before saying it is not running.</summary>
    private const int ConnectTimeoutMs = 2000;

    private static async Task<int> Main(string[] args)
    {
        if (args is ["mcp"]) return await McpServer.RunAsync(".");
        Console.Error.WriteLine("usage: aldaria mcp");
        return 2;
    }

    /// <summary>Sends one request to the AldaRia on <paramref name="machine"/> and returns its reply; null when nothing answers on its
    /// control pipe. Throws <see cref="TimeoutException"/> when no reply comes within <paramref name="timeoutMs"/>.</summary>
    public static async Task<ControlResponse?> SendAsync(string machine, ControlRequest request, int timeoutMs)
    {
        await using var pipe = new NamedPipeClientStream(machine, ControlProtocol.PipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        try { await pipe.ConnectAsync(ConnectTimeoutMs); }
        catch (Exception e) when (e is TimeoutException or IOException) { return null; }
        using var cts = new CancellationTokenSource(timeoutMs);
        try
        {
            await ControlProtocol.WriteAsync(pipe, ControlProtocol.Request, request, cts.Token);
            return await ControlProtocol.ReadAsync<ControlResponse>(pipe, ControlProtocol.Reply, cts.Token)
                ?? throw new IOException("AldaRia closed the control pipe without an answer.");
        }
        catch (OperationCanceledException) when (cts.IsCancellationRequested) { throw new TimeoutException(); }
    }
}
