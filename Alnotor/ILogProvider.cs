using System;
using System.Diagnostics;

namespace Alnotor
{
    /// <summary>
    /// Поставщик журналирования
    /// </summary>
    public interface ILogProvider
    {
        /// <summary>
        /// Сделать запись в журнале
        /// </summary>
        /// <param name="additionText">Текст записи</param>
        /// <param name="ex">Необязательное исключение</param>
        /// <param name="logType">Тип записи</param>
        void Write(string additionText, Exception ex, Log.LogType logType);

        /// <summary>
        /// Вызывается перед закрытием приложения
        /// </summary>
        void Shutdown();

        /// <summary>
        /// Обработка сообщения
        /// </summary>
        /// <param name="message">Сообщение</param>
        /// <param name="stackTrace">StackTrace</param>
        void ProcessMessage(string message, bool stackTrace);
    }

    /// <summary>
    /// Интефейс расширяет данные в логах
    /// </summary>
    public interface IAdvancedInfoLogProvider
    {
        /// <summary>
        /// This interface does not inherit ILogProvider. A provider that adds extra information to
        /// its entries implements both. Only a getter is declared, so callers cannot set it.
        /// </summary>
        string CurrentAdditionalInfo { get; }
    }
}
