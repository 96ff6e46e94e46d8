using Microsoft.Extensions.Hosting;

namespace AldaRia.Agent.Service;

/// <summary>
/// The service's main loop. It brings the three subsystems up and idles until the
/// host is told to shut down.
/// </summary>
public sealed class Worker : BackgroundService
{
    private readonly IControlPipeServer _pipe;
    private readonly IHelperSupervisor _supervisor;
    private readonly IDesktopWatcher _desktops;

    public Worker(IControlPipeServer pipe, IHelperSupervisor supervisor, IDesktopWatcher desktops)
    {
        _pipe = pipe;
        _supervisor = supervisor;
        _desktops = desktops;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        ServiceLog.Info($"AldaRia agent service starting (pid {Environment.ProcessId})");
        try
        {
            // The subsystems are awaited in order. If one throws, the later ones never start and
            // the loop ends with an error log.
            await _pipe.StartAsync(stoppingToken);
            await _supervisor.StartAsync(stoppingToken);
            await _desktops.StartAsync(stoppingToken);
            // This idles until stoppingToken fires. The resulting cancellation is the normal way
            // out.
            await Task.Delay(Timeout.Infinite, stoppingToken);
        }
        catch (OperationCanceledException) { /* normal on stop */ }
        catch (Exception ex)
        {
            ServiceLog.Error($"service loop faulted: {ex}");
        }
        finally
        {
            ServiceLog.Info("AldaRia agent service stopping");
        }
    }
}
