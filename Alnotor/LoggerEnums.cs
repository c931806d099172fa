/*
 * Logging enumerations with display text in Description attributes. LevelLog runs from Fatal at 0
 * to Debug at 4, each level adding more message kinds; LoggerFilterType names the criteria debug
 * filters use.
 */
using System.ComponentModel;

namespace Alnotor
{
    /// <summary>
    /// Уровень логирования
    /// </summary>
    public enum LevelLog
    {
        [Description("Только фатальные ошибки")]
        Fatal,
        [Description("Ошибки")]
        Error,
        [Description("Ошибки и предупреждения")]
        ErrorWarning,
        [Description("Ошибки, предупреждения и информационные сообщения")]
        All,
        [Description("Отладка (все сообщения)")]
        Debug
    }

    /// <summary>
    /// Тип фильтра логирования отладочной информации
    /// </summary>
    public enum LoggerFilterType
    {
        [Description("IP адрес")]
        IP,
        [Description("Вызываемая функция")]
        FUNCTION
    }
}
