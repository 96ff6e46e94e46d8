using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Google.Protobuf;
using AldaRia.Contracts.Grpc;
using AldaRia.Contracts.Security;

namespace AldaRia.Contracts.Mux;

/// <summary>
/// The direct TCP lane: each mux packet rides as one serialized
/// <see cref="EncryptedFrame"/> inside the length-prefixed frames of
/// <see cref="DirectChannel"/>. Inbound frames that are not mux frames are handed
/// to an optional callback, so the lane can share its stream with other frames.
/// </summary>
public sealed class TcpMuxPath : FramedMuxPath
{
    private readonly Stream _stream;
    private readonly Action<EncryptedFrame>? _onNonMux;

    /// <summary>
    /// <paramref name="onNonMux"/> receives every inbound frame that is not a mux
    /// frame; without it such frames are dropped.
    /// </summary>
    public TcpMuxPath(Stream stream, Action<EncryptedFrame>? onNonMux = null,
        int maxPayload = DirectChannel.MuxMaxPayload)
        : base("tcp", (f, ct) => DirectChannel.WriteFrameAsync(stream, f.ToByteArray(), ct), maxPayload)
    {
        _stream = stream;
        _onNonMux = onNonMux;
    }

    /// <summary>
    /// Reads frames until the stream ends or fails: mux frames go to
    /// <paramref name="connection"/>, all others to the callback. The lane is dead
    /// when this returns: <see cref="FramedMuxPath.MarkBroken"/> takes it off the
    /// target set and the session fails over.
    /// </summary>
    public async Task ReadLoopAsync(MuxConnection connection, CancellationToken ct)
    {
        try
        {
            while (true)
            {
                // The peer's frame, length-checked. Null is a clean peer close.
                var bytes = await DirectChannel.ReadFrameAsync(_stream, ct, DirectChannel.MaxFrameBytes).ConfigureAwait(false);
                if (bytes is null)
                {
                    break;
                }

                EncryptedFrame frame;
                try { frame = EncryptedFrame.Parser.ParseFrom(bytes); }
                catch (InvalidProtocolBufferException) { continue; }   // not a frame — skip, keep the lane
                if (IsMux(frame))
                {
                    connection.Receive(this, frame);
                }
                else
                {
                    _onNonMux?.Invoke(frame);
                }
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
        catch (IOException) { }
        catch (ObjectDisposedException) { }
        // Runs on every way out, a clean close included, so the lane never stays a send target
        // after its reader stops.
        MarkBroken();
    }
}
