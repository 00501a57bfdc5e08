namespace Jalmenex.Updater
{
    /// <summary>
    /// Константы
    /// </summary>
    public static class Constants
    {
        /// <summary>
        /// Имя файла конфигурации (без полного пути). 
        /// </summary>
        public const string ConfigFileName = "config.cfg";
    }
}
