using System;
using System.Buffers.Binary;
using System.IO;
using System.Text;

namespace AldaRia.Contracts.Security;

/// <summary>
/// Canonical, byte-exact serialization of the device-registration proof-of-possession message, shared by
/// BOTH the agent (signer) and the manager (verifier), so the signed and the verified input are guaranteed identical.
/// </summary>
public static class DeviceAuthPayload
{
    private const string RegistrationTag = "cafe-reg-v1";

    // Length-prefix (uint32 LE) each variable field so the concatenation is unambiguous regardless of the
    // variable lengths (no field-boundary collision).
    public static byte[] BuildRegistrationMessage(byte[] nonce, byte[] publicKeySpki, string machineName, long signedTimeUnix)
    {
        using var ms = new MemoryStream(64 + (nonce?.Length ?? 0) + (publicKeySpki?.Length ?? 0));
        // The tag goes first so this signature cannot verify as any other message built with a
        // different tag.
        WriteLengthPrefixed(ms, Encoding.UTF8.GetBytes(RegistrationTag));
        // A null argument is written as a zero-length field, which makes it indistinguishable from
        // an empty array or string.
        WriteLengthPrefixed(ms, nonce ?? Array.Empty<byte>());
        WriteLengthPrefixed(ms, publicKeySpki ?? Array.Empty<byte>());
        WriteLengthPrefixed(ms, Encoding.UTF8.GetBytes(machineName ?? string.Empty));
        // The timestamp has a fixed 8-byte little-endian size, so it needs no length prefix. It is
        // the last field, so its position is still unambiguous.
        Span<byte> timeBuf = stackalloc byte[8];
        BinaryPrimitives.WriteInt64LittleEndian(timeBuf, signedTimeUnix);
        ms.Write(timeBuf);
        return ms.ToArray();
    }

    internal static void WriteLengthPrefixed(Stream stream, byte[] data)
    {
        Span<byte> lenBuf = stackalloc byte[4];
        BinaryPrimitives.WriteUInt32LittleEndian(lenBuf, (uint)data.Length);
        stream.Write(lenBuf);
        stream.Write(data, 0, data.Length);
    }
}
