using AldaRia.Contracts.PolicyGuard;

namespace AldaRia.Agent.Service.PolicyGuard;

/// <summary>Applies a policy's registry values through <see cref="IRegistryAccess"/>, recording what it replaces so that it can be
/// undone.</summary>
public sealed class PolicyEngine(IRegistryAccess registry)
{
    /// <summary>A policy: how it is applied, and the values it wants.</summary>
    public sealed record Policy(PolicyMode Mode, List<Setting> Values);

    /// <summary>One registry value; <see cref="Hive"/> is HKLM or HKU\&lt;sid&gt;.</summary>
    public sealed record Setting(string Hive, string Path, string Name, RegValue Value);

    /// <summary>What a value was before the engine first wrote it; null when it was absent.</summary>
    public sealed record Original(string Hive, string Path, string Name, RegValue? Value);

    /// <summary>Values written, values found differing, originals restored, and an error per value that failed.</summary>
    public sealed record Outcome(int Written, int Differing, int Restored, List<string> Errors);

    /// <summary>Enforce writes each value that differs, recording first what it replaces; Audit writes nothing and counts what
    /// differs; Off undoes what is recorded.</summary>
    public Outcome Apply(Policy policy, List<Original> undo)
    {
        if (policy.Mode == PolicyMode.Off) return Undo(undo);
        int written = 0, differing = 0;
        var errors = new List<string>();
        foreach (var s in policy.Values)
        {
            try
            {
                var current = registry.Read(s.Hive, s.Path, s.Name);
                if (current == s.Value) continue;
                differing++;
                if (policy.Mode != PolicyMode.Enforce) continue;
                if (!undo.Any(o => Same(o, s))) undo.Add(new Original(s.Hive, s.Path, s.Name, current));
                registry.Write(s.Hive, s.Path, s.Name, s.Value);
                written++;
            }
            catch (Exception e) { errors.Add($"{s.Hive}\\{s.Path}\\{s.Name}: {e.Message}"); }
        }
        return new Outcome(written, differing, 0, errors);
    }

    /// <summary>How many of the policy's values differ from the registry now.</summary>
    public int Differing(Policy policy) => Apply(policy with { Mode = PolicyMode.Audit }, []).Differing;

    /// <summary>Writes each recorded original back, or deletes a value that was absent, and forgets it; a value that fails is kept
    /// and its error gathered.</summary>
    public Outcome Undo(List<Original> undo)
    {
        var errors = new List<string>();
        var restored = 0;
        foreach (var o in undo.ToArray())
        {
            try
            {
                if (o.Value is null) registry.Delete(o.Hive, o.Path, o.Name);
                else registry.Write(o.Hive, o.Path, o.Name, o.Value);
                undo.Remove(o);
                restored++;
            }
            catch (Exception e) { errors.Add($"{o.Hive}\\{o.Path}\\{o.Name}: {e.Message}"); }
        }
        return new Outcome(0, 0, restored, errors);
    }

    private static bool Same(Original o, Setting s) =>
        string.Equals(o.Hive, s.Hive, StringComparison.OrdinalIgnoreCase) && string.Equals(o.Path, s.Path, StringComparison.OrdinalIgnoreCase)
        && string.Equals(o.Name, s.Name, StringComparison.OrdinalIgnoreCase);
}
