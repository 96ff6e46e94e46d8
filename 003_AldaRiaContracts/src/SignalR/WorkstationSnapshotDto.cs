using System;
using AldaRia.Domain;

namespace AldaRia.Contracts.SignalR;

public record WorkstationSnapshotDto
{
    public Guid WorkstationId { get; init; }

    public string MachineName { get; init; } = string.Empty;

    public string DisplayName { get; init; } = string.Empty;

    public string Zone { get; init; } = string.Empty;

    /// <summary>
    /// This defaults to Offline, so a snapshot built without a state never shows a workstation as
    /// available.
    /// </summary>
    public WorkstationState State { get; init; } = WorkstationState.Offline;

    /// <summary>
    /// This is null when no heartbeat has been recorded.
    /// </summary>
    public DateTime? LastHeartbeatUtc { get; init; }

    public Guid? CurrentSessionId { get; init; }

    public string? CurrentUser { get; init; }

    /// <summary>
    /// This is null when no session is live. Otherwise it is the seconds left in the current
    /// session.
    /// </summary>
    public int? RemainingSeconds { get; init; }

    /// <summary>Running spend for the session currently on this workstation, in the workstation's own currency (<see cref="Currency"/>). Null when no session is live.</summary>
    public decimal? CurrentSpend { get; init; }

    /// <summary>Same spend in EUR, for summing across workstations with different currencies. Null when it cannot be converted.</summary>
    public decimal? CurrentSpendEur { get; init; }

    /// <summary>The workstation's own currency, used for price rendering on this machine.</summary>
    public Currency Currency { get; init; } = Currency.Eur;
}
