/*
 * Reports the version of the running host application. It tries the main module's file version
 * first, then the entry assembly's version, and finally returns 0.0.0.0. Any exception along the
 * way moves on to the next source instead of propagating.
 */
using System;
using System.Diagnostics;
using System.Reflection;

namespace Jalmenex.Updater
{
    /// <summary>
    /// Определяет версию файла приложения, поддерживающего работу обновлятора
    /// </summary>
    public static class HostVersionResolver
    {
        public static Version GetHostFileVersion()
        {
            try
            {
                var currentProcess = Process.GetCurrentProcess();
                var mainModule = currentProcess.MainModule;
                if (mainModule is not null)
                {
                    var versionInfo = FileVersionInfo.GetVersionInfo(mainModule.FileName);
                    // A FileVersion string that Version cannot parse, such as one with a text
                    // suffix, falls back to the numeric version parts.
                    if (!string.IsNullOrEmpty(versionInfo.FileVersion) && Version.TryParse(versionInfo.FileVersion, out var parsedVersion))
                    {
                        return parsedVersion;
                    }

                    var fileVersion = new Version(
                        versionInfo.FileMajorPart,
                        versionInfo.FileMinorPart,
                        versionInfo.FileBuildPart,
                        versionInfo.FilePrivatePart);
                    // All-zero parts mean the module carries no usable version, so the entry
                    // assembly is tried next.
                    if (fileVersion != new Version(0, 0, 0, 0))
                    {
                        return fileVersion;
                    }
                }
            }
            catch
            {
            }

            try
            {
                var entryAssembly = Assembly.GetEntryAssembly();
                var assemblyVersion = entryAssembly?.GetName().Version;
                if (assemblyVersion is not null)
                {
                    return assemblyVersion;
                }
            }
            catch
            {
            }

            return new Version(0, 0, 0, 0);
        }
    }
}
