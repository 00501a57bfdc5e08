/*
 * Computes a file's MD5 checksum as upper-case hexadecimal without separators. This is the form
 * UpdateConfig writes and the form compared with configured hashes when deciding on and verifying
 * updates.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace Jalmenex.Updater
{
    /// <summary>
    /// Контрольная сумма файла
    /// </summary>
    public static class Hash
    {
        private static readonly MD5 _md5 = new MD5CryptoServiceProvider();

        public static string ComputeMD5Checksum(string path)
        {
            try
            {
                using var fileStream = File.OpenRead(path);
                var data = new byte[fileStream.Length];
                fileStream.Read(data, 0, (int)fileStream.Length);
                return BitConverter.ToString(_md5.ComputeHash(data)).Replace("-", string.Empty);
            }
            catch(IOException e)
            {
                // I/O, argument and access failures are wrapped with the original as the inner
                // exception. IsNeedUpdate treats an inner IOException, such as a missing file, as
                // needing an update.
                throw new UpdaterException(e.Message, e);
            }
            catch(ArgumentException e)
            {
                throw new UpdaterException(e.Message, e);
            }
            catch (UnauthorizedAccessException e)
            {
                throw new UpdaterException(e.Message, e);
            }
        }
    }
}
