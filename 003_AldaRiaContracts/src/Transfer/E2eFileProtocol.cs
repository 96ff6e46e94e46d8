using System;
using Google.Protobuf;
using AldaRia.Contracts.Grpc;

namespace AldaRia.Contracts.Transfer;

/// <summary>
/// Client↔client messages carried inside the encrypted peer channel.
///
/// Input-side payloads are a serialized message prefixed with a one-byte magic
/// that names its type; screen-side payloads are wrapped in a
/// <see cref="ScreenFrame"/>, which is its own envelope.
/// </summary>
[System.Reflection.Obfuscation(Feature = "controlflow", Exclude = true, ApplyToMembers = true)]
public static class E2eFileProtocol
{
    /// <summary>
    /// How long a chunk may stay unanswered before <see cref="ChunkPuller"/>
    /// requests it again.
    /// </summary>
    public static readonly TimeSpan ChunkTimeout = TimeSpan.FromSeconds(6);

    /// <summary>Prefix for a serialized <see cref="FileMessage"/> blob.</summary>
    public const byte Magic = 0x00;

    /// <summary>Default size of one requested chunk.</summary>
    public const int ChunkBytes = 196_608;

    /// <summary>Chunks kept in flight by <see cref="ChunkPuller"/>.</summary>
    public const int Window = 4;

    /// <summary>Retransmissions of a single chunk before the peer is declared gone.</summary>
    public const int MaxRetriesPerChunk = 8;

    /// <summary>Cap on the entries of a directory listing.</summary>
    public const int MaxListEntries = 5000;

    /// <summary>Prefix for a serialized <see cref="SessionSettings"/> blob.</summary>
    public const byte MagicSettings = 0x01;

    /// <summary>Prefix for a serialized <see cref="SessionChat"/> blob.</summary>
    public const byte MagicChat = 0x02;

    /// <summary>Cap on an image sent in chat.</summary>
    public const int MaxChatImageBytes = 600 * 1024;

    /// <summary>Prefix for a serialized <see cref="TunnelMessage"/> blob.</summary>
    public const byte MagicTunnel = 0x03;

    /// <summary>Prefix for raw .vvr recording-packet bytes (not protobuf — no Decode).</summary>
    public const byte MagicVvr = 0x04;

    /// <summary>Prefix for a serialized <see cref="MaintenanceMessage"/> blob.</summary>
    public const byte MagicMaintenance = 0x05;

    /// <summary>Prefix for a serialized <see cref="ManageMessage"/> blob.</summary>
    public const byte MagicManage = 0x06;

    /// <summary>Prefix for a serialized <see cref="VaultMessage"/> blob.</summary>
    public const byte MagicVault = 0x08;

    /// <summary>Prefix for a serialized <see cref="SessionClipboard"/> blob.</summary>
    public const byte MagicClipboard = 0x07;

    /// <summary>Per-message cap on a clipboard relay.</summary>
    public const int MaxClipboardBytes = 3 * 1024 * 1024;
    /// <summary>
    /// The clipboard file cap is a long because 2 GiB exceeds int.MaxValue. It is separate from
    /// MaxClipboardBytes, which caps one message.
    /// </summary>
    public const long MaxClipboardFileBytes = 2L * 1024 * 1024 * 1024; // 2 GiB

    /// <summary>Prefix for a serialized <see cref="DeviceMessage"/> blob.</summary>
    public const byte MagicDevices = 0x09;

    /// <summary>Wraps a FileMessage as the body of a ForwardMessage.Payload.</summary>
    public static byte[] EncodeForInput(FileMessage m)
    {
        // Input-side layout is [magic byte][protobuf bytes]. Every Encode*ForInput builds the same
        // one-byte-prefixed copy.
        var blob = m.ToByteArray();
        var outp = new byte[blob.Length + 1];
        outp[0] = Magic;
        blob.CopyTo(outp, 1);
        return outp;
    }

