using System.Collections.Generic;

namespace Alnotor
{
    /// <summary>
    /// Интерфейс настроек логгера
    /// </summary>
    public interface ILoggerSettings
    {
        /// <summary>
        /// Настройки отладки
        /// </summary>
        ILoggerDebugSettings DebugSettings { get; }
    }

    /// <summary>
    /// Интерфейс настроек отладки
    /// </summary>
    public interface ILoggerDebugSettings
    {
        /// <summary>
        /// Журналировать заголовки запросов
        /// </summary>
        bool LogRequestHeader { get; }
        /// <summary>
        /// Журналировать тело запросов
        /// </summary>
        bool LogRequestBody { get; }
        /// <summary>
        /// Журналировать заголовки ответов
        /// </summary>
        bool LogResponseHeader { get; }
        /// <summary>
        /// Журналировать тело ответов сервера полностью
        /// </summary>
        bool LogResponseBodyStream { get; }
        /// <summary>
        /// Журналировать тело ответов сервера
        /// </summary>
        bool LogResponseBody { get; }
        /// <summary>
        /// Фильтр включения
        /// </summary>
        List<LoggerFilterSettings> FilterInclude { get; }
        /// <summary>
        /// Фильтр исключения
        /// </summary>
        List<LoggerFilterSettings> FilterExclude { get; }
    }
}
