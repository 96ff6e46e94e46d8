namespace AldaRia.Contracts.Security;

/// <summary>Объект, привязанный к идентификатору ключа.</summary>
public interface IKeyed
{
    string Kid { get; }
}

/// <summary>Уровень целостности.</summary>
public enum Integrity
{
    /// <summary>
    /// Values rise with the level, from Low at 1 to System at 4, so numeric comparison orders them.
    /// </summary>
    Unknown = 0,
    Low = 1,
    Medium = 2,
    High = 3,
    System = 4,
}
