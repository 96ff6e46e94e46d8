using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using AldaRia.Agent.Service;
using AldaRia.Agent.Service.PolicyGuard;

internal class Program
{
    // The service binary plays these roles:
    //   (no arguments)     — the Windows service: control-pipe server,
    //                        per-session helper supervisor, desktop watcher
    //   --install          — create and start the service (run once, elevated)
    //   --uninstall        — stop and delete the service
    //   --status           — print its state, then exit
    private static int Main(string[] args)
    {
        // Only the first argument selects a mode. These verbs run and exit without building the
        // host, so no service subsystem starts during install, uninstall or status.
        if (args.Length > 0 && args[0] is "--install" or "--uninstall" or "--status")
            return ServiceControl.Run(args[0]);

        var builder = Host.CreateApplicationBuilder(args);

        // When launched by the SCM this switches the host to Windows-service
        // lifetime; run directly from a console it is inert and lets the
        // process exit on Ctrl+C like any other app.
        builder.Services.AddWindowsService(o => o.ServiceName = ServiceControl.ServiceName);

        // Every interface Worker takes must be registered, or the host fails to build when it
        // resolves Worker.
        builder.Services.AddSingleton<IControlPipeServer, StubControlPipeServer>();
        builder.Services.AddSingleton<IHelperSupervisor, StubHelperSupervisor>();
        builder.Services.AddSingleton<IDesktopWatcher, StubDesktopWatcher>();
        builder.Services.AddSingleton<IWorkerSpawner, StubWorkerSpawner>();
        // Each hosted service runs its own ExecuteAsync independently, so a fault in one does not
        // stop the others.
        builder.Services.AddHostedService<Worker>();
        builder.Services.AddHostedService<WorkerSupervisor>();
        builder.Services.AddHostedService<PolicyPipeServer>();

        // Run blocks until the host stops. The exit code is always 0 on this path.
        builder.Build().Run();
        return 0;
    }
}
