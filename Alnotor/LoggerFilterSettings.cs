namespace Alnotor
{
    /// <summary>
    /// Фильтр журналирования отладочной информации: тип фильтра и значение, которому он соответствует
    /// </summary>
    public class LoggerFilterSettings
    {
        public LoggerFilterType FilterType { get; set; }

        public string Value { get; set; }
    }
}
