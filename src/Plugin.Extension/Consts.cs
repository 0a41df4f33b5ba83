namespace Plugin.Extension
{
    /// <summary>
    /// Константы плагина.
    /// </summary>
    public static class Consts
    {
        /// <summary>
        /// Код модуля плагина.
        /// </summary>
        public const int PluginLicenseModuleId = 21016318;

        /// <summary>
        /// ПИН-код пользователя IIKO (для выбора кода из справочника).
        /// </summary>
        public const string IikoUserPin = "YOUR_IIKO_USER_PIN";

        /// <summary>
        /// DSN для сбора ошибок.
        /// </summary>
        public const string SentryDsn = "YOUR_SENTRY_DSN";

        /// <summary>
        /// URL для сбора логов.
        /// </summary>
        public const string ElkUrl = "https://logs.example";

        /// <summary>
        /// Версия релиза.
        /// </summary>
        public const string ReleaseVersion = "0.5.95";

        /// <summary>
        /// Тип релиза.
        /// </summary>
        public const string ReleaseType = "official";

        /// <summary>
        /// Имя проекта плагина.
        /// </summary>
        public const string ProjectName = "iiko-ixtano";

        /// <summary>
        /// Имя источника сообщения лога.
        /// </summary>
        public const string SourceName = "plugin";

        /// <summary>
        /// Имя плагина.
        /// </summary>
        public const string PluginName = "IxtanoPlugin";
    }
}
