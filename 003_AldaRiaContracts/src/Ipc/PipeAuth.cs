using System.Buffers.Binary;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace AldaRia.Contracts.Ipc;

/// <summary>
/// <para>
/// Идентификация IPC-peer'ов named pipe: нонце из переменной окружения, PID и сессия процесса на другом
/// конце пайпа, путь к образу и Authenticode-подпись.
/// </para>
/// <para>
/// Почему это нужно. В named pipe есть race: между закрытием listener'а предыдущим владельцем и bind
/// следующим любой процесс этого же пользователя может перехватить имя пайпа. Поэтому стороны сверяют
/// 32-битный nonce и PID peer'а.
/// </para>
/// </summary>
public static class PipeAuth
{
    public const string NonceEnvVar = "ALDARIA_RELAY_NONCE";

    /// <summary>
    /// Кэш отпечатка подписи этого процесса (см. <see cref="OwnSignerThumbprint"/>).
    /// </summary>
    private static string? _ownSigner;
    private static bool _ownSignerRead;

    /// <summary>
    /// Права, достаточные для <c>QueryFullProcessImageName</c>.
    /// </summary>
    private const int PROCESS_QUERY_LIMITED_INFORMATION = 4096;

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetNamedPipeClientProcessId(IntPtr Pipe, out uint ClientProcessId);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetNamedPipeServerProcessId(IntPtr Pipe, out uint ServerProcessId);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr OpenProcess(int access, bool inherit, uint pid);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(IntPtr h);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool ProcessIdToSessionId(uint processId, out uint sessionId);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool QueryFullProcessImageName(
        IntPtr hProcess, int flags, [Out] StringBuilder exeName, ref int size);

    /// <summary>
    /// Случайный ненулевой нонце: 0 зарезервирован под «нонца нет».
    /// </summary>
    public static uint GenerateNonce()
    {
        // Four random bytes give a full 32-bit nonce; any byte order would do, little-endian is
        // just fixed for consistency.
        var b = new byte[4];
        RandomNumberGenerator.Fill(b);
        var n = BinaryPrimitives.ReadUInt32LittleEndian(b);
        // Zero means "no nonce" for ClientMatches and ReadNonceFromEnv, so a random zero is bumped
        // to 1; 1 becomes twice as likely, which is negligible.
        return n == 0 ? 1u : n;
    }

    /// <summary>
    /// Переменная удаляется после первого чтения — иначе она попала бы в окружение дочерних процессов.
    /// Любой неожиданный формат трактуется как «нонца нет» (0).
    /// </summary>
    public static uint ReadNonceFromEnv()
    {
        var raw = Environment.GetEnvironmentVariable(NonceEnvVar);
        // The variable is cleared before parsing, so it is gone even when its value is malformed.
        try { Environment.SetEnvironmentVariable(NonceEnvVar, null); }
        catch { /* нечем удалить — оставляем как есть */ }
        // A missing, empty, negative or non-numeric value, or one above uint.MaxValue, all yield
        // 0, which ClientMatches always rejects.
        return uint.TryParse(raw, out var n) ? n : 0;
    }

    /// <summary>
    /// <see langword="true"/> — только если ожидаемые PID и нонце заданы, предъявленный нонце совпал
    /// и PID клиента пайпа равен ожидаемому.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static bool ClientMatches(PipeStream pipe, uint expectedPid, uint expectedNonce, uint presentedNonce)
        => expectedPid != 0 && expectedNonce != 0
        && presentedNonce == expectedNonce
        && ClientProcessId(pipe) == expectedPid;

    [SupportedOSPlatform("windows")]
    public static uint? ClientProcessId(PipeStream pipe)
    {
        try
        {
            // The PID is read from the OS for the connected pipe instance, so the peer cannot
            // choose it the way it chooses the nonce.
            if (!GetNamedPipeClientProcessId(pipe.SafePipeHandle.DangerousGetHandle(), out var pid))
                return null;
            return pid;
        }
        catch { return null; }
    }

    /// <summary>
    /// PID сервера пайпа или <c>null</c>.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static uint? ServerProcessId(PipeStream pipe)
    {
        try
        {
            if (!GetNamedPipeServerProcessId(pipe.SafePipeHandle.DangerousGetHandle(), out var pid))
                return null;
            return pid;
        }
        catch { return null; }
    }

    /// <summary>Путь к образу процесса или <c>null</c> (процесс ушёл / нет доступа).</summary>
    [SupportedOSPlatform("windows")]
    public static string? ProcessImagePath(uint pid)
    {
        // Limited-information access is enough here and can be granted for processes that refuse
        // full query rights.
        var h = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
        if (h == IntPtr.Zero) return null;
        try
        {
            // The image path is limited to 1024 chars; a longer path makes the call fail and
            // returns null rather than a cut-off path.
            var sb = new StringBuilder(1024);
            // On input cap is the buffer size; on success the API overwrites it with the written
            // length.
            int cap = sb.Capacity;
            return QueryFullProcessImageName(h, 0, sb, ref cap) ? sb.ToString() : null;
        }
        finally { CloseHandle(h); }
    }

    /// <summary>
    /// Subject сертификата Authenticode или <c>null</c> (файл не подписан / не читается).
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static string? AuthenticodeSigner(string imagePath)
    {
        try
        {
            // CreateFromSignedFile only extracts the embedded signer certificate; it does not
            // check the file hash, so pair it with SignatureIntact.
            var pub = X509Certificate.CreateFromSignedFile(imagePath);
            using var cert = new X509Certificate2(pub);
            return cert.Subject;
        }
        catch { return null; }
    }

