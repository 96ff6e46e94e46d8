namespace AldaRia.Agent.Service;

// Placeholder implementations. They keep the service host and its dependency-injection
// graph complete, so the host runs and idles cleanly instead of failing on a missing
// implementation.

internal sealed class StubControlPipeServer : IControlPipeServer
{
    /// <summary>
    /// The call completes at once. Worker then moves straight on to the next subsystem and idles.
    /// </summary>
    public Task StartAsync(CancellationToken ct)
    {
        ServiceLog.Info("control-pipe server: stub");
        return Task.CompletedTask;
    }
}

internal sealed class StubHelperSupervisor : IHelperSupervisor
{
    public Task StartAsync(CancellationToken ct)
    {
        ServiceLog.Info("helper supervisor: stub");
        return Task.CompletedTask;
    }
}

internal sealed class StubDesktopWatcher : IDesktopWatcher
{
    public Task StartAsync(CancellationToken ct)
    {
        ServiceLog.Info("desktop watcher: stub");
        return Task.CompletedTask;
    }
}

/// <summary>
/// The interface has no members here, so the empty class still satisfies the registration.
/// </summary>
internal sealed class StubWorkerSpawner : IWorkerSpawner { }
