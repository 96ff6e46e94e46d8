using System;
using System.Buffers.Binary;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;

namespace AldaRia.Contracts.Mux;

/// <summary>
/// The packet protection. Two 32-byte AES-GCM keys, one per direction: the desk
/// seals with the desk→operator key and opens with the operator→desk key, the
/// operator the other way round.
///
/// NONCE: (prefix | direction) (4 BE) || pn (8 BE) = 12 bytes. A nonce is
/// direction-SCOPED, and a direction's packet numbers are never reused, so each
/// (key, nonce) pair seals one packet only.
///
/// ADDITIONALLY AUTHENTICATED: the header the path passes in.
///
/// REPLAY: a window on the key the receiver opens with. Duplicates and packets
/// older than the window are dropped before they are opened.
/// </summary>
[Obfuscation(Feature = "controlflow", Exclude = true, ApplyToMembers = true)]
public sealed class MuxCrypto : IDisposable
{
    public const int KeyBytes = 32;
    public const int TagBytes = 16;

    /// <summary>QUIC's ceiling (RFC 9000 17.1): 2^62 - 1.</summary>
    public const ulong MaxPacketNumber = (1UL << 62) - 1;

    /// <summary>Receive window: 64 words × 64 bits.</summary>
    public const int ReplayWindow = 64 * 64;

    /// <summary>Direction bits for the nonce and the additional data.</summary>
    public const uint DirDeskToOperator = 1;
    public const uint DirOperatorToDesk = 2;

    /// <summary>"MUX\0" — the constant first bytes of every nonce; the direction is OR-ed into the low byte.</summary>
    private const uint NoncePrefix = 0x4D_55_58_00;

    private readonly AesGcm _sealKey;
    private readonly AesGcm _openKey;
    private readonly uint _sendDir;
    private readonly uint _receiveDir;
    private readonly object _sealGate = new();
    /// <summary>
    /// Starts at -1 so the first Interlocked.Increment hands out packet number 0.
    /// </summary>
    private long _next = -1;

    /// <summary>One key per direction; <paramref name="isDesk"/> picks which one seals.</summary>
    public MuxCrypto(ReadOnlySpan<byte> deskToOperatorKey, ReadOnlySpan<byte> operatorToDeskKey, bool isDesk)
    {
        if (deskToOperatorKey.Length != KeyBytes || operatorToDeskKey.Length != KeyBytes)
            throw new ArgumentException("mux keys are 32 bytes");

        // Both AesGcm instances are made before the swap, so each side seals with the other side's
        // open key.
        var d0 = new AesGcm(deskToOperatorKey, TagBytes);
        var d1 = new AesGcm(operatorToDeskKey, TagBytes);
        (_sealKey, _openKey) = isDesk ? (d0, d1) : (d1, d0);
        (_sendDir, _receiveDir) = isDesk ? (DirDeskToOperator, DirOperatorToDesk)
                                         : (DirOperatorToDesk, DirDeskToOperator);
    }

    public uint SendDirection => _sendDir;
    public uint ReceiveDirection => _receiveDir;

    /// <summary>
    /// Take a packet number. NEVER reused, NEVER goes down. Exhaustion ends the
    /// connection; it does not wrap.
    /// </summary>
    public ulong NextPacketNumber()
    {
        var n = Interlocked.Increment(ref _next);
        // Casting the long counter to ulong means a counter that overflowed to negative also reads
        // as above the ceiling and throws.
        if ((ulong)n > MaxPacketNumber)
            throw new MuxException(MuxError.Internal, "mux packet numbers exhausted — reconnect for fresh keys");
        return (ulong)n;
    }

    // ---- seal -----------------------------------------------------------

    public void Seal(ulong pn, ReadOnlySpan<byte> header, ReadOnlySpan<byte> plaintext,
                     Span<byte> ciphertext, Span<byte> tag)
    {
        // 12 bytes is the AES-GCM nonce size: 4 bytes of prefix and direction, then 8 bytes of
        // packet number.
        Span<byte> nonce = stackalloc byte[12];
        Nonce(nonce, _sendDir, pn);
        // AesGcm.Encrypt is not safe to call concurrently on one instance.
        lock (_sealGate)
            _sealKey.Encrypt(nonce, plaintext, ciphertext, tag, header);
    }

    // ---- open / replay --------------------------------------------------

