using System.Diagnostics;
using AldaRia.Agent.Service;

namespace AldaRia.Tests;

/// <summary>Runs the built agent program as a user runs it: its control verbs against the sc.exe stand-in, and the service host.</summary>
public class AgentTests
{
    /// <summary>
    /// Run directly from the test output directory, so the agent must be built alongside the tests.
    /// </summary>
    private static readonly string Agent = Path.Combine(AppContext.BaseDirectory, "AldaRia.Agent");

    /// <summary>stubs/sc in the checkout the tests were built from.</summary>
    private static readonly string StandIn = FindStandIn();

    private static string FindStandIn()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(dir.FullName, "stubs", "sc"))) dir = dir.Parent!;
        return Path.Combine(dir.FullName, "stubs", "sc");
    }

    /// <summary>One control verb of the agent program with the sc.exe stand-in first on PATH, keeping its state in scDir.</summary>
    private static (int Code, string Output) Run(string verb, string scDir)
    {
        var psi = new ProcessStartInfo(Agent, [verb]) { RedirectStandardOutput = true, RedirectStandardError = true };
        psi.Environment["PATH"] = StandIn + ":" + psi.Environment["PATH"];
        psi.Environment["SC_STAND_IN_DIR"] = scDir;
        using var p = Process.Start(psi)!;
        // Both streams are read to the end before WaitForExit; stdout comes first in the returned
        // text, then stderr.
        var output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
        p.WaitForExit();
        return (p.ExitCode, output);
    }

    [Fact]
    public void ControlVerbsInstallQueryAndUninstallTheService()
    {
        var scDir = Directory.CreateTempSubdirectory("sc-stand-in-").FullName;
        Assert.Equal(0, Run("--install", scDir).Code);
        var (code, status) = Run("--status", scDir);
        Assert.Equal(0, code);
        Assert.Contains("AldaRiaAgent", status);
        Assert.Contains(Agent, status);
        // A second install onto the same state directory must fail because the service already
        // exists.
        Assert.NotEqual(0, Run("--install", scDir).Code);
        var (uninstalled, said) = Run("--uninstall", scDir);
        Assert.Equal(0, uninstalled);
        Assert.Contains("PolicyGuard:", said);
        // After uninstall the service is gone, so status must report failure.
        Assert.NotEqual(0, Run("--status", scDir).Code);
        Directory.Delete(scDir, true);
    }

    [Fact]
    public async Task ServiceHostStartsItsPartsAndStopsOnCtrlC()
    {
        var log = Path.Combine(ServiceLog.Dir, "agent-service.log");
        // The log is shared with earlier runs, so only bytes past this length count as this run's
        // output.
        var before = File.Exists(log) ? new FileInfo(log).Length : 0;
        string Added()
        {
            if (!File.Exists(log)) return "";
            // ReadWrite sharing lets the running service keep appending while the test reads from
            // the saved offset.
            using var file = new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite) { Position = before };
            return new StreamReader(file).ReadToEnd();
        }

        using var agent = Mcp.Start("AldaRia.Agent.dll");
        try
        {
            string[] started = ["AldaRia agent service starting", "control-pipe server", "helper supervisor", "desktop watcher",
                "worker supervisor: ", "policyguard: pipe "];
            // Polls up to 300 × 100 ms = 30 s for every start line.
            for (var i = 0; i < 300 && !started.All(Added().Contains); i++) await Task.Delay(100);
            Assert.All(started, line => Assert.Contains(line, Added()));
            // SIGINT is what Ctrl+C delivers, so this drives the host's orderly shutdown rather
            // than a kill.
            Process.Start("kill", ["-INT", agent.Id.ToString()])!.WaitForExit();
            await agent.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(30));
            Assert.Contains("AldaRia agent service stopping", Added());
        }
        finally
        {
            // Ensures a failed assertion never leaves the host running.
            if (!agent.HasExited) agent.Kill();
        }
    }
}
