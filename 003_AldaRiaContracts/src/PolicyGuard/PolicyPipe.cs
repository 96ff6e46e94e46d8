namespace AldaRia.Contracts.PolicyGuard;

/// <summary>
/// Локальный IPC сторожа групповых политик: именованный пайп <see cref="Name"/>,
/// по которому агент обращается к службе.
/// </summary>
public static class PolicyPipe
{
    /// <summary>Путь пайпа: \\.\pipe\AldaRia.Agent.Policy.</summary>
    public const string Name = "AldaRia.Agent.Policy";

    /// <summary>Тип сообщения.</summary>
    public enum Msg : byte
    {
        /// <summary>Узнать состояние применения.</summary>
        Status = 1,
        /// <summary>Получить политику.</summary>
        Get = 2,

        /// <summary>Установить политику подписанным конвертом.</summary>
        Signed = 3,

        /// <summary>Ответ на команду.</summary>
        Reply = 0x80,
    }

    /// <summary>Ответ пайпа.</summary>
    public sealed class PipeReply
    {
        /// <summary>Получилось ли.</summary>
        public bool Ok { get; set; }

        /// <summary>Почему нет.</summary>
        public string Error { get; set; } = string.Empty;

        /// <summary>Состояние применения в виде JSON.</summary>
        public string Json { get; set; } = string.Empty;
    }
}
