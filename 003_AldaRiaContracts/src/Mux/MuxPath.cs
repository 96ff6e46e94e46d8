using System;
using AldaRia.Contracts.Grpc;

namespace AldaRia.Contracts.Mux;

/// <summary>
/// A carrier for mux packets: seals and sends outgoing packets and opens received ones.
/// </summary>
public abstract class MuxPath
{
    public abstract string Name { get; }

    /// <summary>Largest decrypted payload this path accepts, in bytes, per packet.</summary>
    public abstract int MaxPayload { get; }

    /// <summary>Header + AEAD tag + seq + framing the path itself adds on the way out.</summary>
    public abstract int Overhead { get; }

    /// <summary>
    /// Each lane chooses its own AAD and framing, so a packet must be opened by the same kind of
    /// path that sent it.
    /// </summary>
    public abstract void Send(MuxCrypto crypto, ulong pn, ReadOnlySpan<byte> payload);

    /// <summary>Opens a message-preserving packet payload. False is not fatal for a lane.</summary>
    public abstract bool TryOpen(MuxCrypto crypto, ReadOnlySpan<byte> wire, out ulong pn, out byte[] payload);

    /// <summary>Legacy EncryptedFrame carrier; message-preserving paths do not use it.</summary>
    public virtual bool TryOpen(MuxCrypto crypto, EncryptedFrame frame, out ulong pn, out byte[] payload)
    {
        pn = 0;
        payload = Array.Empty<byte>();
        return false;
    }

    /// <summary>True once the lane is dead.</summary>
    public virtual bool IsBroken => false;

    public override string ToString() => Name;
}
