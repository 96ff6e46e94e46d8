namespace AldaRia.Contracts.Devices;

/// <summary>Устройство и его состояние.</summary>
public sealed record DeviceInfo(string Id, string Name, DeviceState State);
