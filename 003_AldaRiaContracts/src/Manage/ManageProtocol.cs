using System.Buffers.Binary;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using AldaRia.Contracts.Grpc;
using AldaRia.Contracts.Security;

namespace AldaRia.Contracts.Manage;

/// <summary>
/// The JSON of management replies and state, and the canonical bytes a <see cref="ManageEnvelope"/> is signed over, shared by
/// the signer and the verifier so both see the same input.
/// </summary>
public static class ManageProtocol
{
    private const string Tag = "cafe-manage-v1";

    /// <summary>camelCase names, enums as their names.</summary>
    public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web) { Converters = { new JsonStringEnumConverter() } };

    public static string ToJson(object value) => JsonSerializer.Serialize(value, value.GetType(), Options);

    /// <summary>The tag, then the length-prefixed (uint32 LE) target, request id, action, json and operator SPKI, then the issued
    /// time as 8 bytes little-endian, as <see cref="DeviceAuthPayload"/> builds its own.</summary>
    public static byte[] SignedBytes(ManageEnvelope envelope)
    {
        using var ms = new MemoryStream(128 + envelope.Json.Length);
        DeviceAuthPayload.WriteLengthPrefixed(ms, Encoding.UTF8.GetBytes(Tag));
        DeviceAuthPayload.WriteLengthPrefixed(ms, Encoding.UTF8.GetBytes(envelope.Target));
        DeviceAuthPayload.WriteLengthPrefixed(ms, Encoding.UTF8.GetBytes(envelope.RequestId));
        DeviceAuthPayload.WriteLengthPrefixed(ms, Encoding.UTF8.GetBytes(envelope.Action));
        DeviceAuthPayload.WriteLengthPrefixed(ms, Encoding.UTF8.GetBytes(envelope.Json));
        DeviceAuthPayload.WriteLengthPrefixed(ms, envelope.OperatorSpki.ToByteArray());
        Span<byte> time = stackalloc byte[8];
        BinaryPrimitives.WriteInt64LittleEndian(time, envelope.IssuedUnix);
        ms.Write(time);
        return ms.ToArray();
    }
}
