namespace AldaRia.Contracts.Maintenance;

/// <summary>Характер изменения между проверками.</summary>
public enum ChangeKind
{
    /// <summary>
    /// A default value reads as Same. CheckStatus and FindingSeverity likewise default to Pass and
    /// Info.
    /// </summary>
    Same = 0,
    Better = 1,
    Worse = 2,
    Changed = 3,
}

/// <summary>Итог проверки.</summary>
public enum CheckStatus
{
    Pass = 0,
    Warn = 1,
    Fail = 2,
    Skipped = 3,
}

/// <summary>Важность находки.</summary>
public enum FindingSeverity
{
    Info = 0,
    Warning = 1,
    Problem = 2,
}