    /// <summary>
    /// <c>true</c> — цепочка сертификата подписи строится на этой машине (без проверки отзыва).
    /// </summary>
    public static bool SignerTrustedHere(string imagePath)
    {
        try
        {
            var pub = X509Certificate.CreateFromSignedFile(imagePath);
            using var cert = new X509Certificate2(pub);
            using var chain = new X509Chain();
            // Revocation is skipped, so the result does not depend on network access to CRL or
            // OCSP endpoints.
            chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            return chain.Build(cert);
        }
        catch { return false; }
    }

    /// <summary>
    /// Отпечаток подписи ИМЕННО этого процесса или <c>null</c>, если собственный образ не проходит
    /// проверку целостности подписи. Значение кэшируется.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static string? OwnSignerThumbprint()
    {
        // The cache is not locked: two threads may both compute it, but they compute the same
        // value, so the result is the same.
        if (_ownSignerRead) return _ownSigner;
        var self = Environment.ProcessPath;
        // Our own image must pass SignatureIntact first; otherwise a tampered binary could still
        // report a thumbprint and the comparison would accept peers signed with it.
        _ownSigner = self is not null && SignatureIntact(self) ? SignerThumbprint(self) : null;
        _ownSignerRead = true;
        return _ownSigner;
    }

    [SupportedOSPlatform("windows")]
    public static string? SignerThumbprint(string imagePath)
    {
        try
        {
            var pub = X509Certificate.CreateFromSignedFile(imagePath);
            using var cert = new X509Certificate2(pub);
            return cert.Thumbprint;
        }
        catch { return null; }
    }

    /// <summary>
    /// <c>true</c> — образ проверенно подписан тем же сертификатом, которым подписан ЭТОТ процесс
    /// (сравнение по отпечатку, а не по Subject).
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static bool SameSignerAsThisProcess(string imagePath)
    {
        // An unsigned or tampered own image yields null and rejects every peer, so unsigned builds
        // never match anything.
        var own = OwnSignerThumbprint();
        return own is not null
               && SignatureIntact(imagePath)
               && string.Equals(SignerThumbprint(imagePath), own, StringComparison.OrdinalIgnoreCase);
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WINTRUST_FILE_INFO
    {
        public uint cbStruct;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string? pcwszFilePath;
        public IntPtr hFile;
        public IntPtr pgKnownSubject;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct WINTRUST_DATA
    {
        public uint cbStruct;
        public IntPtr pPolicyCallbackData, pSIPClientData;
        public uint dwUIChoice, fdwRevocationChecks, dwUnionChoice;
        public IntPtr pFile;
        public uint dwStateAction;
        public IntPtr hWVTStateData, pwszURLReference;
        public uint dwProvFlags, dwUIContext;
        public IntPtr pSignatureSettings;
    }

    [DllImport("wintrust.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
    private static extern int WinVerifyTrust(IntPtr window, ref Guid action, IntPtr data);

    /// <summary>
    /// Подпись образа проверяется на целостность: <c>false</c> — образ не подписан или изменён после подписи.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static bool SignatureIntact(string imagePath)
    {
        // The struct is marshalled by hand because WINTRUST_DATA refers to it through a raw
        // pointer, pFile.
        var fi = new WINTRUST_FILE_INFO
        {
            cbStruct = (uint)Marshal.SizeOf<WINTRUST_FILE_INFO>(),
            pcwszFilePath = imagePath,
        };
        var fiPtr = Marshal.AllocHGlobal(Marshal.SizeOf<WINTRUST_FILE_INFO>());
        var wtPtr = Marshal.AllocHGlobal(Marshal.SizeOf<WINTRUST_DATA>());
        try
        {
            Marshal.StructureToPtr(fi, fiPtr, false);
            Marshal.StructureToPtr(new WINTRUST_DATA
            {
                cbStruct = (uint)Marshal.SizeOf<WINTRUST_DATA>(),
                dwUIChoice = 2,                  // WTD_UI_NONE
                fdwRevocationChecks = 0,         // WTD_REVOKE_NONE
                dwUnionChoice = 1,               // WTD_CHOICE_FILE
                pFile = fiPtr,
                dwStateAction = 0,               // WTD_STATEACTION_IGNORE
                dwProvFlags = 0x1010,            // WTD_REVOCATION_CHECK_NONE | WTD_CACHE_ONLY_URL_RETRIEVAL
            }, wtPtr, false);
            // WINTRUST_ACTION_GENERIC_VERIFY_V2, the standard Authenticode verification policy.
            var action = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
            var result = (uint)WinVerifyTrust(IntPtr.Zero, ref action, wtPtr);
            // 0 = доверенная цепочка; CERT_E_UNTRUSTEDROOT=0x800B0109 = подпись цела, корень не доверен.
            return result == 0 || result == 0x800B0109;
        }
        catch { return false; }
        finally
        {
            // DestroyStructure frees the LPWStr path marshalled into fiPtr; FreeHGlobal alone
            // would leak it.
            Marshal.DestroyStructure<WINTRUST_FILE_INFO>(fiPtr);
            Marshal.FreeHGlobal(fiPtr);
            Marshal.FreeHGlobal(wtPtr);
        }
    }

    /// <summary>
    /// Сессия Windows, в которой работает процесс, или <c>null</c>.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static uint? SessionOf(uint pid)
        => ProcessIdToSessionId(pid, out var sess) ? sess : null;
}
