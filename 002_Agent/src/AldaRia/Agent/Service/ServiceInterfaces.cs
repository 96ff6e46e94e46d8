namespace AldaRia.Agent.Service;

/// <summary>Serves the agent's control pipe.</summary>
public interface IControlPipeServer
{
    Task StartAsync(CancellationToken ct);
}

/// <summary>Keeps the per-session helper running.</summary>
public interface IHelperSupervisor
{
    Task StartAsync(CancellationToken ct);
}

/// <summary>Watches which desktop each session shows.</summary>
public interface IDesktopWatcher
{
    Task StartAsync(CancellationToken ct);
}

/// <summary>Starts worker programs in sessions.</summary>
public interface IWorkerSpawner
{
}