    private readonly object _openGate = new();
    private readonly ulong[] _window = new ulong[ReplayWindow / 64];

    private ulong _receiveHigh;
    private bool _receivedAny;
    private long _replays;
    private long _forgeries;

    public long Replays => Interlocked.Read(ref _replays);
    public long Forgeries => Interlocked.Read(ref _forgeries);

    public bool TryOpen(ulong pn, ReadOnlySpan<byte> header,
                        ReadOnlySpan<byte> ciphertext, ReadOnlySpan<byte> tag, Span<byte> plaintext)
    {
        // Rejected before locking and before any replay state changes, so a malformed call never
        // touches the window.
        if (pn > MaxPacketNumber || tag.Length != TagBytes || plaintext.Length < ciphertext.Length)
            return false;

        Span<byte> nonce = stackalloc byte[12];
        Nonce(nonce, _receiveDir, pn);

        lock (_openGate)
        {
            // Duplicates and ancient packets are dropped BEFORE the nonce is ever
            // used, so a replayed packet cannot be made to decrypt a second time
            // with the same key/nonce pair.
            if (_receivedAny && pn <= _receiveHigh)
            {
                // Age counts back from the highest number: with high 100 and pn 37, age 63 is bit
                // 63 of word 0, and age 64 is bit 0 of word 1.
                var age = _receiveHigh - pn;
                if (age >= ReplayWindow || (_window[age >> 6] & (1UL << (int)(age & 63))) != 0)
                {
                    _replays++;
                    return false;
                }
            }

            // The window is updated only after Decrypt succeeds, so a forged packet can never mark
            // a number as seen.
            try
            {
                // Output is cut to the ciphertext length because AesGcm requires the two lengths
                // to match.
                var output = plaintext[..ciphertext.Length];
                _openKey.Decrypt(nonce, ciphertext, tag, output, header);
            }
            catch (CryptographicException)
            {
                _forgeries++;         // attacker-triggerable — counted, never thrown
                return false;
            }
            catch (ArgumentException)
            {
                _forgeries++;
                return false;
            }

            // The first accepted packet sets the high mark and takes bit 0 as age zero.
            if (!_receivedAny)
            {
                _receivedAny = true;
                _receiveHigh = pn;
                _window[0] = 1;
            }
            else if (pn > _receiveHigh)
            {
                // A newer packet moves older bits up by the gap; with a gap of 70, one whole word
                // moves and 6 bits carry over.
                Shift(pn - _receiveHigh);
                _receiveHigh = pn;
                _window[0] |= 1;
            }
            else
            {
                var age = _receiveHigh - pn;
                _window[age >> 6] |= 1UL << (int)(age & 63);
            }
            return true;
        }
    }

    // ---- internals ------------------------------------------------------

    private static void Nonce(Span<byte> nonce, uint dir, ulong pn)
    {
        BinaryPrimitives.WriteUInt32BigEndian(nonce, NoncePrefix | dir);
        BinaryPrimitives.WriteUInt64BigEndian(nonce[4..], pn);
    }

    /// <summary>Shift the window towards older packets by <paramref name="n"/>.</summary>
    private void Shift(ulong n)
    {
        // A jump of 4096 or more pushes every earlier bit out of the window, so the window is
        // cleared and nothing is shifted.
        if (n >= ReplayWindow)
        {
            Array.Clear(_window);
            return;
        }
        var words = (int)(n >> 6);
        var bits = (int)(n & 63);
        // The loop runs from the oldest word down, so each word reads only lower-index words that
        // have not been overwritten yet.
        for (int i = _window.Length - 1; i >= 0; i--)
        {
            // Bits carried over from the next newer word. bits is 1..63 here, so
            // 64 - bits is a real shift; bits == 0 is a whole-word move, so there
            // is nothing to carry.
            ulong fromNewer = i - words - 1 >= 0 && bits != 0
                ? _window[i - words - 1] >> (64 - bits)
                : 0UL;
            // Word i takes word i - words shifted up by bits; bits that leave the top of the
            // oldest word are dropped.
            ulong fromOlder = i - words >= 0 ? _window[i - words] << bits : 0UL;
            _window[i] = fromOlder | fromNewer;
        }
    }

    public void Dispose()
    {
        _sealKey.Dispose();
        _openKey.Dispose();
    }
}
