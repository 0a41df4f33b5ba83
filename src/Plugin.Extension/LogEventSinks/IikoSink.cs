/*
 * Serilog sink that forwards each log event to the iiko front plugin log, rendering the message
 * once and choosing the iiko method from the event level, with the exception passed only for
 * errors.
 */
namespace Plugin.Extension.LogEventSinks
{
    using System;
    using Resto.Front.Api;
    using Serilog.Core;
    using Serilog.Events;

    /// <summary>
    /// Писатель событий для логгера в IIKO.
    /// </summary>
    public class IikoSink : ILogEventSink
    {
        private readonly IFormatProvider _formatProvider;

        /// <summary>
        /// Инициализирует новый экземпляр <see cref="IikoSink"/>.
        /// </summary>
        /// <param name="formatProvider">Форматировщик вывода</param>
        public IikoSink(IFormatProvider formatProvider)
        {
            _formatProvider = formatProvider;
        }

        /// <inheritdoc />
        public void Emit(LogEvent logEvent)
        {
            var renderedMessage = logEvent.RenderMessage(_formatProvider);

            // An error that carries an exception goes to the exception overload; the early returns
            // stop it from also matching the next error check.
            if (logEvent.Level == LogEventLevel.Error && logEvent.Exception != null)
            {
                PluginContext.Log.Error(renderedMessage, logEvent.Exception);
                return;
            }

            if (logEvent.Level == LogEventLevel.Error)
            {
                PluginContext.Log.Error(renderedMessage);
                return;
            }

            if (logEvent.Level == LogEventLevel.Information)
            {
                PluginContext.Log.Info(renderedMessage);
                return;
            }

            // Verbose, Debug, Warning and Fatal all reach this line, so Fatal is logged as a
            // warning with only the rendered text.
            PluginContext.Log.Warn(renderedMessage);
        }
    }
}
