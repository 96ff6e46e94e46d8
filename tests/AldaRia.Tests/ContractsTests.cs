using AldaRia.Contracts.Grpc;
using AldaRia.Contracts.Ipc;
using AldaRia.Contracts.Security;
using AldaRia.Contracts.Transfer;
using Google.Protobuf;

namespace AldaRia.Tests;

public class ContractsTests
{
    [Fact]
    public void ProtobufMessageRoundTripsAndServicesNameTheirMethods()
    {
        var frame = new ScreenFrame { WorkstationId = "ws-1", Width = 1920, Tunnel = new TunnelMessage { Op = TunnelKind.TunnelData, Window = 7 } };
        var back = ScreenFrame.Parser.ParseFrom(frame.ToByteArray());
        Assert.Equal(frame, back);
        // Optional-field presence survives the round trip, not just the value 7.
        Assert.True(back.Tunnel.HasWindow);
        Assert.Contains(AgentService.Descriptor.Methods, m => m.Name == "Register");
        Assert.Contains(OperatorService.Descriptor.Methods, m => m.Name == "WakeDevice");
    }

    [Fact]
    public async Task PipeFramingRoundTripsAndRefusesShortOrOversizedFrames()
    {
        var ms = new MemoryStream();
        await PipeFraming.WriteAsync(ms, (byte)RelayPipe.Msg.RelayHello, RelayPipe.RelayHello(0xDEADBEEF), default);
        // A negative coordinate and long.MaxValue check sign handling and the full 64-bit range.
        var input = new InputRelayPipe.RelayInput(true, -5, 7, 9, 1, long.MaxValue);
        await PipeFraming.WriteAsync(ms, (byte)InputRelayPipe.Msg.Input, input.ToBytes(), default);
        var header = new RelayPipe.FrameHeader(2, 1, 8, RelayPipe.FrameHeader.Bgra32, 3, 4);
        // The 8 payload bytes must come back with the same length as the pixel data.
        await PipeFraming.WriteAsync(ms, (byte)RelayPipe.Msg.Frame, RelayPipe.Frame(header, new byte[8]), default);
        ms.Position = 0;

        var hello = await PipeFraming.ReadAsync(ms, default);
        Assert.True(RelayPipe.ReadRelayHello(hello!.Value.payload, out var nonce));
        Assert.Equal(0xDEADBEEF, nonce);
        var relayed = await PipeFraming.ReadAsync(ms, default);
        Assert.True(InputRelayPipe.RelayInput.TryRead(relayed!.Value.payload, out var back));
        Assert.Equal(input, back);
        var framed = await PipeFraming.ReadAsync(ms, default);
        Assert.True(RelayPipe.ReadFrame(framed!.Value.payload, out var h, out var bgra));
        Assert.Equal((header, 8), (h, bgra.Length));
        // A clean end of stream between frames yields null, not an exception.
        Assert.Null(await PipeFraming.ReadAsync(ms, default));

        Assert.False(RelayPipe.ReadRelayHello(new byte[3], out _));
        Assert.False(InputRelayPipe.RelayInput.TryRead(new byte[InputRelayPipe.RelayInput.Size - 1], out _));
        Assert.False(RelayPipe.ReadFrame(new byte[RelayPipe.FrameHeader.Size - 1], out _, out _));
        // An oversized declared length throws InvalidDataException; a stream ending before the
        // declared payload throws EndOfStreamException.
        await Assert.ThrowsAsync<InvalidDataException>(() => PipeFraming.ReadAsync(new MemoryStream([0x04, 0, 0, 1, 0]), default));
        await Assert.ThrowsAsync<EndOfStreamException>(() => PipeFraming.ReadAsync(new MemoryStream([0, 0, 0, 5, 1]), default));
    }

    [Fact]
    public async Task DirectChannelFramesRoundTripAndRejectAnOversizedLength()
    {
        var ms = new MemoryStream();
        await DirectChannel.WriteFrameAsync(ms, [1, 2, 3], default);
        // A zero-length frame must read back as an empty array, distinct from the null at end of
        // stream.
        await DirectChannel.WriteFrameAsync(ms, [], default);
        ms.Position = 0;
        Assert.Equal(new byte[] { 1, 2, 3 }, await DirectChannel.ReadFrameAsync(ms, default));
        Assert.Empty((await DirectChannel.ReadFrameAsync(ms, default))!);
        Assert.Null(await DirectChannel.ReadFrameAsync(ms, default));
        // Unlike PipeFraming, an oversized length prefix here gives null instead of throwing.
        Assert.Null(await DirectChannel.ReadFrameAsync(new MemoryStream([0x7F, 0xFF, 0xFF, 0xFF]), default));
    }

    [Fact]
    public void SignedPayloadsSeparateOpenFromAccept()
    {
        byte[] nonce = [1, 2, 3], eph = [4, 5], id = [6, 7];
        // Same inputs, different roles: open and accept must sign different bytes so one cannot
        // pass as the other.
        Assert.NotEqual(E2eHandshakePayload.BuildOpen("s", "w", nonce, eph, id), E2eHandshakePayload.BuildAccept("s", "w", nonce, eph, id));
        // Only the last argument differs, and it must change the signed bytes.
        Assert.NotEqual(DeviceAuthPayload.BuildRegistrationMessage(nonce, id, "pc", 1), DeviceAuthPayload.BuildRegistrationMessage(nonce, id, "pc", 2));
    }

    [Fact]
    public void E2eFileProtocolDecodesItsOwnMagicOnly()
    {
        var m = new FileMessage { Op = FileOp.FileData, TransferId = "t", Offset = 42, Data = ByteString.CopyFrom(1, 2) };
        Assert.Equal(m, E2eFileProtocol.TryDecodeFromInput(E2eFileProtocol.EncodeForInput(m)));
        // Chat uses its own marker, so the file decoder returns null for it.
        Assert.Null(E2eFileProtocol.TryDecodeFromInput(E2eFileProtocol.EncodeChatForInput(new SessionChat { Text = "hi" })));
    }
}
