using System.IO.Pipes;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using AldaRia.Contracts.Grpc;
using AldaRia.Contracts.Ipc;
using AldaRia.Contracts.Manage;
using AldaRia.Contracts.PolicyGuard;

namespace AldaRia.Agent.Service.PolicyGuard;

/// <summary>
/// The LocalSystem Policy Guard service: the named-pipe front-end plus a repair loop. Each connection is served
/// on its own task and is dropped two minutes after it opens.
/// </summary>
public sealed class PolicyPipeServer : BackgroundService
{
    /// <summary>A request is a tiny envelope; refuse anything much larger before Protobuf touches it.</summary>
    private const int MaxRequest = 1 << 20;

    private readonly PolicyAgentCore _core;

    public PolicyPipeServer()
    {
        var store = new PolicyStore();
        // Failing to lock the store directory is logged and tolerated, so the service still starts
        // and serves.
        try { store.Secure(); } catch (Exception e) { ServiceLog.Warn("policyguard: could not secure " + store.Dir + ": " + e.Message); }
        _core = new PolicyAgentCore(store, new WindowsRegistry(), Version, log: m => ServiceLog.Info("policyguard: " + m));
    }

    /// <summary>The build version: the informational version without its source suffix, else the assembly version.</summary>
    public static string Version =>
        typeof(PolicyPipeServer).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion.Split('+')[0]
        ?? typeof(PolicyPipeServer).Assembly.GetName().Version?.ToString() ?? "0";

    /// <summary>
    /// Undo everything this agent changed on this box, in-process.
    /// </summary>
    public static PolicyEngine.Outcome RevertAll() =>
        new PolicyAgentCore(new PolicyStore(), new WindowsRegistry(), Version, log: m => ServiceLog.Info("policyguard: " + m)).RevertAll();

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        ServiceLog.Info("policyguard: pipe " + PolicyStore.PolicyPipe + ", version " + Version);
        // The repair loop shares the service token, so it ends when the host stops; its task is
        // never awaited.
        _ = Task.Run(() => RepairLoopAsync(ct), ct);
        while (!ct.IsCancellationRequested)
        {
            NamedPipeServerStream pipe;
            try
            {
                // A fresh server instance is created for every accepted client, with at most 8
                // open at once, so each connection owns its own stream.
                pipe = NamedPipeServerStreamAcl.Create(
                    PolicyStore.PolicyPipe, PipeDirection.InOut, 8, PipeTransmissionMode.Byte, PipeOptions.Asynchronous,
                    0, 0, Security());
            }
            catch (Exception ex)
            {
                ServiceLog.Error("policyguard: pipe create failed: " + ex.Message);
                // Waits five seconds before retrying so a persistent create failure doesn't spin;
                // cancellation during the wait ends the service.
                await Task.Delay(5000, ct).ConfigureAwait(false);
                continue;
            }
            try { await pipe.WaitForConnectionAsync(ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { await pipe.DisposeAsync(); break; }
            catch (Exception ex)
            {
                ServiceLog.Warn("policyguard: accept failed: " + ex.Message);
                await pipe.DisposeAsync();
                continue;
            }
            // The served pipe is handed off and disposed by ServeAsync, so the accept loop never
            // touches it again.
            _ = Task.Run(() => ServeAsync(pipe, ct), ct);
        }
    }

    /// <summary>Re-apply the policy every minute, so a casual unset or tool reset heals promptly.</summary>
    private async Task RepairLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try { _core.Apply(); }
            catch (Exception ex) { ServiceLog.Error("policyguard: apply failed: " + ex.Message); }
            // Apply runs first and then waits, so the policy is enforced as soon as the service
            // starts.
            try { await Task.Delay(TimeSpan.FromMinutes(1), ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>One client, its commands in turn. The connection is dropped two minutes after it opens.</summary>
    private async Task ServeAsync(NamedPipeServerStream pipe, CancellationToken ct)
    {
        try
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The two-minute limit counts from connection open, not from the last request, so even
            // an active client is cut off.
            cts.CancelAfter(TimeSpan.FromMinutes(2));
            // A null frame means the client closed cleanly, which ends the loop.
            while (await PipeFraming.ReadAsync(pipe, cts.Token).ConfigureAwait(false) is var (type, payload))
            {
                // The size check happens before Handle, so an oversized payload is never parsed by
                // Protobuf.
                var reply = payload.Length > MaxRequest ? Fail("Request too large.") : Handle((PolicyPipe.Msg)type, payload);
                // Every reply uses frame type 0x80 with a JSON body, whatever the request type
                // was.
                await PipeFraming.WriteAsync(pipe, (byte)PolicyPipe.Msg.Reply, Encoding.UTF8.GetBytes(ManageProtocol.ToJson(reply)), cts.Token).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { ServiceLog.Warn("policyguard: client dropped: " + ex.Message); }
        finally { await pipe.DisposeAsync(); }
    }

    /// <summary>Status / Policy / Signed; a store fault is Fail, never a crash.</summary>
    private PolicyPipe.PipeReply Handle(PolicyPipe.Msg type, byte[] payload)
    {
        try
        {
            switch (type)
            {
                case PolicyPipe.Msg.Status: return Ok(_core.Status());
                case PolicyPipe.Msg.Get: return Ok(_core.Policy());
                case PolicyPipe.Msg.Signed:
                {
                    ManageEnvelope env;
                    // Only a Protobuf parse failure is reported as malformed; errors from Signed
                    // fall to the outer catch and return their message.
                    try { env = ManageEnvelope.Parser.ParseFrom(payload); }
                    catch { return Fail("The request is malformed."); }
                    var (status, fail) = _core.Signed(env);
                    return fail is null ? Ok(status) : Fail(fail);
                }
                // Unknown message values, including ones from newer clients, get a Fail rather
                // than dropping the connection.
                default: return Fail("Unknown request (update AldaRia).");
            }
        }
        catch (Exception e) { ServiceLog.Error($"policyguard: {type} failed: {e}"); return Fail(e.Message); }
    }

    private static PolicyPipe.PipeReply Ok(object value) => new() { Ok = true, Json = ManageProtocol.ToJson(value) };
    private static PolicyPipe.PipeReply Fail(string error) => new() { Ok = false, Error = error };

    /// <summary>SYSTEM and Administrators full control, Authenticated Users read-write, and the network denied —
    /// the store under it is separately locked, so this is the socket boundary, not the only one.</summary>
    private static PipeSecurity Security()
    {
        var sec = new PipeSecurity();
        sec.SetOwner(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null));
        sec.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), PipeAccessRights.FullControl, AccessControlType.Allow));
        sec.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null), PipeAccessRights.FullControl, AccessControlType.Allow));
        sec.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null), PipeAccessRights.ReadWrite, AccessControlType.Allow));
        // The explicit deny for the network SID is what keeps remote callers out, even those who
        // are also authenticated users.
        sec.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.NetworkSid, null), PipeAccessRights.FullControl, AccessControlType.Deny));
        return sec;
    }
}
