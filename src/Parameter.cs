using System;

namespace Jalmenex.Updater
{
    /// <summary>
    /// Описывает параметры файла необходимого для обновления
    /// </summary>
    public sealed class Parameter
    {
        string name,
            hash;

        Flags flags;

        [NonSerialized]
        string error;

        // Полное имя локально скачанного файла
        string fullName;

        // Версия удаленного файла,
        // используемая, если он является exe или dll
        [NonSerialized]
        string _version;

        // Имя файла с внутренней версией
        string fileComparison;

        [NonSerialized]
        bool isUpdated;
        
        bool _checkDisabled;

        public bool CheckDisabled
        {
            get => _checkDisabled;
            set => _checkDisabled = value;
        }

        /// <summary>
        /// Имя исходного файла в удаленной папке обновлений
        /// </summary>
        public string? SourceFileName { get; set; }

        public string? CommandArguments { get; set; }

        /// <summary>
        /// Обновлен ли этот файл или произошла ошибка
        /// </summary>
        public bool IsUpdated
        {
            // Run sets this when processing of the file ends, whether or not it succeeded, and
            // resets it before a retry.
            get => isUpdated;
            set => isUpdated = value;
        }

        /// <summary>
        /// Имя файла с внутренней версией
        /// </summary>
        public string FileComparison
        {
            get => fileComparison;
            set => fileComparison = value;
        }

        /// <summary>
        /// Версия файла exe или dll
        /// </summary>
        public string Version
        {
            // Never returns null.
            get => !string.IsNullOrEmpty(_version) ? _version : string.Empty;
            set => _version = value;
        }

        /// <summary>
        /// Свойства файла
        /// </summary>
        public Flags Flags
        {
            get => flags;
            set => flags = value;
        }

        /// <summary>
        /// Полное имя загруженного во временное хранилище файла
        /// </summary>
        public string FileLoaded
        {
            get => fullName;
            set => fullName = value;
        }

        /// <summary>
        /// Текст ошибки
        /// </summary>
        public string Error
        {
            get => error;
            set => error = value;
        }

        /// <summary>
        /// Контрольная сумма файла
        /// </summary>
        public string Hash
        {
            get => hash;
            set => hash = value;
        }

        /// <summary>
        /// Имя ресурса
        /// </summary>
        public string Name => name;

        /// <summary>
        /// Конструктор
        /// </summary>
        public Parameter(string attr)
        {
            // Parses "name hash flags" split on single spaces. Missing parts keep their defaults,
            // e.g. "a.dll 0AFF" gives Flags None, and "a.dll" alone leaves Hash null.
            var parts = attr.Split(' ');
            try
            {
                name = parts[0];
                hash = parts[1];
                // Accepts comma-separated flag names in any case, as written by UpdateConfig. An
                // unknown name throws ArgumentException, which is not caught here.
                flags = (Flags)Enum.Parse(typeof(Flags), parts[2], true);
            }
            catch (IndexOutOfRangeException)
            {
            }
        }

        /// <summary>
        /// Used in trace output.
        /// </summary>
        public override string ToString()
        {
            return name;
        }
    }
}
