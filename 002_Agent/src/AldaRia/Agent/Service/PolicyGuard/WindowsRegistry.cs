/*
 * Reads, writes and deletes single registry values for the policy engine, carrying each value as a
 * RegValue of a kind plus a text form of its data. Every call goes through Open, which maps "HKLM"
 * or "HKU\<sid>" onto the 64-bit view of that base hive and opens or creates the subkey; any other
 * hive name throws ArgumentException. Read and Write use matching text encodings: numbers as
 * invariant decimal text, multi-strings joined by NUL, binary as Base64.
 */
using System.Globalization;
using Microsoft.Win32;
using AldaRia.Contracts.PolicyGuard;

namespace AldaRia.Agent.Service.PolicyGuard;

/// <summary>Registry access for the policy engine's backends, over Microsoft.Win32 (Windows-only).</summary>
public sealed class WindowsRegistry : IRegistryAccess
{
    public RegValue? Read(string hive, string path, string name)
    {
        using var key = Open(hive, path, write: false, create: false);
        if (key is null) return null;
        // Environment names are left unexpanded, so an ExpandString value is returned with its
        // %VAR% text as stored.
        var raw = key.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
        if (raw is null) return null;
        // Kinds not listed here, such as String or None, fall through to String via ToString.
        return key.GetValueKind(name) switch
        {
            RegistryValueKind.DWord => new RegValue(RegKind.DWord, Convert.ToInt32(raw).ToString(CultureInfo.InvariantCulture)),
            RegistryValueKind.QWord => new RegValue(RegKind.QWord, Convert.ToInt64(raw).ToString(CultureInfo.InvariantCulture)),
            RegistryValueKind.ExpandString => new RegValue(RegKind.ExpandString, (string)raw),
            RegistryValueKind.MultiString => new RegValue(RegKind.MultiString, string.Join('\0', (string[])raw)),
            RegistryValueKind.Binary => new RegValue(RegKind.Binary, Convert.ToBase64String((byte[])raw)),
            _ => new RegValue(RegKind.String, raw.ToString() ?? string.Empty),
        };
    }

    public void Write(string hive, string path, string name, RegValue value)
    {
        using var key = Open(hive, path, write: true, create: true)
            ?? throw new InvalidOperationException("cannot open " + hive + "\\" + path);
        switch (value.Kind)
        {
            // Data that is not a whole number or lies outside Int32, such as "4294967295", throws
            // here before anything is set.
            case RegKind.DWord: key.SetValue(name, int.Parse(value.Data, CultureInfo.InvariantCulture), RegistryValueKind.DWord); break;
            case RegKind.QWord: key.SetValue(name, long.Parse(value.Data, CultureInfo.InvariantCulture), RegistryValueKind.QWord); break;
            case RegKind.ExpandString: key.SetValue(name, value.Data, RegistryValueKind.ExpandString); break;
            // "a\0b" becomes ["a", "b"]; empty Data becomes one empty string.
            case RegKind.MultiString: key.SetValue(name, value.Data.Split('\0'), RegistryValueKind.MultiString); break;
            case RegKind.Binary: key.SetValue(name, Convert.FromBase64String(value.Data), RegistryValueKind.Binary); break;
            default: key.SetValue(name, value.Data, RegistryValueKind.String); break;
        }
    }

    public void Delete(string hive, string path, string name)
    {
        using var key = Open(hive, path, write: true, create: false);
        // A missing key or value is a no-op.
        key?.DeleteValue(name, throwOnMissingValue: false);
    }

    /// <summary>HKLM is always reachable; per-user hives are assumed already loaded (the service doesn't load user
    /// hives). An unloaded hive reads as absent.</summary>
    private static RegistryKey? Open(string hive, string path, bool write, bool create)
    {
        RegistryKey? basekey;
        string sub = path;
        if (hive.Equals("HKLM", StringComparison.OrdinalIgnoreCase))
            basekey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        else if (hive.StartsWith("HKU\\", StringComparison.OrdinalIgnoreCase))
        {
            // HKU\<sid>: open the hive key, then the subkey path beneath it.
            basekey = RegistryKey.OpenBaseKey(RegistryHive.Users, RegistryView.Registry64);
            // Strips "HKU\", so hive "HKU\S-x" with path "Software\A" opens "S-x\Software\A" under
            // HKEY_USERS.
            sub = hive[4..] + "\\" + path;
        }
        else throw new ArgumentException("unsupported hive " + hive);
        // Only the base key is disposed here; the returned subkey has its own handle, which the
        // callers dispose with using.
        using (basekey)
        {
            return create ? basekey.CreateSubKey(sub, write) : basekey.OpenSubKey(sub, write);
        }
    }
}
