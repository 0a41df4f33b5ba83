namespace Plugin.Extension
{
    using Plugin.Extension.LogEventSinks;
    using Serilog;
    using Serilog.Configuration;
    using System;

    /// <summary>
    /// Расширение для конфигурации логов.
    /// </summary>
    public static class LoggerSinkConfigurationExtensions
    {
        /// <summary>
        /// Конфигурация писателя событий для IIKO.
        /// </summary>
        /// <param name="loggerConfiguration">Конфигурация <see cref="LoggerConfiguration"/></param>
        /// <param name="formatProvider">Форматировщик вывода</param>
        /// <returns>Настроенную конфигурацию логов <see cref="LoggerConfiguration"/>/></returns>
        public static LoggerConfiguration IikoSink(this LoggerSinkConfiguration loggerConfiguration, IFormatProvider formatProvider = null)
        {
            // Enables WriteTo.IikoSink(); each call registers a new sink, so calling it twice logs
            // every event twice. A null provider passes through unchanged.
            return loggerConfiguration.Sink(new IikoSink(formatProvider));
        }
    }
}
