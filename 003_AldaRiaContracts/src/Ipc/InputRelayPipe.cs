using System;
using System.Buffers.Binary;

namespace AldaRia.Contracts.Ipc;

/// <summary>
/// Локальный IPC между агентом и хелпером: именованный пайп с кадрами
/// фиксированной длины.
/// </summary>
public static class InputRelayPipe
{
    /// <summary>Имя пайпа, общего для обеих сессий.</summary>
    public const string Name = "AldaRia.Agent.Input";

    /// <summary>Тип сообщения на пайпе.</summary>
    public enum Msg : byte
    {
        /// <summary>Хелпер сообщает о себе.</summary>
        Hello = 0x20,
        /// <summary>Агент просит сыграть событие ввода.</summary>
        Input = 0x21,
    }

    /// <summary>
    /// Кадр = 1 байт вида + 24 байта входа (BE), фиксированный.
    /// </summary>
    public readonly record struct RelayInput(
        bool Keyboard,     // иначе — мышь
        int A,
        int B,
        uint C,
        uint Flags,
        long Mark)
    {
        /// <summary>
        /// 25 bytes: one kind byte, four 32-bit fields, then the 64-bit Mark.
        /// </summary>
        public const int Size = 1 + 4 + 4 + 4 + 4 + 8;

        /// <summary>
        /// Offsets 1, 5, 9, 13 and 17 must stay in step with TryRead. Every multi-byte field is
        /// big-endian.
        /// </summary>
        public byte[] ToBytes()
        {
            var b = new byte[Size];
            b[0] = (byte)(Keyboard ? 1 : 0);
            BinaryPrimitives.WriteInt32BigEndian(b.AsSpan(1), A);
            BinaryPrimitives.WriteInt32BigEndian(b.AsSpan(5), B);
            BinaryPrimitives.WriteUInt32BigEndian(b.AsSpan(9), C);
            BinaryPrimitives.WriteUInt32BigEndian(b.AsSpan(13), Flags);
            BinaryPrimitives.WriteInt64BigEndian(b.AsSpan(17), Mark);
            return b;
        }

        /// <summary>
        /// Returns false for a span shorter than Size, and ignores bytes past Size. Any nonzero
        /// first byte reads as Keyboard.
        /// </summary>
        public static bool TryRead(ReadOnlySpan<byte> s, out RelayInput r)
        {
            r = default;
            if (s.Length < Size) return false;
            r = new RelayInput(s[0] != 0,
                BinaryPrimitives.ReadInt32BigEndian(s.Slice(1, 4)),
                BinaryPrimitives.ReadInt32BigEndian(s.Slice(5, 4)),
                BinaryPrimitives.ReadUInt32BigEndian(s.Slice(9, 4)),
                BinaryPrimitives.ReadUInt32BigEndian(s.Slice(13, 4)),
                BinaryPrimitives.ReadInt64BigEndian(s.Slice(17, 8)));
            return true;
        }
    }
}
