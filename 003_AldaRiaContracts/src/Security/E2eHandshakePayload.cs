using System;
using System.IO;
using System.Text;

namespace AldaRia.Contracts.Security;

/// <summary>
/// The handshake bytes BOTH peers sign, byte-for-byte identical — the SAME canonical structure as
/// <see cref="DeviceAuthPayload"/> (tag + length-prefixed fields, little-endian). Domain-separated (tag plus
/// "open"/"accept") so the operator's signature can never be replayed as the agent's confirmation (or vice-versa).
///
/// <para><b>Open</b> (what the operator signs): session id | workstation id | nonce_O | operator ephemeral SPKI |
/// operator identity SPKI. <b>Accept</b> (what the agent signs): session id | workstation id | nonce_O |
/// operator ephemeral SPKI | agent ephemeral SPKI.</para>
/// </summary>
public static class E2eHandshakePayload
{
    private const string Tag = "cafe-e2e-v1";

    public static byte[] BuildOpen(string sessionId, string workstationId, byte[] nonceO,
                                   byte[] operatorEphSpki, byte[] operatorIdSpki)
    {
        using var ms = new MemoryStream(128);
        // Field order, the tag, the "open" label and little-endian uint32 prefixes must match the
        // peer byte for byte, or the signature fails to verify.
        WriteLengthPrefixed(ms, Encoding.UTF8.GetBytes(Tag));
        WriteLengthPrefixed(ms, Encoding.UTF8.GetBytes("open"));
        // Null ids and keys encode exactly like empty ones, with a zero length prefix, so null and
        // "" sign identically.
        WriteLengthPrefixed(ms, Encoding.UTF8.GetBytes(sessionId ?? string.Empty));
        WriteLengthPrefixed(ms, Encoding.UTF8.GetBytes(workstationId ?? string.Empty));
        WriteLengthPrefixed(ms, nonceO ?? Array.Empty<byte>());
        WriteLengthPrefixed(ms, operatorEphSpki ?? Array.Empty<byte>());
        WriteLengthPrefixed(ms, operatorIdSpki ?? Array.Empty<byte>());
        return ms.ToArray();
    }

    public static byte[] BuildAccept(string sessionId, string workstationId, byte[] nonceO,
                                     byte[] operatorEphSpki, byte[] agentEphSpki)
    {
        using var ms = new MemoryStream(128);
        WriteLengthPrefixed(ms, Encoding.UTF8.GetBytes(Tag));
        // The "accept" label sits in the same position as "open", so a signature over one message
        // can never verify as the other, even with identical remaining fields.
        WriteLengthPrefixed(ms, Encoding.UTF8.GetBytes("accept"));
        WriteLengthPrefixed(ms, Encoding.UTF8.GetBytes(sessionId ?? string.Empty));
        WriteLengthPrefixed(ms, Encoding.UTF8.GetBytes(workstationId ?? string.Empty));
        WriteLengthPrefixed(ms, nonceO ?? Array.Empty<byte>());
        WriteLengthPrefixed(ms, operatorEphSpki ?? Array.Empty<byte>());
        WriteLengthPrefixed(ms, agentEphSpki ?? Array.Empty<byte>());
        return ms.ToArray();
    }

    private static void WriteLengthPrefixed(Stream stream, byte[] data) => DeviceAuthPayload.WriteLengthPrefixed(stream, data);
}
