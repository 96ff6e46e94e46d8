/*
 * Length-prefixed message framing over any Stream. WriteAsync sends a 4-byte big-endian length, a
 * type byte and the payload, then flushes. ReadAsync reads the length, checks it, reads the body
 * and splits off the type, using ReadExactAsync to gather partial reads. A stream that ends
 * cleanly before a new frame yields null, while an end inside a frame throws EndOfStreamException.
 */
using System.Buffers.Binary;

namespace AldaRia.Contracts.Ipc;

/// <summary>
/// Кадрирование поверх потока: 4-байтная big-endian длина, один тип-байт и полезная нагрузка;
/// потолок длины кадра — 64 MiB.
/// </summary>
public static class PipeFraming
{
    public const int MaxMessage = 64 * 1024 * 1024;

    public static async Task WriteAsync(Stream s, byte type, ReadOnlyMemory<byte> payload, CancellationToken ct)
    {
        var header = new byte[5];
        // The length counts the type byte too, so a 10-byte payload writes 00 00 00 0B and an
        // empty payload writes 1.
        BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(0, 4), 1 + payload.Length);
        header[4] = type;
        await s.WriteAsync(header, ct).ConfigureAwait(false);
        if (!payload.IsEmpty)
            await s.WriteAsync(payload, ct).ConfigureAwait(false);
        await s.FlushAsync(ct).ConfigureAwait(false);
    }

    public static async Task<(byte type, byte[] payload)?> ReadAsync(Stream s, CancellationToken ct)
    {
        var header = new byte[4];
        if (!await ReadExactAsync(s, header, ct).ConfigureAwait(false))
            return null;
        var total = BinaryPrimitives.ReadInt32BigEndian(header);
        // Zero or negative lengths cannot hold a type byte, and the upper bound caps the
        // allocation below at 64 MiB.
        if (total < 1 || total > MaxMessage)
            throw new InvalidDataException($"pipe frame length {total} out of range");
        var body = new byte[total];
        if (!await ReadExactAsync(s, body, ct).ConfigureAwait(false))
            throw new EndOfStreamException("truncated pipe frame");
        // The first body byte is the type and the rest is the payload, so a length of 1 gives an
        // empty payload.
        var payload = new byte[total - 1];
        Array.Copy(body, 1, payload, 0, total - 1);
        return (body[0], payload);
    }

    private static async Task<bool> ReadExactAsync(Stream s, byte[] buf, CancellationToken ct)
    {
        int off = 0;
        while (off < buf.Length)
        {
            var n = await s.ReadAsync(buf.AsMemory(off), ct).ConfigureAwait(false);
            if (n == 0)
                return off == 0 ? false : throw new EndOfStreamException("truncated pipe frame");
            off += n;
        }
        return true;
    }
}
