namespace AldaRia.Contracts.Mux;

public sealed partial class MuxStream
{
    // --- The reliable message being read: its whole length is allotted once the prefix is in, and it is filled as bytes come,
    // so the window is granted again while a message longer than the window arrives.
    byte[]? _message;
    int _messageFilled;

    /// <summary>Both directions are over, so the connection forgets the stream; never for a static stream.</summary>
    internal bool FinishedLocked
    {
        get
        {
            if (IsStatic) return false;
            var sendDone = _resetCode is not null ? _resetAcked : _finAcked && _ackedBase == _writeEnd;
            var receiveDone = _resetByPeer is not null || (_stopCode is not null && _finalSize is not null) || (EndLocked() && _message is null);
            return sendDone && receiveDone;
        }
    }

    /// <summary>Takes the next whole length-prefixed message, moving what has arrived of it out of the window.</summary>
    bool TryTakeMessageLocked(out byte[] message)
    {
        message = null!;
        if (_message is null)
        {
            Span<byte> head = stackalloc byte[8];
            var have = PeekLocked(head);
            var pos = 0;
            if (!MuxVarint.TryRead(head[..have], ref pos, out var length)) return false;
            if (length > MaxReliableMessage)
                throw new InvalidDataException($"a message of {length} bytes on stream {Id} is over {MaxReliableMessage}");
            TakeLocked(head[..pos]);
            _message = new byte[length];
            _messageFilled = 0;
        }
        _messageFilled += TakeLocked(_message.AsSpan(_messageFilled));
        if (_messageFilled < _message.Length)
        {
            if (EndLocked()) throw new IOException("the stream ended inside a message");
            return false;
        }
        message = _message;
        _message = null;
        return true;
    }

    /// <summary>A <see cref="Stream"/> over a reliable stream: disposing it completes the sending direction.</summary>
    sealed class MuxStreamAdapter(MuxStream stream) : Stream
    {
        public override bool CanRead => true;
        public override bool CanWrite => true;
        public override bool CanSeek => false;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }

        public override int Read(byte[] buffer, int offset, int count) =>
            stream.ReadAsync(buffer.AsMemory(offset, count)).AsTask().GetAwaiter().GetResult();
        public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken ct) =>
            stream.ReadAsync(buffer.AsMemory(offset, count), ct).AsTask();
        public override ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken ct = default) => stream.ReadAsync(buffer, ct);

        public override void Write(byte[] buffer, int offset, int count) =>
            stream.WriteAsync(buffer.AsMemory(offset, count)).AsTask().GetAwaiter().GetResult();
        public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken ct) =>
            stream.WriteAsync(buffer.AsMemory(offset, count), ct).AsTask();
        public override ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken ct = default) => stream.WriteAsync(buffer, ct);

        public override void Flush() { }
        public override Task FlushAsync(CancellationToken ct) => Task.CompletedTask;
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();

        protected override void Dispose(bool disposing)
        {
            if (disposing) stream.Complete();
            base.Dispose(disposing);
        }
    }
}
