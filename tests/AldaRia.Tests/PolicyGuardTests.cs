using System.Security.Cryptography;
using AldaRia.Agent.Service.PolicyGuard;
using AldaRia.Contracts.Grpc;
using AldaRia.Contracts.Manage;
using AldaRia.Contracts.PolicyGuard;
using Google.Protobuf;

namespace AldaRia.Tests;

public class PolicyGuardTests
{
    /// <summary>
    /// Keys are hive\path\name; Read gives null for an absent value, and Delete of an absent one
    /// does nothing.
    /// </summary>
    private sealed class MemoryRegistry : IRegistryAccess
    {
        public readonly Dictionary<string, RegValue> Values = [];
        public RegValue? Read(string hive, string path, string name) => Values.GetValueOrDefault($"{hive}\\{path}\\{name}");
        public void Write(string hive, string path, string name, RegValue value) => Values[$"{hive}\\{path}\\{name}"] = value;
        public void Delete(string hive, string path, string name) => Values.Remove($"{hive}\\{path}\\{name}");
    }

    private readonly MemoryRegistry _registry = new();
    private readonly PolicyAgentCore _core;
    private readonly ECDsa _operator = ECDsa.Create(ECCurve.NamedCurves.nistP256);

    public PolicyGuardTests()
    {
        // Lock starts at "0" so enforcing "1" differs; Banner starts absent.
        _registry.Values["HKLM\\Software\\Cafe\\Lock"] = new RegValue(RegKind.DWord, "0");
        var dir = Path.Combine(Path.GetTempPath(), "policyguard-" + Guid.NewGuid().ToString("N"));
        // Each test gets a fresh store directory, so no policy or pinned operator carries over.
        _core = new PolicyAgentCore(new PolicyStore(dir), _registry, "test", log: _ => { });
    }

    /// <summary>
    /// With $$$, only {{{ }}} interpolates, so the JSON braces stay literal.
    /// </summary>
    private static string PolicyJson(string mode) => $$$"""
        {"mode":"{{{mode}}}","values":[
          {"hive":"HKLM","path":"Software\\Cafe","name":"Lock","value":{"kind":"DWord","data":"1"}},
          {"hive":"HKU\\S-1-5-21-1","path":"Software\\Cafe","name":"Banner","value":{"kind":"String","data":"hello"}}]}
        """;

    private ManageEnvelope Envelope(string json, ECDsa? signer = null)
    {
        signer ??= _operator;
        var env = new ManageEnvelope { Target = "desk", RequestId = Guid.NewGuid().ToString(), Action = "policy", Json = json,
            IssuedUnix = DateTimeOffset.UtcNow.ToUnixTimeSeconds(), OperatorSpki = ByteString.CopyFrom(signer.ExportSubjectPublicKeyInfo()) };
        // Signs after every other field is set; changing any signed field afterwards breaks
        // verification.
        env.Signature = ByteString.CopyFrom(signer.SignData(ManageProtocol.SignedBytes(env), HashAlgorithmName.SHA256));
        return env;
    }

    [Fact]
    public void ASignedPolicyIsEnforcedAndRevertAllUndoesIt()
    {
        var (status, fail) = _core.Signed(Envelope(PolicyJson("Enforce")));
        Assert.Null(fail);
        // Enforce writes both values, so none differ afterwards and both originals are held for
        // undo.
        Assert.Equal((PolicyMode.Enforce, 2, 0, 2), (status!.Mode, status.Values, status.Differing, status.HeldForUndo));
        Assert.Equal("1", _registry.Values["HKLM\\Software\\Cafe\\Lock"].Data);
        Assert.Equal("hello", _registry.Values["HKU\\S-1-5-21-1\\Software\\Cafe\\Banner"].Data);

        var undone = _core.RevertAll();
        Assert.Equal(2, undone.Restored);
        Assert.Empty(undone.Errors);
        Assert.Equal("0", _registry.Values["HKLM\\Software\\Cafe\\Lock"].Data);
        // Banner did not exist before, so reverting deletes it instead of writing a value back.
        Assert.False(_registry.Values.ContainsKey("HKU\\S-1-5-21-1\\Software\\Cafe\\Banner"));
    }

    [Fact]
    public void AuditCountsWhatDiffersAndChangesNothing()
    {
        var (status, fail) = _core.Signed(Envelope(PolicyJson("Audit")));
        Assert.Null(fail);
        Assert.Equal((2, 0), (status!.Differing, status.HeldForUndo));
        // Only the seeded Lock entry remains: audit writes nothing.
        Assert.Single(_registry.Values);
    }

    [Fact]
    public void RefusedEnvelopesChangeNothing()
    {
        // Accepting this envelope ties the desk to _operator; later envelopes from other keys are
        // refused.
        Assert.Null(_core.Signed(Envelope(PolicyJson("Audit"))).fail);
        var tampered = Envelope(PolicyJson("Enforce"));
        tampered.Json = tampered.Json.Replace("hello", "HELLO");
        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);

        Assert.Contains("signature", _core.Signed(tampered).fail);
        Assert.Contains("another operator", _core.Signed(Envelope(PolicyJson("Enforce"), other)).fail);
        Assert.Contains("malformed", _core.Signed(Envelope("{\"mode\":")).fail);
        // Every refusal leaves the first accepted policy, in Audit mode, in place.
        Assert.Equal(PolicyMode.Audit, _core.Policy().Mode);
        Assert.Single(_registry.Values);
    }
}
