/*
 * Builds and parses payloads for the relay pipe. RelayHello carries only the nonce. Frame puts a
 * fixed 24-byte header in front of BGRA pixel bytes. Each reader checks only that the payload
 * covers its fixed part, returns false otherwise and leaves its outputs at default.
 */
using System.Buffers.Binary;

namespace AldaRia.Contracts.Ipc;

/// <summary>
/// Канал по <c>\\.\pipe\AldaRia.Agent.Relay</c>: первым идёт <see cref="Msg.RelayHello"/> с нонцем,
/// затем кадры экрана (<see cref="Msg.Frame"/>) и ввод (<see cref="Msg.Input"/>).
/// </summary>
public static class RelayPipe
{
    public const string Name = "AldaRia.Agent.Relay";

    /// <summary>
    /// Полезная нагрузка первого сообщения: нонце в 4 байтах big-endian.
    /// </summary>
    public static byte[] RelayHello(uint nonce)
    {
        var b = new byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(b, nonce);
        return b;
    }

    public static bool ReadRelayHello(byte[] p, out uint nonce)
    {
        nonce = 0;
        if (p.Length < 4)
            return false;
        // Bytes after the first four are ignored.
        nonce = BinaryPrimitives.ReadUInt32BigEndian(p);
        return true;
    }

    /// <summary>
    /// Кадр видео/курсора: 24-байтный big-endian заголовок + BGRA-пиксели.
    /// </summary>
    public static byte[] Frame(in FrameHeader h, ReadOnlySpan<byte> bgra)
    {
        // The buffer is the header size plus the pixel bytes, so a 2x2 image with stride 8 has 16
        // pixel bytes and a 40-byte payload.
        var b = new byte[FrameHeader.Size + bgra.Length];
        h.Write(b.AsSpan(0, FrameHeader.Size));
        bgra.CopyTo(b.AsSpan(FrameHeader.Size));
        return b;
    }

    public static bool ReadFrame(byte[] p, out FrameHeader h, out ReadOnlyMemory<byte> bgra)
    {
        h = default;
        bgra = default;
        if (p.Length < FrameHeader.Size)
            return false;
        h = FrameHeader.Read(p);
        // bgra is a view over p's memory and does not copy it, so it stays valid only while p is
        // left unchanged.
        bgra = p.AsMemory(FrameHeader.Size);
        return true;
    }

    /// <summary>
    /// Byte codes for the three message kinds named in the summary above.
    /// </summary>
    public enum Msg : byte { RelayHello = 0x10, Frame = 0x11, Input = 0x12 }

    public readonly record struct FrameHeader(
        int Width, int Height, int Stride, int PixelFormat, int CursorX, int CursorY)
    {
        /// <summary>
        /// Size is six 4-byte fields, and Bgra32 is the PixelFormat value for BGRA pixels.
        /// </summary>
        public const int Size = 24;
        public const int Bgra32 = 1;

        /// <summary>
        /// Fields are written big-endian in declaration order at offsets 0, 4, 8, 12, 16 and 20,
        /// and dst must hold at least 24 bytes.
        /// </summary>
        public void Write(Span<byte> dst)
        {
            BinaryPrimitives.WriteInt32BigEndian(dst.Slice(0, 4), Width);
            BinaryPrimitives.WriteInt32BigEndian(dst.Slice(4, 4), Height);
            BinaryPrimitives.WriteInt32BigEndian(dst.Slice(8, 4), Stride);
            BinaryPrimitives.WriteInt32BigEndian(dst.Slice(12, 4), PixelFormat);
            BinaryPrimitives.WriteInt32BigEndian(dst.Slice(16, 4), CursorX);
            BinaryPrimitives.WriteInt32BigEndian(dst.Slice(20, 4), CursorY);
        }

        /// <summary>
        /// A span shorter than Size makes Slice throw, which is why ReadFrame checks the length
        /// first.
        /// </summary>
        public static FrameHeader Read(ReadOnlySpan<byte> src) => new(
            BinaryPrimitives.ReadInt32BigEndian(src.Slice(0, 4)),
            BinaryPrimitives.ReadInt32BigEndian(src.Slice(4, 4)),
            BinaryPrimitives.ReadInt32BigEndian(src.Slice(8, 4)),
            BinaryPrimitives.ReadInt32BigEndian(src.Slice(12, 4)),
            BinaryPrimitives.ReadInt32BigEndian(src.Slice(16, 4)),
            BinaryPrimitives.ReadInt32BigEndian(src.Slice(20, 4)));
    }
}
