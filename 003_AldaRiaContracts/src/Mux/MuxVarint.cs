using System;
using System.Buffers.Binary;

namespace AldaRia.Contracts.Mux;

/// <summary>
/// QUIC v1 variable-length integer: the two most significant bits of the first
/// byte give the length (1/2/4/8 bytes), so the range is [0, 2^62 - 1].
/// RFC 9000 sections 16 and 17.1.
/// </summary>
public static class MuxVarint
{
    /// <summary>QUIC's ceiling: 2^62 - 1. Packet numbers and sequence counters use it whole.</summary>
    public const ulong Max = (1UL << 62) - 1;

    /// <summary>
    /// Bounds by length: below 64 takes 1 byte, below 16384 takes 2, below 2^30 takes 4, the rest
    /// take 8.
    /// </summary>
    public static int Size(ulong value) =>
        value < 1UL << 6 ? 1 :
        value < 1UL << 14 ? 2 :
        value < 1UL << 30 ? 4 :
        8;

    /// <returns>False if <paramref name="value"/> exceeds <see cref="Max"/> or the buffer is too small.</returns>
    public static bool TryWrite(Span<byte> dst, ref int pos, ulong value)
    {
        if (value > Max)
            return false;
        var length = Size(value);
        if (pos + length > dst.Length)
            return false;

        var o = dst[pos..];
        switch (length)
        {
            case 1:
                o[0] = (byte)value;
                break;
            case 2:
                // The top two bits 01 mark 2 bytes, so 300 is written as 0x412C.
                BinaryPrimitives.WriteUInt16BigEndian(o, (ushort)(value | 0x4000UL));
                break;
            case 4:
                BinaryPrimitives.WriteUInt32BigEndian(o, (uint)(value | 0x8000_0000UL));
                break;
            default:
                BinaryPrimitives.WriteUInt64BigEndian(o, value | 0xC000_0000_0000_0000UL);
                break;
        }
        pos += length;
        return true;
    }

    public static bool TryRead(ReadOnlySpan<byte> src, ref int pos, out ulong value)
    {
        value = 0;
        if (pos >= src.Length)
            return false;
        // The top two bits 00, 01, 10, 11 give a length of 1, 2, 4, 8 by shifting 1 left.
        var length = 1 << (src[pos] >> 6);
        if (pos + length > src.Length)
            return false;

        var i = src[pos..];
        value = length switch
        {
            1 => (ulong)(i[0] & 0x3F),
            2 => (ulong)(BinaryPrimitives.ReadUInt16BigEndian(i) & 0x3FFF),
            4 => BinaryPrimitives.ReadUInt32BigEndian(i) & 0x3FFF_FFFFUL,
            _ => BinaryPrimitives.ReadUInt64BigEndian(i) & Max,
        };
        pos += length;
        return true;
    }
}
