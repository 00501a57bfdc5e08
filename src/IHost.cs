namespace Jalmenex.Updater
{
    /// <summary>
    /// Приложение, должно реализовать этот интерфейс
    /// для взаимодействия с обновлятором
    /// </summary>
    public interface IHost
    {
        /// <summary>
        /// Выводит текстовую информацию о состоянии загрузки
        /// </summary>
        void SetText(string text);
    }
}
