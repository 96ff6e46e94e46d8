/*
 * Device state values; zero is Unknown, so default means Unknown.
 */
namespace AldaRia.Contracts.Devices;

/// <summary>Состояние устройства.</summary>
public enum DeviceState
{
    Unknown = 0,
    On = 1,
    Off = 2,
    Warn = 3,
}
