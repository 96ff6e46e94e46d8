using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json;
using AldaRia.Contracts.Manage;

namespace AldaRia.Agent.Service.PolicyGuard;

/// <summary>The Policy Guard's state on disk: the policy, the undo record and the operator key, each a JSON file in <see cref="Dir"/>.</summary>
public sealed class PolicyStore
{
    /// <summary>The pipe the Policy Guard serves.</summary>
    public const string PolicyPipe = AldaRia.Contracts.PolicyGuard.PolicyPipe.Name;

    public PolicyStore(string? dir = null)
    {
        Dir = dir ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Cafe", "policyguard");
    }

    public string Dir { get; }

    /// <summary>Creates <see cref="Dir"/> and keeps it to SYSTEM and Administrators (Windows ACLs).</summary>
    public void Secure()
    {
        var dir = Directory.CreateDirectory(Dir);
        var security = new DirectorySecurity();
        security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        foreach (var sid in new[] { WellKnownSidType.LocalSystemSid, WellKnownSidType.BuiltinAdministratorsSid })
            security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(sid, null), FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
        dir.SetAccessControl(security);
    }

    public PolicyEngine.Policy? Policy { get => Load<PolicyEngine.Policy>("policy.json"); set => Save("policy.json", value); }

    /// <summary>What the engine replaced, so it can be put back.</summary>
    public List<PolicyEngine.Original> Undo { get => Load<List<PolicyEngine.Original>>("undo.json") ?? []; set => Save("undo.json", value); }

    /// <summary>The first operator key a signed policy was accepted from; later ones must carry it.</summary>
    public byte[]? OperatorSpki { get => Load<byte[]>("operator.json"); set => Save("operator.json", value); }

    private T? Load<T>(string name)
    {
        var file = Path.Combine(Dir, name);
        return File.Exists(file) ? JsonSerializer.Deserialize<T>(File.ReadAllText(file), ManageProtocol.Options) : default;
    }

    private void Save<T>(string name, T value)
    {
        Directory.CreateDirectory(Dir);
        File.WriteAllText(Path.Combine(Dir, name), JsonSerializer.Serialize(value, ManageProtocol.Options));
    }
}
