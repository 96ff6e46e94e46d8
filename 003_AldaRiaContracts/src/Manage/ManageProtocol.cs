using System.Buffers.Binary;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using AldaRia.Contracts.Grpc;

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
    /// time as 8 bytes little-endian, as <see cref="Security.DeviceAuthPayload"/> builds its own.</summary>
    public static byte[] SignedBytes(ManageEnvelope envelope)
    {
        using var ms = new MemoryStream(128 + envelope.Json.Length);
        WriteLengthPrefixed(ms, Encoding.UTF8.GetBytes(Tag));
        WriteLengthPrefixed(ms, Encoding.UTF8.GetBytes(envelope.Target));
        WriteLengthPrefixed(ms, Encoding.UTF8.GetBytes(envelope.RequestId));
        WriteLengthPrefixed(ms, Encoding.UTF8.GetBytes(envelope.Action));
        WriteLengthPrefixed(ms, Encoding.UTF8.GetBytes(envelope.Json));
        WriteLengthPrefixed(ms, envelope.OperatorSpki.ToByteArray());
        Span<byte> time = stackalloc byte[8];
        BinaryPrimitives.WriteInt64LittleEndian(time, envelope.IssuedUnix);
        ms.Write(time);
        return ms.ToArray();
    }

    private static void WriteLengthPrefixed(Stream stream, byte[] data)
    {
        Span<byte> length = stackalloc byte[4];
        BinaryPrimitives.WriteUInt32LittleEndian(length, (uint)data.Length);
        stream.Write(length);
        stream.Write(data, 0, data.Length);
    }
}
