using System.Security.Cryptography;
using System.Text.Json;
using AldaRia.Contracts.Grpc;
using AldaRia.Contracts.Manage;
using AldaRia.Contracts.PolicyGuard;

namespace AldaRia.Agent.Service.PolicyGuard;

/// <summary>The Policy Guard behind its pipe: the repair loop's apply, the status, and setting the policy from a signed envelope.</summary>
public sealed class PolicyAgentCore(PolicyStore store, IRegistryAccess registry, string version, Action<string> log)
{
    /// <summary>What <see cref="Status"/> reports.</summary>
    public sealed record StatusReport(string Version, PolicyMode Mode, int Values, int Differing, int HeldForUndo,
        DateTimeOffset? LastApply, string? LastError);

    private readonly object _gate = new();
    private readonly PolicyEngine _engine = new(registry);
    private DateTimeOffset? _lastApply;
    private string? _lastError;

    /// <summary>Applies the stored policy once, as the repair loop does every minute.</summary>
    public PolicyEngine.Outcome Apply()
    {
        lock (_gate)
        {
            var policy = store.Policy;
            if (policy is null) return new PolicyEngine.Outcome(0, 0, 0, []);
            var undo = store.Undo;
            var outcome = _engine.Apply(policy, undo);
            store.Undo = undo;
            _lastApply = DateTimeOffset.Now;
            _lastError = outcome.Errors.Count > 0 ? string.Join("; ", outcome.Errors) : null;
            if (outcome.Written > 0 || outcome.Restored > 0 || outcome.Errors.Count > 0)
                log($"{policy.Mode}: {outcome.Written} written, {outcome.Differing} differing, {outcome.Restored} restored" +
                    (_lastError is null ? "" : "; errors: " + _lastError));
            return outcome;
        }
    }

    public StatusReport Status()
    {
        lock (_gate)
        {
            var policy = Policy();
            return new StatusReport(version, policy.Mode, policy.Values.Count, _engine.Differing(policy), store.Undo.Count, _lastApply, _lastError);
        }
    }

    /// <summary>The stored policy; none is an empty one that is off.</summary>
    public PolicyEngine.Policy Policy() => store.Policy ?? new PolicyEngine.Policy(PolicyMode.Off, []);

    /// <summary>Sets the policy from an envelope signed by the operator (ECDSA P-256, SHA-256 over
    /// <see cref="ManageProtocol.SignedBytes"/>): the first operator key accepted is kept, and later envelopes must carry it. A
    /// refusal gives its reason and changes nothing.</summary>
    public (StatusReport? status, string? fail) Signed(ManageEnvelope envelope)
    {
        lock (_gate)
        {
            var spki = envelope.OperatorSpki.ToByteArray();
            try
            {
                using var key = ECDsa.Create();
                key.ImportSubjectPublicKeyInfo(spki, out _);
                if (!key.VerifyData(ManageProtocol.SignedBytes(envelope), envelope.Signature.Span, HashAlgorithmName.SHA256))
                    return (null, "The signature does not verify.");
            }
            catch (CryptographicException) { return (null, "The operator key is not a valid key."); }
            if (store.OperatorSpki is { } pinned && !pinned.AsSpan().SequenceEqual(spki))
                return (null, "The envelope is signed by another operator than this agent's.");
            PolicyEngine.Policy? policy;
            try { policy = JsonSerializer.Deserialize<PolicyEngine.Policy>(envelope.Json, ManageProtocol.Options); }
            catch (JsonException e) { return (null, "The policy is malformed: " + e.Message); }
            if (policy is null) return (null, "The policy is malformed: it is empty.");
            store.Policy = policy;
            store.OperatorSpki ??= spki;
            log($"policy set by request {envelope.RequestId}: {policy.Mode}, {policy.Values.Count} value(s)");
        }
        Apply();
        return (Status(), null);
    }

    /// <summary>Undoes every change recorded, whatever the policy says.</summary>
    public PolicyEngine.Outcome RevertAll()
    {
        lock (_gate)
        {
            var undo = store.Undo;
            var outcome = _engine.Undo(undo);
            store.Undo = undo;
            log($"revert: {outcome.Restored} restored" + (outcome.Errors.Count > 0 ? "; errors: " + string.Join("; ", outcome.Errors) : ""));
            return outcome;
        }
    }
}
