/*
 * Immutable records for device actions and listings: one action's message, optional output and
 * device info, and a list of device infos.
 */
using System;
using System.Collections.Generic;

namespace AldaRia.Contracts.Devices;

/// <summary>
/// Результат выполнения действия с устройством.
/// </summary>
public sealed record DeviceRunResult
{
    public string Message { get; init; } = string.Empty;
    public string? Output { get; init; }
    public DeviceInfo? Device { get; init; }
}

public sealed record DeviceList
{
    /// <summary>
    /// Defaults to an empty array, so an unset list reads as empty rather than null.
    /// </summary>
    public IReadOnlyList<DeviceInfo> Devices { get; init; } = Array.Empty<DeviceInfo>();
}
