/*
 * Downloads updated program files over HTTP according to a configuration of Parameter entries and
 * installs them into a local folder. LoadConfigFile or AnalyzeConfigFile parses a config into the
 * parameter list. ExistUpdates or the public Run then decides for each entry, by MD5 hash or by
 * file version, whether its file needs replacing. Run downloads each chosen file into the
 * temporary folder, checks its hash, moves it into place, retries hash mismatches once and then
 * raises AllTasksCompleted. Progress and completion callbacks are posted to the synchronization
 * context captured by the constructor. UpdateConfig works the other way round, producing config
 * text from a folder of new files.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Jalmenex.Updater
{
    /// <summary>
    /// Класс, реализующий основные функции загрузки обновлений
    /// </summary>
    public sealed class LoaderOfUpdates
    {
        /// <summary>
        /// Replaced as a whole by each successful config load, so earlier references keep seeing
        /// the old list.
        /// </summary>
        private List<Parameter> _parameters;
        private readonly string _tmpFolder;
        private readonly string _baseAddress;
        /// <summary>
        /// Captured at construction. Run posts progress and completion through it, so it must not
        /// be null when Run processes files.
        /// </summary>
        private readonly SynchronizationContext _context;
        private EventHandler<ListEventArgs<Parameter>> allTasksCompleted;
        /// <summary>
        /// Guards changes to the event's subscriber list. Raising the event reads the delegate
        /// without this lock.
        /// </summary>
        private readonly object _lockEvents = new();

        /// <summary>
        /// Событие срабатывает после завершения загрузки всех обновлений
        /// </summary>
        public event EventHandler<ListEventArgs<Parameter>> AllTasksCompleted
        {
            add
            {
                lock (_lockEvents)
                {
                    allTasksCompleted += value;
                }
            }
            remove
            {
                lock (_lockEvents)
                {
                    allTasksCompleted -= value;
                }
            }
        }

        /// <summary>
        /// Базовый адрес ресурса или папки,
        /// содержащих файлы для обновления.
        /// </summary>
        public string BaseAddress => this._baseAddress;

        /// <summary>
        /// Конструктор
        /// </summary>
        /// <param name="baseAddress">Адрес папки с обновлениями</param>
        /// <param name="tmpFolder">Папка для временной загрузки файлов обновления. Будет создана если не существовала.</param>
        public LoaderOfUpdates(string baseAddress, string tmpFolder)
        {
            _baseAddress = baseAddress;
            _tmpFolder = tmpFolder;
            _parameters = new List<Parameter>();
            _context = SynchronizationContext.Current;
            // Sets the culture of the shared resource strings for the whole process, not just for
            // this instance.
            Properties.Resources.Culture = Thread.CurrentThread.CurrentCulture;
        }

        /// <summary>
        /// Загружает файл конфигурации с именем fileConfig из папки baseAddress
        /// </summary>
        /// <param name="fileConfig">Имя файла конфигурации</param>
        public async Task LoadConfigFile(string fileConfig)
        {
            try
            {
                var stream = await OpenFileAsync(_baseAddress, fileConfig).ConfigureAwait(false);
                using (StreamReader reader = new(stream))
                {
                    string config = await reader.ReadToEndAsync().ConfigureAwait(false);
                    // Each newline character is a separator and empty entries are dropped, so
                    // blank lines add no parameters.
                    var lines = config.Split(Environment.NewLine.ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                    List<Parameter> list = new();
                    // Parser exceptions such as UpdaterException or FormatException are not caught
                    // below and reach the caller unwrapped.
                    AnalyserConfigLines.Analysis(lines, list);
                    // The field is assigned only after parsing succeeds, so a failed load keeps
                    // the previous list.
                    _parameters = list;
                }
            }
            catch (HttpRequestException e)
            {
                throw new UpdaterException(Properties.Resources.String1, e);
            }
            catch (IOException e)
            {
                throw new UpdaterException(Properties.Resources.String2, e);
            }
            catch (ArgumentException e)
            {
                throw new UpdaterException(Properties.Resources.String1, e);
            }
        }

        /// <summary>
        /// Parses the same way as LoadConfigFile but from a stream the caller supplies. The reader
        /// disposes that stream, and parser exceptions are not wrapped.
        /// </summary>
        public async Task AnalyzeConfigFile(Stream stream)
        {
            if (stream is null)
            {
                throw new ArgumentNullException(nameof(stream));
            }
            var list = new List<Parameter>();
            using (StreamReader reader = new(stream))
            {
                string config = await reader.ReadToEndAsync();
                var lines = config.Split(Environment.NewLine.ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                AnalyserConfigLines.Analysis(lines, list);
            }
            _parameters = list;
        }

        /// <summary>
        /// Обновляет конфигурацию, на основе списка объекта.
        /// </summary>
        /// <param name="sourcePath">Полный путь к папке с обновлениями</param>
        public string UpdateConfig(string sourcePath)
        {
            // Produces one line per parameter in the format the parser reads, for example "File:
            // app.exe 0A1B PostExecutable,BreakIfUpdated; CommandArguments: /s".
            StringBuilder config = new();
            foreach (var item in _parameters)
            {
                bool comparison = !string.IsNullOrEmpty(item.FileComparison);
                // Relative names resolve against sourcePath. SourceFileName, when set, names the
                // local file to hash instead of Name.
                string sourceFileName = Path.GetFullPath(
                    string.IsNullOrEmpty(item.SourceFileName) ? item.Name : item.SourceFileName, sourcePath);
                string version = string.Empty;
                // A version is read only for entries that compare versions or already carry one.
                // AssemblyName.GetAssemblyName reads .NET assembly metadata and throws for a file
                // that is not a managed assembly.
                if (comparison || !string.IsNullOrEmpty(item.Version))
                {
                    Version newVersion = AssemblyName.GetAssemblyName(
                        comparison ? Path.GetFullPath(item.FileComparison, sourcePath) : sourceFileName).Version;
                    version = newVersion?.ToString() ?? throw new InvalidOperationException();
                }
                // A missing source file is written with hash "0", which never equals a computed
                // checksum, so IsNeedUpdate reports that entry as needing an update wherever the
                // local file exists.
                config.Append("File: " + item.Name + " " + (File.Exists(sourceFileName)
                    ? Hash.ComputeMD5Checksum(sourceFileName)
                    : "0"));
                if (item.Flags != Flags.None)
                {
                    // Combined flags print as "PostExecutable, BreakIfUpdated". Removing the space
                    // keeps them one token for the Parameter constructor's split on spaces, and
                    // Enum.Parse still accepts the comma list.
                    config.Append(" " + item.Flags.ToString().Replace(" ", string.Empty));
                }
                if(!string.IsNullOrEmpty(item.CommandArguments))
                {
                    config.Append("; CommandArguments: " + item.CommandArguments);
                }
                if (!string.IsNullOrEmpty(item.FileComparison))
                {
                    config.Append("; FileComparison: " + item.FileComparison);
                }

                if (!string.IsNullOrEmpty(version)
                    && (comparison || !string.IsNullOrEmpty(item.Version)))
                {
                    config.Append("; Version: " + version);
                }
                if(!string.IsNullOrEmpty(item.SourceFileName))
                {
                    config.Append("; SourceFileName: " + item.SourceFileName);
                }
                config.AppendLine();
            }
            return config.ToString();
        }

        /// <summary>
        /// One HttpClient shared by every instance and by the static methods.
        /// </summary>
        private static readonly HttpClient _httpClient = new();

        /// <summary>
        /// The address is joined with Path.Combine, so a rooted address replaces baseAddress
        /// entirely. The caller owns the returned stream and must dispose it.
        /// </summary>
        public static async Task<Stream> OpenFileAsync(string baseAddress, string address)
        {
            return await _httpClient.GetStreamAsync(Path.Combine(baseAddress, address))
                .ConfigureAwait(false);
        }
        
        /// <summary>
        /// The caller cannot await this method, so every failure, including an exception thrown by
        /// onSuccess, goes to onError. Both callbacks may run outside the caller's synchronization
        /// context.
        /// </summary>
        public static async void LoadFileAsync(string baseAddress, string fileName, Action<Stream?> onSuccess, Action<Exception> onError)
        {
            try
            {
                var stream = await _httpClient.GetStreamAsync(Path.Combine(baseAddress, fileName))
                    .ConfigureAwait(false);
                onSuccess?.Invoke(stream);
            }
            catch(Exception ex)
            {
                onError?.Invoke(ex);
            }
        }

        /// <summary>
        /// Загружает файл по адресу address и возращает стрим
        /// </summary>
        /// <param name="address">Полный или относительный адрес файла</param>
        public async Task<Stream> OpenFileAsync(string address)
        {
            return await _httpClient.GetStreamAsync(Path.Combine(_baseAddress, address))
                .ConfigureAwait(false);
        }

        /// <summary>
        /// Начало асинхронной операции по загрузке файла
        /// </summary>
        public IAsyncResult BeginOpenFile(string address, AsyncCallback? callback, object? state)
        {
            // Adapts the task-based download to the Begin/End pattern. The TaskCompletionSource
            // carries state, so the returned IAsyncResult exposes it as AsyncState.
            var task = OpenFileAsync(address);
            TaskCompletionSource<Stream> tcs = new(state);
            task.ContinueWith(
                t =>
                {
                    if (t.IsFaulted)
                    {
                        // The inner exceptions are passed on directly, so the result task does not
                        // nest one AggregateException inside another.
                        tcs.TrySetException(t.Exception.InnerExceptions);
                    }
                    else if (t.IsCanceled)
                    {
                        tcs.TrySetCanceled();
                    }
                    else
                    {
                        tcs.TrySetResult(t.Result);
                    }
                    // The callback runs after the result is set, so it can call EndOpenFile
                    // without blocking.
                    if (callback != null)
                    {
                        callback(tcs.Task);
                    }
                });
            return tcs.Task;
        }

        /// <summary>
        /// Завершение асинхронной операции по загрузке файла
        /// </summary>
        public Stream EndOpenFile(IAsyncResult asyncResult)
        {
            // Blocks until the download ends, and throws an AggregateException if the download
            // failed or was cancelled.
            return ((Task<Stream>)asyncResult).Result;
        }

        /// <summary>
        /// Существует ли необходимые обновления в удаленном хранилище
        /// </summary>
        public bool ExistUpdates(string sourcePath)
        {
            if (_parameters.Count == 0)
            {
                return false;
            }
            // Returns true as soon as one entry needs updating, and the entries after it are not
            // checked.
            return _parameters.Exists(item => IsNeedUpdate(item, sourcePath));
        }

        /// <summary>
        /// Определяет, что указанный объект описания
        /// параметров обновления файла(а), соответствует
        /// текущему файлу.
        /// </summary>
        /// <param name="p">Объект типа <see cref="Parameter"/>, на основе которого выполняется проверка </param>
        /// <param name="sourcePath">Путь к корневой папке с ресурсами программы</param>
        private static bool IsNeedUpdate(Parameter p, string sourcePath)
        {
            // Disabled entries never count as needing an update, whatever the state of the file.
            if(p.CheckDisabled)
            {
                return false;
            }
            // When FileComparison is set, that file's version decides the outcome, not the entry's
            // own file.
            string target = Path.Combine(sourcePath,
                            string.IsNullOrEmpty(p.FileComparison)
                            ? p.Name
                            : p.FileComparison);
            if ((p.Flags & Flags.Delete) != 0)
            {
                // A delete entry whose file is already gone needs nothing. An existing file goes
                // on to the comparison below.
                if (!File.Exists(target))
                {
                    return false;
                }
            }
            try
            {
                if (string.IsNullOrEmpty(p.FileComparison))
                {
                    // The comparison is ordinal against the upper-case hex from Hash, so a
                    // configured hash must be upper-case to match.
                    return !string.Equals(p.Hash, Hash.ComputeMD5Checksum(target),
                        StringComparison.Ordinal);
                }
                else
                {
                    VersionChecker versionChecker = new(GetFileVersion(target));
                    return Version.TryParse(p.Version, out var parsed)
                           && versionChecker.IsNewVersionHigher(parsed);
                }
            }
            catch(IOException)
            {
                // A missing file, which FileVersionInfo reports as FileNotFoundException, counts
                // as needing an update.
                return true;
            }
            catch(UpdaterException e)
            {
                // Hash wraps I/O errors, so the inner exception decides here. Other wrapped
                // failures, such as denied access, mean no update.
                return e.InnerException is IOException;
            }
        }

        /// <summary>
        /// Получает версию файла
        /// </summary>
        /// <param name="path">Путь к файлу</param>
        public static Version GetFileVersion(string path)
        {
            var versionInfo = FileVersionInfo.GetVersionInfo(path);
            if (!string.IsNullOrEmpty(versionInfo.FileVersion) && Version.TryParse(versionInfo.FileVersion, out var parsedVersion))
            {
                return parsedVersion;
            }

            return new Version(
                versionInfo.FileMajorPart,
                versionInfo.FileMinorPart,
                versionInfo.FileBuildPart,
                versionInfo.FilePrivatePart);
        }

        /// <summary>
        /// Выполняет сравнение файлов в папке sourcePath с файлами,
        /// описанными в файле конфигурации и загрузке с помощью интернет
        /// обновленных версий файлов из локального хранилища.
        /// </summary>
        /// <param name="sourcePath">Папка, где будут сохранены загруженные файлы после обновления</param>
        /// <param name="host">Родительский объект, выполняющий запуск всех операций по загрузке файлов обновления</param>
        public Task Run(string sourcePath, IHost host)
        {
            List<Parameter> list = new();
            // Entries are checked in config order. After a needed entry flagged BreakIfUpdated,
            // the remaining entries are neither checked nor downloaded in this run.
            foreach (var item in _parameters)
            {
                if (IsNeedUpdate(item, sourcePath))
                {
                    list.Add(item);
                    Trace.WriteLine("Обновить " + item);
                    if ((item.Flags & Flags.BreakIfUpdated) != 0)
                    {
                        break;
                    }
                }
            }
            return Run(list, sourcePath, host);
        }

        /// <summary>
        /// Загружает файлы из списка
        /// </summary>
        /// <param name="allParameters">Весь список, если файлы с ошибкой загружаются повторно</param>
        private async Task Run(IEnumerable<Parameter> parameters, string sourcePath, IHost host, List<Parameter>? allParameters = null)
        {
            if (host is null)
            {
                throw new ArgumentNullException(nameof(host));
            }
            var listUpdated = new List<Parameter>(parameters);
            // An empty list raises the completion event at once, on the calling thread rather than
            // through the context.
            if (listUpdated.Count == 0)
            {
                FireAllTasksCompleted(listUpdated);
            }
            int count = 0;
            List<Parameter> errorParameters = new();
            // Files are processed one after another, and each download is awaited before the next
            // one starts.
            foreach (var parameter in listUpdated)
            {
                try
                {
                    parameter.Error = null;
                    // CombineInside keeps the temporary file inside _tmpFolder even when Name
                    // contains relative segments.
                    parameter.FileLoaded = CombineInside(_tmpFolder, parameter.Name);
                    string? directory = Path.GetDirectoryName(parameter.FileLoaded);
                    if (directory != null && !Directory.Exists(directory))
                    {
                        Directory.CreateDirectory(directory);
                    }
                    await DownloadParameterAsync(parameter)
                        .ConfigureAwait(false);
                    // A failed download already carries its Error. The continue still runs the
                    // finally block, so the entry is marked finished but is not retried.
                    if (parameter.Error is not null)
                    {
                        continue;
                    }

                    // Delete entries skip the hash check because nothing was downloaded. A hash
                    // mismatch queues the entry for the single retry pass.
                    if ((parameter.Flags & Flags.Delete) == 0
                        && !string.Equals(
                            Hash.ComputeMD5Checksum(parameter.FileLoaded),
                            parameter.Hash,
                            StringComparison.OrdinalIgnoreCase))
                    {
                        parameter.Error = string.Format(Properties.Resources.String6, parameter.Name);
                        errorParameters.Add(parameter);
                        continue;
                    }
                    var targetFile = CombineInside(sourcePath, parameter.Name);
                    var targetDir = Path.GetDirectoryName(targetFile);
                    if (!Directory.Exists(targetDir))
                    {
                        Directory.CreateDirectory(targetDir);
                    }
                    // The existing file is removed first because File.Move without overwrite fails
                    // when the target exists. For delete entries, this removal is the whole
                    // update.
                    if (File.Exists(targetFile))
                    {
                        File.Delete(targetFile);
                    }
                    if ((parameter.Flags & Flags.Delete) == 0)
                    {
                        File.Move(parameter.FileLoaded, targetFile);
                    }
                    // Each iteration captures its own copy of loaded, so the posted message shows
                    // the count at this point, for example 2 of 3 for the second of three files.
                    int loaded = Interlocked.Increment(ref count);
                    Trace.WriteLine("Файл " + parameter.Name + " загружен.");
                    _context.Post(
                        p => host.SetText(
                            string.Format(Properties.Resources.String5, loaded, listUpdated.Count)),
                        null);
                }
                catch(Exception e)
                {
                    parameter.Error = e.Message;
                }
                finally
                {
                    // Runs for every entry, including failures and skipped downloads, and marks
                    // the entry finished on the captured context. Whichever callback finds no
                    // unfinished entry ends the pass.
                    _context.Post(
                        async p =>
                        {
                            parameter.IsUpdated = true;
                            if (listUpdated.Exists(item => !item.IsUpdated))
                            {
                                return;
                            }
                            // Only the first pass retries, and it retries only hash mismatches.
                            // Download failures and other exceptions keep their Error and appear
                            // in the completion list. The retry receives the first-pass list, so
                            // completion reports every entry.
                            if(allParameters is null && errorParameters.Count > 0)
                            {
                                foreach(var ep in errorParameters)
                                {
                                    ep.IsUpdated = false;
                                }
                                await Run(
                                    errorParameters,
                                    sourcePath,
                                    host,
                                    listUpdated).ConfigureAwait(false);
                                return;
                            }
                            FireAllTasksCompleted(allParameters ?? listUpdated);
                        },
                        null);
                }
            }
        }

        /// <summary>
        /// Объединяет папку и относительное имя файла, требуя, чтобы результат находился внутри папки
        /// </summary>
        private static string CombineInside(string basePath, string relativePath)
        {
            // Example: base C:\tmp with "..\x.dll" resolves to C:\x.dll, which lies outside the
            // prefix C:\tmp\, so it throws. The added separator also rejects C:\tmp2\x.dll, and an
            // empty base means the current directory.
            string root = Path.GetFullPath(string.IsNullOrEmpty(basePath) ? "." : basePath);
            string combined = Path.GetFullPath(Path.Combine(root, relativePath));
            string prefix = root.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal)
                ? root
                : root + Path.DirectorySeparatorChar;
            if (!combined.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                throw new UpdaterException("Недопустимый путь файла: " + relativePath);
            }
            return combined;
        }

        /// <summary>
        /// Загружает файлы с указанными параметрами
        /// </summary>
        private async Task DownloadParameterAsync(Parameter param)
        {
            if (param is null)
            {
                throw new ArgumentNullException(nameof(param));
            }
            // Delete entries download nothing, so their FileLoaded names a file that is never
            // created.
            if ((param.Flags & Flags.Delete) != 0)
            {
                return;
            }
            try
            {
                // FileMode.Create truncates any temporary file left over from an earlier attempt.
                using var writer = new FileStream(param.FileLoaded,
                    FileMode.Create,
                    FileAccess.Write,
                    FileShare.Write,
                    4096,
                    FileOptions.Asynchronous);
                // SourceFileName, when set, names the remote file, while Name still sets the local
                // destination.
                using var reader = await OpenFileAsync(_baseAddress,
                        string.IsNullOrEmpty(param.SourceFileName) ? param.Name : param.SourceFileName)
                    .ConfigureAwait(false);
                await reader.CopyToAsync(writer)
                    .ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // Failures are recorded rather than thrown, so Run sees them through Error and
                // skips the entry.
                param.Error = string.Format(Properties.Resources.String3, param.Name) + Environment.NewLine + Environment.NewLine + ex.GetBaseException().Message;
            }
        }

        /// <summary>
        /// Вызывает событие AllTasksCompleted
        /// </summary>
        private void FireAllTasksCompleted(IList<Parameter> list)
        {
            // Raised on whichever thread calls this method: the captured context for normal
            // completion, or the caller's thread for an empty list.
            allTasksCompleted?.Invoke(this, new ListEventArgs<Parameter>(list));
        }
        
        /// <summary>
        /// The query is deferred but bound to the list that is current at the call, so a later
        /// config load is not reflected in it.
        /// </summary>
        public IEnumerable<Parameter> GetExecutableParameters() => 
            _parameters.Where(item => (item.Flags & Flags.PostExecutable) != 0);
    }

    /// <summary>
    /// Exception type for updater errors. IsNeedUpdate inspects its InnerException to tell I/O
    /// failures apart from other failures.
    /// </summary>
    public class UpdaterException : ApplicationException
    {
        public UpdaterException()
        {
        }

        public UpdaterException(string message)
            : base(message)
        {
        }

        public UpdaterException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
