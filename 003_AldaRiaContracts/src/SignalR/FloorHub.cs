/*
 * String constants for the floor SignalR hub: the hub path, the operators group name and the event
 * names.
 */
namespace AldaRia.Contracts.SignalR;

/// <summary>Имена событий хаба зала.</summary>
public static class FloorEvents
{
    /// <summary>
    /// Each event string equals its constant name, so the names and strings must change together.
    /// </summary>
    public const string FloorSnapshot = "FloorSnapshot";
    public const string WorkstationUpdated = "WorkstationUpdated";
}

/// <summary>Маршруты хаба зала.</summary>
public static class FloorHubRoutes
{
    public const string Path = "/hubs/floor";
    public const string OperatorGroup = "operators";
}
