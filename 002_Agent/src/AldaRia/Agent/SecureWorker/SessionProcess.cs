using System.Runtime.InteropServices;
using System.Text;
using static AldaRia.Agent.SecureWorker.Native;

namespace AldaRia.Agent.SecureWorker;

/// <summary>
/// Session enumeration and launching a program into a session as SYSTEM.
/// </summary>
internal static class SessionProcess
{
    private const uint TokenAllAccess = 0x000F01FF;
    private const uint MaximumAllowed = 0x02000000;

    /// <summary>
    /// The call returns 0xFFFFFFFF when no session is attached to the physical console, for example
    /// during a session switch. That case becomes null.
    /// </summary>
    public static uint? ConsoleSession()
    {
        var id = WTSGetActiveConsoleSessionId();
        return id == 0xFFFFFFFF ? null : id;
    }

    /// <summary>
    /// Every session that is currently active, skipping the services session 0.
    /// </summary>
    public static List<uint> ActiveSessions()
    {
        var found = new List<uint>();
        // The server handle IntPtr.Zero means the local machine. Reserved must be 0 and version
        // must be 1. On failure the caller gets an empty list.
        if (!WTSEnumerateSessionsW(IntPtr.Zero, 0, 1, out var pSessions, out var count))
            return found;
        try
        {
            // The entries sit in one contiguous buffer, so entry i starts at i times the struct
            // size.
            int size = Marshal.SizeOf<WTS_SESSION_INFO>();
            for (int i = 0; i < count; i++)
            {
                var info = Marshal.PtrToStructure<WTS_SESSION_INFO>(pSessions + i * size);
                // State 0 is the active state. Session 0 is excluded because it has no interactive
                // desktop.
                if (info.State == 0 && info.SessionId != 0) found.Add(info.SessionId);
            }
        }
        finally { WTSFreeMemory(pSessions); }
        return found;
    }

    /// <summary>The session this worker itself runs in.</summary>
    public static uint OwnSession() =>
        ProcessIdToSessionId((uint)Environment.ProcessId, out var id) ? id : 0;

    /// <summary>
    /// Start <paramref name="commandLine"/> as SYSTEM inside <paramref name="session"/>,
    /// on that session's default desktop.
    /// We are SYSTEM ourselves, so: duplicate our primary token, retarget it at the
    /// session, create the child there.
    /// </summary>
    public static uint StartAsSystemIn(uint session, string commandLine)
    {
        // Needed on the duplication / launch path (harmless if already enabled).
        EnablePrivilege("SeTcbPrivilege");
        EnablePrivilege("SeAssignPrimaryTokenPrivilege");
        EnablePrivilege("SeIncreaseQuotaPrivilege");

        if (!OpenProcessToken(GetCurrentProcess(), TokenAllAccess, out var systemToken))
            throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error(), "OpenProcessToken");

        IntPtr primary = IntPtr.Zero, environment = IntPtr.Zero;
        try
        {
            // CreateProcessAsUserW needs a primary token. The process's own token cannot be
            // retargeted, so a copy is made.
            if (!DuplicateTokenEx(systemToken, MaximumAllowed, IntPtr.Zero,
                    SecurityImpersonation, TokenPrimary, out primary))
                throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error(), "DuplicateTokenEx");
            // Retarget the token at the receiving session.
            if (!SetTokenInformation(primary, TokenSessionId, ref session, 4))
                throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error(), "SetTokenInformation(session)");

            // The result is not checked. If it fails, environment stays IntPtr.Zero and the child
            // gets a null environment block.
            CreateEnvironmentBlock(out environment, primary, false);

            // The desktop is named explicitly so the child starts on the interactive window
            // station of the target session.
            var si = new STARTUPINFO { cb = Marshal.SizeOf<STARTUPINFO>(), lpDesktop = @"winsta0\default" };
            if (!CreateProcessAsUserW(primary, null, new StringBuilder(commandLine), IntPtr.Zero, IntPtr.Zero,
                    false, CREATE_UNICODE_ENVIRONMENT | CREATE_NO_WINDOW, environment, null,
                    ref si, out var pi))
                throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error(), "CreateProcessAsUser");

            // Only the PID is returned, so both handles are closed here so they do not leak. The
            // caller reopens the process by its ID.
            CloseHandle(pi.hThread);
            CloseHandle(pi.hProcess);
            return pi.dwProcessId;
        }
        finally
        {
            if (environment != IntPtr.Zero) DestroyEnvironmentBlock(environment);
            if (primary != IntPtr.Zero) CloseHandle(primary);
            CloseHandle(systemToken);
        }
    }

    private static void EnablePrivilege(string name)
    {
        // Any failure here leaves the privilege unchanged without throwing.
        if (!OpenProcessToken(GetCurrentProcess(), TokenAllAccess, out var token))
            return;
        try
        {
            if (!LookupPrivilegeValueW(null, name, out var luid)) return;
            var tp = new TOKEN_PRIVILEGES { Count = 1, Luid = luid, Attributes = SE_PRIVILEGE_ENABLED };
            AdjustTokenPrivileges(token, false, ref tp, 0, IntPtr.Zero, IntPtr.Zero);
        }
        finally { CloseHandle(token); }
    }
}