    /// <summary>
    /// Recognizes a routed payload as a AldaRia file message. Returns null
    /// for any other magic byte or an unparsable body.
    /// </summary>
    public static FileMessage? TryDecodeFromInput(byte[] plain)
    {
        // This decoder alone requires at least one body byte after the magic. A bare magic byte
        // returns null here rather than parsing to an empty message.
        if (plain.Length < 2 || plain[0] != Magic) return null;
        // Parse failures are swallowed so that a payload meant for another decoder cannot throw
        // out of the dispatch chain.
        try { return FileMessage.Parser.ParseFrom(plain, 1, plain.Length - 1); }
        catch { return null; }
    }
    /// <summary>Wraps SessionSettings as a ForwardMessage.Payload body.</summary>
    public static byte[] EncodeSettingsForInput(SessionSettings m)
    {
        var blob = m.ToByteArray();
        var outp = new byte[blob.Length + 1];
        outp[0] = MagicSettings;
        blob.CopyTo(outp, 1);
        return outp;
    }

    /// <summary>null for any other magic — caller falls through to other decoders.</summary>
    public static SessionSettings? TryDecodeSettingsFromInput(byte[] plain)
    {
        // A lone MagicSettings byte parses as an empty SessionSettings, because a zero-length
        // protobuf body is valid.
        if (plain.Length < 1 || plain[0] != MagicSettings) return null;
        try { return SessionSettings.Parser.ParseFrom(plain, 1, plain.Length - 1); }
        catch { return null; }
    }

    /// <summary>Wraps SessionChat as a delivery-envelope blob.</summary>
    public static byte[] EncodeChatForInput(SessionChat m)
    {
        var blob = m.ToByteArray();
        var outp = new byte[blob.Length + 1];
        outp[0] = MagicChat;
        blob.CopyTo(outp, 1);
        return outp;
    }

    /// <summary>null for any other magic — caller falls through to other decoders.</summary>
    public static SessionChat? TryDecodeChatFromInput(byte[] plain)
    {
        if (plain.Length < 1 || plain[0] != MagicChat) return null;
        try { return SessionChat.Parser.ParseFrom(plain, 1, plain.Length - 1); }
        catch { return null; }
    }

    /// <summary>
    /// Wraps a raw .vvr recording packet. Layout: [MagicVvr][uint32 tag, little-endian][packet].
    /// The packet is NOT protobuf, so there is no Decode counterpart: the recipient
    /// reads [0] == MagicVvr and takes bytes [5..] as the recording packet verbatim.
    /// </summary>
    public static byte[] EncodeVvrForInput(uint tag, ReadOnlySpan<byte> packet)
    {
        // Five header bytes: one magic byte plus a four-byte tag. The packet is copied unchanged
        // after them.
        var outp = new byte[packet.Length + 5];
        outp[0] = MagicVvr;
        // The tag is written little-endian regardless of host byte order, so both peers read the
        // same value.
        System.Buffers.Binary.BinaryPrimitives.WriteUInt32LittleEndian(outp.AsSpan(1), tag);
        packet.CopyTo(outp.AsSpan(5));
        return outp;
    }

    /// <summary>Wraps TunnelMessage as an encrypted-input payload.</summary>
    public static byte[] EncodeTunnelForInput(TunnelMessage m)
    {
        var blob = m.ToByteArray();
        var outp = new byte[blob.Length + 1];
        outp[0] = MagicTunnel;
        blob.CopyTo(outp, 1);
        return outp;
    }

    /// <summary>null for any other magic — caller falls through to other decoders.</summary>
    public static TunnelMessage? TryDecodeTunnelFromInput(byte[] plain)
    {
        if (plain.Length < 1 || plain[0] != MagicTunnel) return null;
        try { return TunnelMessage.Parser.ParseFrom(plain, 1, plain.Length - 1); }
        catch { return null; }
    }

    /// <summary>Wraps MaintenanceMessage for encrypted-input delivery.</summary>
    public static byte[] EncodeMaintenanceForInput(MaintenanceMessage m)
    {
        var blob = m.ToByteArray();
        var o = new byte[blob.Length + 1];
        o[0] = MagicMaintenance;
        blob.CopyTo(o, 1);
        return o;
    }

    /// <summary>null for any other magic — caller falls through to other decoders.</summary>
    public static MaintenanceMessage? TryDecodeMaintenanceFromInput(byte[] plain)
    {
        if (plain.Length < 1 || plain[0] != MagicMaintenance) return null;
        try { return MaintenanceMessage.Parser.ParseFrom(plain, 1, plain.Length - 1); }
        catch { return null; }
    }

