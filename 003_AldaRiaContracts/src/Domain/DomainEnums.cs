namespace AldaRia.Domain;

/// <summary>Состояние рабочего места; те же состояния, что и WireWorkstationState.</summary>
public enum WorkstationState
{
    Offline = 0,
    Free = 1,
    InUse = 2,
    Locked = 3,
    Maintenance = 4,
    OutOfOrder = 5,
}

/// <summary>Валюта рабочего места.</summary>
public enum Currency
{
    Eur = 0,
}
