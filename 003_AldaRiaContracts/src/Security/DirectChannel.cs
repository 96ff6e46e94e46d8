using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Buffers;
using System.Buffers.Binary;

namespace AldaRia.Contracts.Security;

/// <summary>
/// Length-prefixed (4-byte BIG-endian int32) frame over a direct stream.
/// </summary>
[System.Reflection.Obfuscation(Feature = "controlflow", Exclude = true, ApplyToMembers = true)]
public static class DirectChannel
{
    /// <summary>Largest accepted frame payload: 16 MiB.</summary>
    public const int MaxFrameBytes = 16 * 1024 * 1024;

    /// <summary>Default mux payload of a TCP lane: a UDP lane's, so the rate controller climbs alike on both.</summary>
    public const int MuxMaxPayload = Mux.UdpMuxPath.MaxPayloadBytes;

    public static async Task WriteFrameAsync(Stream stream, byte[] payload, CancellationToken ct)
    {
        // Single contiguous write so the length prefix and payload go out together.
        var total = 4 + payload.Length;
        // The pool may return a larger array than requested, so only the first 4 + payload.Length
        // bytes are written, and the array must go back to the pool even if the write throws.
        var buf = ArrayPool<byte>.Shared.Rent(total);
        try
        {
            // The frame length is big-endian here, while the signed payloads use little-endian
            // prefixes. The two formats are separate and must not be mixed.
            BinaryPrimitives.WriteInt32BigEndian(buf, payload.Length);
            Buffer.BlockCopy(payload, 0, buf, 4, payload.Length);
            await stream.WriteAsync(buf.AsMemory(0, total), ct).ConfigureAwait(false);
            await stream.FlushAsync(ct).ConfigureAwait(false);
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(buf);
        }
    }

    /// <summary>
    /// Reads one frame. Returns null on EOF, a short read, or a negative / oversized length.
    /// </summary>
    public static async Task<byte[]?> ReadFrameAsync(Stream stream, CancellationToken ct, int maxBytes = MaxFrameBytes)
    {
        var lenBuf = await ReadExactlyAsync(stream, 4, ct).ConfigureAwait(false);
        if (lenBuf is null) return null; // clean EOF
        int len = BinaryPrimitives.ReadInt32BigEndian(lenBuf);
        // The length is checked before any buffer is allocated, so a corrupt or hostile prefix
        // such as 0x7FFFFFFF cannot force a 2 GiB allocation.
        if (len < 0 || len > maxBytes) return null; // reject oversized / negative without attempting the allocation
        // A zero length is a valid empty frame and returns an empty array, not null, so an empty
        // message stays distinct from end of stream.
        if (len == 0) return Array.Empty<byte>();
        return await ReadExactlyAsync(stream, len, ct).ConfigureAwait(false);
    }

    private static async Task<byte[]?> ReadExactlyAsync(Stream stream, int count, CancellationToken ct)
    {
        var buffer = new byte[count];
        int read = 0;
        while (read < count)
        {
            int n = await stream.ReadAsync(buffer.AsMemory(read, count - read), ct).ConfigureAwait(false);
            // A stream that ends partway through a frame yields null, the same result as a clean
            // EOF, so callers cannot tell the two apart.
            if (n == 0) return null; // EOF mid-frame → drop the frame
            read += n;
        }
        return buffer;
    }
}
