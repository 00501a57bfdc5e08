/*
 * Serves a fresh temporary folder over HTTP at a loopback base address, for tests that need an
 * update server. The constructor picks a free port, starts the listener and launches a request
 * loop that is not awaited. Write places files under the folder, and Dispose closes the listener,
 * which makes the pending GetContextAsync throw and ends the loop. HostContext is a
 * synchronization context that chains each posted callback onto one task, so callbacks run one at
 * a time in posting order.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace Jalmenex.Updater.Tests
{
    /// <summary>
    /// Сервер обновлений для тестов: раздает файлы временной папки по HTTP на 127.0.0.1
    /// </summary>
    internal sealed class FolderServer : IDisposable
    {
        private readonly HttpListener _listener = new();

        public string Folder { get; } = Directory.CreateTempSubdirectory().FullName;

        public string BaseAddress { get; }

        public FolderServer()
        {
            // Port 0 makes the OS pick a free port; the probe is stopped so HttpListener can bind
            // that same port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            BaseAddress = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
            probe.Stop();
            _listener.Prefixes.Add(BaseAddress);
            _listener.Start();
            _ = Serve();
        }

        public void Write(string name, string text)
        {
            string path = Path.Combine(Folder, name);
            // Parent folders are created first, so nested names such as "sub/b.txt" can be
            // written.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, text);
        }

        private async Task Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return;
                }
                string path = Path.Combine(Folder, Uri.UnescapeDataString(context.Request.Url!.AbsolutePath.TrimStart('/')));
                if (File.Exists(path))
                {
                    await context.Response.OutputStream.WriteAsync(await File.ReadAllBytesAsync(path));
                }
                else
                {
                    // A missing file gets status 404 with an empty body, which the tests expect
                    // the loader to surface as HttpRequestException.
                    context.Response.StatusCode = 404;
                }
                context.Response.Close();
            }
        }

        public void Dispose() => _listener.Close();
    }

    /// <summary>
    /// Контекст синхронизации хоста: выполняет отправленное по одному и по порядку, как поток UI
    /// </summary>
    internal sealed class HostContext : SynchronizationContext
    {
        /// <summary>
        /// Tail of the chain of posted callbacks; each Post appends to it.
        /// </summary>
        private Task _queue = Task.CompletedTask;

        public override void Post(SendOrPostCallback d, object? state)
        {
            // The lock keeps two concurrent Posts from chaining onto the same tail, which would
            // let their callbacks run in parallel.
            lock (this)
            {
                // ContinueWith with no options runs the next callback even if the previous one
                // threw, so one failure does not stop the queue.
                _queue = _queue.ContinueWith(_ => d(state), TaskScheduler.Default);
            }
        }
    }
}
