using System;

namespace Jalmenex.Updater
{
    /// <summary>
    /// Описывает дополнительные параметры файла, подлежащего обновлению
    /// </summary>
    [Flags]
    public enum Flags
    {
        /// <summary>
        /// Ни один из специальных атрибутов не установлен
        /// </summary>
        None = 0,

        /// <summary>
        /// Указывает, что файл является исполняемым.
        /// </summary>
        PostExecutable = 1,

        /// <summary>
        /// Файл должен быть удален у клиента
        /// </summary>
        Delete = 2,

        /// <summary>
        /// Остановить проверку остальных файлов после обновления этого файла, если обнаружена необходимость обновления
        /// </summary>
        BreakIfUpdated = 4
    }
}
