/*
 * Turns configuration text lines into Parameter objects appended to the caller's list, and
 * LoaderOfUpdates calls it after splitting a downloaded or supplied config into lines. Each line
 * describes at most one file. Its items are separated by semicolons, and each item is a key and a
 * value separated by the first colon. A File item must come before the other keys on the same
 * line, and a line without one adds nothing.
 */
using System;
using System.Collections.Generic;

namespace Jalmenex.Updater
{
    internal sealed class AnalyserConfigLines
    {
        private AnalyserConfigLines()
        {
        }

        /// <summary>
        /// Parameters are appended line by line, so an exception on a later line leaves the earlier
        /// ones already in the list.
        /// </summary>
        internal static void Analysis(IEnumerable<string> lines, IList<Parameter> parameters)
        {
            foreach (var line in lines)
            {
                Parameter parameter = null;
                foreach (var item in line.Split(';'))
                {
                    // Splitting into at most two parts keeps colons inside the value, so
                    // "SourceFileName: C:\a.dll" yields the value "C:\a.dll".
                    string[] option = item.Trim().Split(':', 2);
                    if (option.Length < 1)
                    {
                        throw new InvalidOperationException("Один аргумент обязателен.");
                    }
                    string value = option.Length > 1 ? option[1].Trim() : string.Empty;
                    // Keys match without regard to case, and unknown keys are ignored.
                    switch (option[0].ToLower())
                    {
                        case "file":
                            if (option.Length < 2 || string.IsNullOrEmpty(option[1]))
                            {
                                throw new UpdaterException(Properties.Resources.String7);
                            }
                            // The value holds name, hash and flags separated by spaces, for
                            // example "app.exe 0A1B PostExecutable". A missing hash or flags part
                            // leaves that part unset. A second File item on the same line replaces
                            // the first, and only the last one is added.
                            parameter = new Parameter(value);
                            break;
                        case "version":
                            if (parameter is null)
                            {
                                throw new UpdaterException(Properties.Resources.String9);
                            }
                            parameter.Version = value;
                            break;
                        case "filecomparison":
                            if (parameter is null)
                            {
                                throw new UpdaterException(Properties.Resources.String9);
                            }
                            parameter.FileComparison = value;
                            break;
                        case "commandarguments":
                            if (parameter is null)
                            {
                                throw new UpdaterException(Properties.Resources.String9);
                            }
                            // Command arguments are accepted only for entries flagged
                            // PostExecutable, so the flag must already appear in the File item.
                            if ((parameter.Flags & Flags.PostExecutable) == 0)
                            {
                                throw new UpdaterException(Properties.Resources.String10);
                            }
                            parameter.CommandArguments = value;
                            break;
                        case "sourcefilename":
                            if (parameter is null)
                            {
                                throw new UpdaterException(Properties.Resources.String9);
                            }
                            parameter.SourceFileName = value;
                            break;
                        case "disabled":
                            if (parameter is null)
                            {
                                throw new UpdaterException(Properties.Resources.String9);
                            }
                            // Convert.ToBoolean accepts only "true" or "false", in any case, and
                            // throws FormatException for any other value, including an empty one.
                            parameter.CheckDisabled = Convert.ToBoolean(value);
                            break;
                    }
                }
                if (!(parameter is null))
                {
                    parameters.Add(parameter);
                }
            }
        }
    }
}
