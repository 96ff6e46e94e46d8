using System.Text.Json.Serialization;

namespace AldaRia.Contracts.PolicyGuard;

/// <summary>Доступ к реестру.</summary>
public interface IRegistryAccess
{
    RegValue? Read(string hive, string path, string name);
    void Write(string hive, string path, string name, RegValue value);
    void Delete(string hive, string path, string name);
}

/// <summary>Режим применения политики.</summary>
[JsonConverter(typeof(JsonStringEnumConverter<PolicyMode>))]
public enum PolicyMode
{
    /// <summary>
    /// The string enum converter writes member names to JSON, so renaming a member changes the
    /// serialized value.
    /// </summary>
    Off = 0,
    Audit = 1,
    Enforce = 2,
}

/// <summary>Тип значения реестра.</summary>
public enum RegKind
{
    DWord = 0,
    QWord = 1,
    String = 2,
    ExpandString = 3,
    MultiString = 4,
    Binary = 5,
}

/// <summary>Значение реестра: тип и данные в виде строки.</summary>
public sealed record RegValue(RegKind Kind, string Data);
