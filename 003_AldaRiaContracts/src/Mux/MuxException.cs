using System;

namespace AldaRia.Contracts.Mux;

/// <summary>
/// A mux connection-level failure — by the time this reaches a caller the connection
/// is dead or closing. Distinct from what happens to ONE stream: a stream error is
/// <see cref="MuxStreamAbortedException"/>.
/// </summary>
public sealed class MuxException : Exception
{
    /// <summary>
    /// The code tells callers why the whole connection failed; the message is for logs.
    /// </summary>
    public MuxException(MuxError code, string message) : base(message) => Code = code;
    public MuxError Code { get; }
}

/// <summary>
/// One stream aborted. Only that stream is abandoned; the connection and the other
/// streams are untouched. An <see cref="System.IO.IOException"/>, so code that
/// already handles I/O failures handles it too.
/// </summary>
public sealed class MuxStreamAbortedException : System.IO.IOException
{
    /// <summary>
    /// The stream code is a ulong, as on the wire, and stays apart from the connection-level
    /// MuxError.
    /// </summary>
    public MuxStreamAbortedException(ulong code, string message) : base(message) => Code = code;
    public ulong Code { get; }
}