    /// <summary>Wraps ManageMessage for encrypted-input delivery.</summary>
    public static byte[] EncodeManageForInput(ManageMessage m)
    {
        var blob = m.ToByteArray();
        var o = new byte[blob.Length + 1];
        o[0] = MagicManage;
        blob.CopyTo(o, 1);
        return o;
    }

    /// <summary>null for any other magic — caller falls through to other decoders.</summary>
    public static ManageMessage? TryDecodeManageFromInput(byte[] plain)
    {
        if (plain.Length < 1 || plain[0] != MagicManage) return null;
        try { return ManageMessage.Parser.ParseFrom(plain, 1, plain.Length - 1); }
        catch { return null; }
    }

    /// <summary>Wraps SessionClipboard for encrypted-input delivery.</summary>
    public static byte[] EncodeClipboardForInput(SessionClipboard m)
    {
        var blob = m.ToByteArray();
        var o = new byte[blob.Length + 1];
        o[0] = MagicClipboard;
        blob.CopyTo(o, 1);
        return o;
    }

    /// <summary>null for any other magic — caller falls through to other decoders.</summary>
    public static SessionClipboard? TryDecodeClipboardFromInput(byte[] plain)
    {
        if (plain.Length < 1 || plain[0] != MagicClipboard) return null;
        try { return SessionClipboard.Parser.ParseFrom(plain, 1, plain.Length - 1); }
        catch { return null; }
    }

    /// <summary>Wraps DeviceMessage for encrypted-input delivery.</summary>
    public static byte[] EncodeDeviceForInput(DeviceMessage m)
    {
        // Each type's magic byte must stay unique, because the decoders are tried in turn and
        // claim payloads by the first byte alone.
        var blob = m.ToByteArray();
        var outp = new byte[blob.Length + 1];
        outp[0] = MagicDevices;
        blob.CopyTo(outp, 1);
        return outp;
    }

    /// <summary>
    /// Same rule as the other typed decoders: null on another magic or an unparsable body, so the
    /// caller can try the next decoder.
    /// </summary>
    public static DeviceMessage? TryDecodeDeviceFromInput(byte[] plain)
    {
        if (plain.Length < 1 || plain[0] != MagicDevices) return null;
        try { return DeviceMessage.Parser.ParseFrom(plain, 1, plain.Length - 1); }
        catch { return null; }
    }

    /// <summary>
    /// Screen-side encoders add no magic byte. The ScreenFrame field that is set identifies the
    /// payload, so these bytes must not be passed to the input-side decoders.
    /// </summary>
    public static byte[] EncodeDeviceForScreen(DeviceMessage m) =>
        new ScreenFrame { Device = m }.ToByteArray();

    public static byte[] EncodeClipboardForScreen(SessionClipboard m) =>
        new ScreenFrame { Clipboard = m }.ToByteArray();

    public static byte[] EncodeManageForScreen(ManageMessage m) =>
        new ScreenFrame { Manage = m }.ToByteArray();

    public static byte[] EncodeMaintenanceForScreen(MaintenanceMessage m) =>
        new ScreenFrame { Maintenance = m }.ToByteArray();

    public static byte[] EncodeTunnelForScreen(TunnelMessage m) =>
        new ScreenFrame { Tunnel = m }.ToByteArray();

    /// <summary>Wraps SessionChat as the body of a ScreenFrame (no magic — ScreenFrame IS its envelope).</summary>
    public static byte[] EncodeChatForScreen(SessionChat m) =>
        new ScreenFrame { Chat = m }.ToByteArray();

    /// <summary>Wraps FileMessage as the body of a ScreenFrame (no magic — ScreenFrame IS its envelope).</summary>
    public static byte[] EncodeForScreen(FileMessage m) =>
        new ScreenFrame { File = m }.ToByteArray();

    /// <summary>
    /// Builds the FileError reply for a transfer. The caller still has to wrap it with
    /// EncodeForInput or EncodeForScreen before sending.
    /// </summary>
    public static FileMessage Error(string transferId, string error) => new()
    {
        Op = FileOp.FileError,
        TransferId = transferId,
        Error = error,
    };
}
