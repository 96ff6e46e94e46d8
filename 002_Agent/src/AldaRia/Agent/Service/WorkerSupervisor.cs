using System.Diagnostics;
using Microsoft.Extensions.Hosting;
using AldaRia.Agent.SecureWorker;

namespace AldaRia.Agent.Service;

/// <summary>
/// Keeps a secure worker program running inside every active session. The worker is
/// what reaches the desktops the helper never does — the lock screen and administrator
/// prompts — and it can only get there as a SYSTEM process.
///
/// If the worker program is not next to the service, this logs that and does nothing.
/// </summary>
public sealed class WorkerSupervisor : BackgroundService
{
    /// <summary>
    /// The map goes from session ID to that session's worker, so there is at most one worker per
    /// session. Only the ExecuteAsync loop touches it.
    /// </summary>
    private readonly Dictionary<uint, Process> _workers = new();

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var exe = Path.Combine(AppContext.BaseDirectory, "AldaRia.Agent.SecureWorker.exe");
        if (!File.Exists(exe))
        {
            ServiceLog.Info("worker supervisor: no worker program beside the service; the lock screen and administrator prompts stay out of reach");
            return;
        }
        ServiceLog.Info("worker supervisor: started");
        // This makes sure a repeating failure, such as a launch error every 3 s, is logged once
        // until a worker starts successfully.
        bool saidFailure = false;
        try
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                try
                {
                    var active = SessionProcess.ActiveSessions();

                    // Workers that ended or whose session went away.
                    foreach (var (session, process) in _workers.ToArray())
                    {
                        // A worker that exited while its session is still active is removed here
                        // and restarted by the next loop in the same pass.
                        if (process.HasExited || !active.Contains(session))
                        {
                            if (!process.HasExited) { try { process.Kill(); } catch { } }
                            ServiceLog.Info(active.Contains(session)
                                ? $"worker supervisor: the worker of session {session} ended (code {SafeExitCode(process)}); starting it again"
                                : $"worker supervisor: session {session} ended, its worker stopped");
                            process.Dispose();
                            _workers.Remove(session);
                        }
                    }
                    // Start one for every session that has none.
                    foreach (var session in active)
                    {
                        if (_workers.ContainsKey(session)) continue;
                        var pid = SessionProcess.StartAsSystemIn(session, $"\"{exe}\" --serve");
                        // If the process has already exited by this point, this throws. The outer
                        // catch logs it and the next pass tries again.
                        _workers[session] = Process.GetProcessById((int)pid);
                        ServiceLog.Info($"worker supervisor: worker started in session {session} (pid {pid})");
                        saidFailure = false;
                    }
                }
                catch (Exception ex)
                {
                    if (!saidFailure) { saidFailure = true; ServiceLog.Warn($"worker supervisor: {ex.Message}"); }
                }
                // Changes are picked up within about 3 s. The delay also throws when the token is
                // cancelled, which ends the loop.
                await Task.Delay(TimeSpan.FromSeconds(3), stoppingToken);
            }
        }
        catch (OperationCanceledException) { }
        finally
        {
            // Workers are killed on shutdown so none are left running after the service stops.
            foreach (var process in _workers.Values) { try { if (!process.HasExited) process.Kill(); } catch { } process.Dispose(); }
            _workers.Clear();
        }
    }

    private static int SafeExitCode(Process process)
    {
        // ExitCode throws when the value is not available, so -1 stands in for it in the log
        // message.
        try { return process.ExitCode; } catch { return -1; }
    }
}
