namespace AldaRia.Agent.Service;

/// <summary>
/// File log for the service binary. Best-effort: logging must never throw.
/// </summary>
public static class ServiceLog
{
    private static readonly object Gate = new();
    /// <summary>
    /// The folder is shared by all users, so the service running as LocalSystem and a console run
    /// resolve to the same file.
    /// </summary>
    public static readonly string Dir =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "Cafe", "logs");
    private static readonly string LogPath = Path.Combine(Dir, "agent-service.log");

    public static void Info(string msg) => Write("INFO", msg);
    public static void Warn(string msg) => Write("WARN", msg);
    public static void Error(string msg) => Write("ERROR", msg);

    private static void Write(string level, string msg)
    {
        try
        {
            // The lock serialises appends within this process. It does not coordinate with other
            // processes writing the same file.
            lock (Gate)
            {
                // The directory is created on every write, so the log comes back if the folder is
                // deleted while the service runs.
                Directory.CreateDirectory(Dir);
                File.AppendAllText(LogPath,
                    $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {msg}{Environment.NewLine}");
            }
        }
        catch { /* swallow — logging must not take the service down */ }
    }
}
