/*
 * Works as a command-line front end to the loader with two modes, chosen by the arguments. The
 * config mode parses the update folder's existing config file and prints the text that
 * UpdateConfig recomputes from that folder. The download mode loads the remote config and prints
 * whether updates exist. It then runs the loader with a console host, waits for AllTasksCompleted,
 * and prints each reported entry's error and each executable's arguments. The exit codes are 0 on
 * success, 2 for wrong arguments and 1 when an UpdaterException is caught.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Jalmenex.Updater.Example
{
    /// <summary>
    /// Приложение-хост: выводит состояние загрузки в консоль
    /// </summary>
    internal sealed class ConsoleHost : IHost
    {
        public void SetText(string text) => Console.WriteLine(text);
    }

    internal static class Program
    {
        /// <summary>
        /// BASE_ADDRESS APP_FOLDER TMP_FOLDER - загрузить обновления;
        /// config UPDATE_FOLDER - пересчитать config.cfg папки обновлений
        /// </summary>
        private static async Task<int> Main(string[] args)
        {
            Console.WriteLine(HostVersionResolver.GetHostFileVersion());
            // A console process starts with no synchronization context, so this gives
            // SynchronizationContext.Current a default one, whose Post queues work to the thread
            // pool.
            SynchronizationContext.SetSynchronizationContext(new SynchronizationContext());
            try
            {
                if (args.Length == 2 && args[0] == "config")
                {
                    // No base address or temp folder is passed here because this branch reads the
                    // config from a local file stream rather than downloading it.
                    var publisher = new LoaderOfUpdates(string.Empty, string.Empty);
                    await publisher.AnalyzeConfigFile(File.OpenRead(Path.Combine(args[1], Constants.ConfigFileName)));
                    Console.Write(publisher.UpdateConfig(Path.GetFullPath(args[1])));
                    return 0;
                }
                if (args.Length != 3)
                {
                    Console.Error.WriteLine("Использование: BASE_ADDRESS APP_FOLDER TMP_FOLDER | config UPDATE_FOLDER");
                    return 2;
                }
                var loader = new LoaderOfUpdates(args[0], args[2]);
                // The handler is attached before Run is called so the completion event cannot be
                // missed; TrySetResult ignores any later raise.
                var completed = new TaskCompletionSource<IList<Parameter>>();
                loader.AllTasksCompleted += (sender, e) => completed.TrySetResult(e.List);
                await loader.LoadConfigFile(Constants.ConfigFileName);
                Console.WriteLine(loader.ExistUpdates(args[1]));
                await loader.Run(args[1], new ConsoleHost());
                // The per-entry results come from the event's list, not from Run's return, so this
                // waits on the event before printing.
                foreach (var parameter in await completed.Task)
                {
                    Console.WriteLine(parameter.Name + " " + parameter.Error);
                }
                foreach (var parameter in loader.GetExecutableParameters())
                {
                    Console.WriteLine(parameter.Name + " " + parameter.CommandArguments);
                }
                return 0;
            }
            catch (UpdaterException e)
            {
                Console.Error.WriteLine(e.Message);
                return 1;
            }
        }
    }
}
