/*
 * Holds a base version and reports whether a candidate is strictly higher, so 2.0 compared with
 * 2.0 gives false.
 */
using System;

namespace Jalmenex.Updater
{
    internal class VersionChecker
    {
        private readonly Version _baseVersion;

        public VersionChecker(Version baseVersion)
        {
            _baseVersion = baseVersion ?? throw new ArgumentNullException(nameof(baseVersion));
        }

        public bool IsNewVersionHigher(Version newVersion)
        {
            return _baseVersion < newVersion;
        }
    }
}
