/*
 * Services-registration command handling: Run maps a command-line verb to a sc.exe invocation and
 * turns the outcome into a process exit code. Install builds a create command and then adds a
 * description and restart policy; Uninstall stops the service, waits for it, reverts policy
 * changes and deletes it. Every sc.exe call goes through Sc, which echoes its output.
 */
using System.Diagnostics;
using System.ServiceProcess;
using AldaRia.Agent.Service.PolicyGuard;

namespace AldaRia.Agent.Service;

/// <summary>
/// Install / uninstall / status helpers for the service registration, driving the
/// built-in <c>sc.exe</c>.
/// </summary>
public static class ServiceControl
{
    public const string ServiceName = "AldaRiaAgent";
    public const string DisplayName = "AldaRia Agent";

    /// <summary>
    /// Returns 2 for an unknown verb, 1 if anything throws, otherwise the sc.exe exit code chosen
    /// by the verb.
    /// </summary>
    public static int Run(string verb)
    {
        try
        {
            switch (verb)
            {
                case "--install":
                    return Install();
                case "--uninstall":
                    return Uninstall();
                case "--status":
                    return Sc($"query {ServiceName}");
                default:
                    Console.Error.WriteLine($"unknown verb {verb}");
                    return 2;
            }
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine(ex.Message);
            return 1;
        }
    }

    private static int Install()
    {
        var exe = Environment.ProcessPath
            ?? throw new InvalidOperationException("cannot resolve service exe path");
        // The escaped quotes make sc.exe store the path quoted, so an exe under a folder with
        // spaces still starts.
        int rc = Sc($"create {ServiceName} binPath= \"\\\"{exe}\\\"\" " +
                    $"start= auto obj= LocalSystem DisplayName= \"{DisplayName}\"");
        // Only a failed create aborts; the description and failure calls below are not checked,
        // and Install still returns 0.
        if (rc != 0) return rc;
        Sc($"description {ServiceName} \"AldaRia unattended remote-support agent (survives logoff/reboot; reaches the sign-in and secure desktop).\"");
        // Restarts after 1 s, 1 s, then 10 s; the failure count resets after 86400 s, one day.
        Sc($"failure {ServiceName} reset= 86400 actions= restart/1000/restart/1000/restart/10000");
        return 0;
    }

    private static int Uninstall()
    {
        Sc($"stop {ServiceName}");
        // Waits at most 30 × 500 ms = 15 s; delete proceeds even if the service is still running.
        for (int i = 0; i < 30 && IsRunning(); i++) Thread.Sleep(500);
        // Undo every active policy change BEFORE the service is gone; nothing else
        // runs after this.
        try
        {
            var undone = PolicyPipeServer.RevertAll();
            Console.WriteLine($"PolicyGuard: {undone.Restored} change(s) undone"
                + (undone.Errors.Count > 0 ? "; errors: " + string.Join("; ", undone.Errors) : ""));
        }
        catch (Exception ex)
        {
            // A failed revert is only reported, so the service is still deleted.
            Console.Error.WriteLine($"PolicyGuard undo failed: {ex.Message}");
        }
        return Sc($"delete {ServiceName}");
    }

    private static bool IsRunning()
    {
        // Any exception, such as a service that does not exist, counts as not running and ends the
        // wait loop.
        try
        {
            using var sc = new ServiceController(ServiceName);
            return sc.Status != ServiceControllerStatus.Stopped;
        }
        catch { return false; }
    }

    private static int Sc(string args)
    {
        var psi = new ProcessStartInfo("sc.exe", args)
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        using var p = Process.Start(psi)!;
        p.WaitForExit();
        var stdout = p.StandardOutput.ReadToEnd().Trim();
        var stderr = p.StandardError.ReadToEnd().Trim();
        if (stdout.Length > 0) Console.WriteLine(stdout);
        if (stderr.Length > 0) Console.Error.WriteLine(stderr);
        return p.ExitCode;
    }
}
