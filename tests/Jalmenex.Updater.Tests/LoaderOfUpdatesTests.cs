/*
 * Tests the update loader, the MD5 helper and the version helpers with xUnit. The helpers create
 * temporary folders, UTF-8 in-memory streams and upper-case hex MD5 strings, so config texts can
 * be built inline and fed to AnalyzeConfigFile without a server. Tests that download start a
 * FolderServer. RunAsync drives Run as a host would, with HostContext current at construction, and
 * waits for AllTasksCompleted to get the per-entry list. Expected error messages are read from the
 * library's own resources, so the tests follow those resources rather than copies of them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Resources;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Jalmenex.Updater.Tests
{
    public class LoaderOfUpdatesTests
    {
        /// <summary>
        /// Looks up a resource string by name in the library assembly's resources, so assertions
        /// compare against the exact localized message the library uses.
        /// </summary>
        private static string Resource(string name) =>
            new ResourceManager("Jalmenex.Updater.Properties.Resources", typeof(LoaderOfUpdates).Assembly).GetString(name)!;

        private static string NewFolder() => Directory.CreateTempSubdirectory().FullName;

        private static Stream Text(string text) => new MemoryStream(Encoding.UTF8.GetBytes(text));

        /// <summary>
        /// Convert.ToHexString yields upper-case hex with no separators, the same form the config
        /// hashes are written in here.
        /// </summary>
        private static string MD5Of(string text) => Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(text)));

        /// <summary>
        /// The library's own DLL is a real file carrying assembly and file versions, so tests copy
        /// it wherever a versioned file is needed.
        /// </summary>
        private static string LibraryFile => typeof(LoaderOfUpdates).Assembly.Location;

        /// <summary>
        /// Выполняет Run, как хост: с его контекстом синхронизации, дожидаясь AllTasksCompleted
        /// </summary>
        private static async Task<IList<Parameter>> RunAsync(FolderServer server, string configName, string appFolder, List<string> texts)
        {
            // The loader is constructed while HostContext is current, as on a host UI thread. The
            // previous context is restored right after, so the test's own awaits do not run on
            // HostContext.
            var previous = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(new HostContext());
            var loader = new LoaderOfUpdates(server.BaseAddress, NewFolder());
            SynchronizationContext.SetSynchronizationContext(previous);
            var completed = new TaskCompletionSource<IList<Parameter>>();
            // The handler is attached before Run starts so the event cannot fire unobserved.
            loader.AllTasksCompleted += (sender, e) => completed.TrySetResult(e.List);
            await loader.LoadConfigFile(configName);
            await loader.Run(appFolder, new RecordingHost(texts));
            // The 30-second limit turns a missing completion event into a test failure instead of
            // a hang.
            return await completed.Task.WaitAsync(TimeSpan.FromSeconds(30));
        }

        private sealed class RecordingHost(List<string> texts) : IHost
        {
            public void SetText(string text) => texts.Add(text);
        }

        [Fact]
        public async Task LoadConfigFile_ReadsEveryEntry_AndExecutablesWithArguments()
        {
            using var server = new FolderServer();
            // Each line gives name, hash and comma-separated flags separated by spaces, then "Key:
            // value" options separated by semicolons. The expected executables are the two
            // PostExecutable entries in file order, and plain.txt is not among them.
            server.Write(Constants.ConfigFileName,
                "File: run.exe ABC PostExecutable,BreakIfUpdated; CommandArguments: /quiet; FileComparison: run.dll; Version: 1.2.3.4\n" +
                "File: plain.txt DEF\n" +
                "File: setup.exe 0 PostExecutable; SourceFileName: setup-src.exe; Disabled: true\n");
            var loader = new LoaderOfUpdates(server.BaseAddress, NewFolder());

            await loader.LoadConfigFile(Constants.ConfigFileName);

            var executables = loader.GetExecutableParameters().ToList();
            Assert.Equal(new[] { "run.exe", "setup.exe" }, executables.Select(p => p.Name));
            Assert.Equal("ABC", executables[0].Hash);
            Assert.Equal(Flags.PostExecutable | Flags.BreakIfUpdated, executables[0].Flags);
            Assert.Equal("/quiet", executables[0].CommandArguments);
            Assert.Equal("run.dll", executables[0].FileComparison);
            Assert.Equal("1.2.3.4", executables[0].Version);
            Assert.Equal("setup-src.exe", executables[1].SourceFileName);
            // "Disabled: true" is expected to appear as CheckDisabled, and an option that is never
            // given stays null.
            Assert.True(executables[1].CheckDisabled);
            Assert.Null(executables[1].CommandArguments);
        }

        [Fact]
        public async Task LoadConfigFile_MissingConfig_GivesString1()
        {
            using var server = new FolderServer();
            var loader = new LoaderOfUpdates(server.BaseAddress, NewFolder());

            // A missing config means a 404 from FolderServer, expected to arrive wrapped in an
            // UpdaterException whose message is String1.
            var e = await Assert.ThrowsAsync<UpdaterException>(() => loader.LoadConfigFile("nothere.cfg"));
            Assert.Equal(Resource("String1"), e.Message);
            Assert.IsType<HttpRequestException>(e.InnerException);
        }

        [Fact]
        public async Task AnalyzeConfigFile_KeepsValuesWithColons_AndRejectsBrokenLines()
        {
            var loader = new LoaderOfUpdates(string.Empty, NewFolder());
            // The SourceFileName value contains its own colon and is followed by a trailing
            // semicolon, and the whole path is expected to survive parsing.
            await loader.AnalyzeConfigFile(Text("File: a.exe 0 PostExecutable; SourceFileName: C:/upd/a.exe;"));
            Assert.Equal("C:/upd/a.exe", loader.GetExecutableParameters().Single().SourceFileName);

            // Each broken text maps to its own resource message: a File key with no name, an
            // option before any File key, and CommandArguments on an entry without PostExecutable.
            var noName = await Assert.ThrowsAsync<UpdaterException>(() => loader.AnalyzeConfigFile(Text("File:")));
            Assert.Equal(Resource("String7"), noName.Message);
            var beforeFile = await Assert.ThrowsAsync<UpdaterException>(() => loader.AnalyzeConfigFile(Text("Version: 1.0; File: a.txt")));
            Assert.Equal(Resource("String9"), beforeFile.Message);
            var notExecutable = await Assert.ThrowsAsync<UpdaterException>(() => loader.AnalyzeConfigFile(Text("File: a.txt 0; CommandArguments: /x")));
            Assert.Equal(Resource("String10"), notExecutable.Message);
        }

        [Fact]
        public async Task UpdateConfig_RecomputesFromUpdateFolder()
        {
            string upd = NewFolder();
            Directory.CreateDirectory(Path.Combine(upd, "sub"));
            File.WriteAllText(Path.Combine(upd, "a.txt"), "a");
            File.WriteAllText(Path.Combine(upd, "sub", "b.txt"), "b");
            File.Copy(LibraryFile, Path.Combine(upd, "app.dll"));
            var loader = new LoaderOfUpdates(string.Empty, NewFolder());
            // Entries with no hash get an MD5 of the matching file in the update folder. The
            // Delete entry is expected back unchanged with its 0 hash, and app.dll's placeholder
            // "1.0" is expected to be replaced by the DLL's assembly version.
            await loader.AnalyzeConfigFile(Text("File: a.txt\nFile: sub/b.txt\nFile: gone.txt 0 Delete\nFile: app.dll; Version: 1.0\n"));

            string config = loader.UpdateConfig(upd);

            string expected =
                $"File: a.txt {MD5Of("a")}{Environment.NewLine}" +
                $"File: sub/b.txt {MD5Of("b")}{Environment.NewLine}" +
                $"File: gone.txt 0 Delete{Environment.NewLine}" +
                $"File: app.dll {Convert.ToHexString(MD5.HashData(File.ReadAllBytes(LibraryFile)))}; Version: {AssemblyName.GetAssemblyName(LibraryFile).Version}{Environment.NewLine}";
            Assert.Equal(expected, config);
            // Parsing the generated text and regenerating it must give the same text, so
            // UpdateConfig output is a stable, readable config.
            await loader.AnalyzeConfigFile(Text(config));
            Assert.Equal(expected, loader.UpdateConfig(upd));
        }

        [Fact]
        public async Task ExistUpdates_ComparesByMD5AndVersion()
        {
            string app = NewFolder();
            File.WriteAllText(Path.Combine(app, "a.txt"), "local");
            File.Copy(LibraryFile, Path.Combine(app, "app.dll"));
            string same = MD5Of("local");
            // The local version is read with the same helper the loader compares against, so the
            // equal-version case below matches exactly.
            string local = LoaderOfUpdates.GetFileVersion(LibraryFile).ToString();
            async Task<bool> ExistUpdates(string config)
            {
                var loader = new LoaderOfUpdates(string.Empty, NewFolder());
                await loader.AnalyzeConfigFile(Text(config));
                return loader.ExistUpdates(app);
            }

            // Expected outcomes: a differing hash is an update; a listed file missing locally is
            // an update; a higher Version for the FileComparison file is an update. Matching hash
            // with equal version, a disabled entry, and a Delete entry for an absent file are not
            // updates.
            Assert.True(await ExistUpdates("File: a.txt 0123"));
            Assert.True(await ExistUpdates($"File: a.txt {same}\nFile: missing.txt 0123"));
            Assert.True(await ExistUpdates("File: app.dll 0; FileComparison: app.dll; Version: 99.0"));
            Assert.False(await ExistUpdates($"File: a.txt {same}\nFile: app.dll 0; FileComparison: app.dll; Version: {local}"));
            Assert.False(await ExistUpdates("File: a.txt 0123; Disabled: true"));
            Assert.False(await ExistUpdates("File: gone.txt 0 Delete"));
        }

        [Fact]
        public async Task Run_UpdatesDeletesAndReportsProgress()
        {
            using var server = new FolderServer();
            // Server side: a.txt and sub/b.txt are new content, c.txt is unchanged, and d.txt's
            // content is served under the source name d-src.txt.
            server.Write("a.txt", "new a");
            server.Write("sub/b.txt", "new b");
            server.Write("c.txt", "c");
            server.Write("d-src.txt", "new d");
            server.Write(Constants.ConfigFileName,
                $"File: a.txt {MD5Of("new a")}\nFile: sub/b.txt {MD5Of("new b")}\nFile: c.txt {MD5Of("c")}\n" +
                $"File: d.txt {MD5Of("new d")}; SourceFileName: d-src.txt\nFile: gone.txt 0 Delete\n");
            server.Write("break.cfg", $"File: a.txt {MD5Of("new a")} BreakIfUpdated\nFile: c.txt {MD5Of("c")}\n");
            string app = NewFolder();
            // Local side: a.txt is outdated, sub/b.txt and d.txt are absent, c.txt already matches
            // and gone.txt is marked for deletion.
            File.WriteAllText(Path.Combine(app, "a.txt"), "old a");
            File.WriteAllText(Path.Combine(app, "c.txt"), "c");
            File.WriteAllText(Path.Combine(app, "gone.txt"), "gone");
            var texts = new List<string>();

            var list = await RunAsync(server, Constants.ConfigFileName, app, texts);

            // c.txt is expected to be absent from the reported list because its local hash already
            // matches; the others appear in config order.
            Assert.Equal(new[] { "a.txt", "sub/b.txt", "d.txt", "gone.txt" }, list.Select(p => p.Name));
            Assert.All(list, p => Assert.Null(p.Error));
            Assert.Equal("new a", File.ReadAllText(Path.Combine(app, "a.txt")));
            Assert.Equal("new b", File.ReadAllText(Path.Combine(app, "sub", "b.txt")));
            Assert.Equal("c", File.ReadAllText(Path.Combine(app, "c.txt")));
            Assert.Equal("new d", File.ReadAllText(Path.Combine(app, "d.txt")));
            Assert.False(File.Exists(Path.Combine(app, "gone.txt")));
            // One progress text is expected per processed entry, String5 formatted with the index
            // and the total, from (1, 4) to (4, 4).
            Assert.Equal(new[] { 1, 2, 3, 4 }.Select(n => string.Format(Resource("String5"), n, 4)), texts);

            string second = NewFolder();
            File.WriteAllText(Path.Combine(second, "a.txt"), "old a");
            File.WriteAllText(Path.Combine(second, "c.txt"), "old c");
            // break.cfg puts the BreakIfUpdated entry a.txt first, so after a.txt is updated the
            // run is expected to stop, leaving the outdated c.txt untouched and unreported.
            list = await RunAsync(server, "break.cfg", second, new List<string>());
            Assert.Equal(new[] { "a.txt" }, list.Select(p => p.Name));
            Assert.Equal("old c", File.ReadAllText(Path.Combine(second, "c.txt")));
        }

        [Fact]
        public async Task Run_EndsWithErrorsForMissingOutsideAndMismatchedFiles()
        {
            using var server = new FolderServer();
            // There are three failure kinds: miss.txt is not on the server, ../outside.txt points
            // above the app folder, and bad.txt is served with content whose MD5 differs from the
            // listed one.
            server.Write(Constants.ConfigFileName, $"File: miss.txt 0123\nFile: ../outside.txt 0123\nFile: bad.txt {MD5Of("good")}\n");
            server.Write("bad.txt", "bad");
            string root = NewFolder();
            // The app folder is nested in root, so a write that escaped it would land at
            // root/outside.txt, where the test checks for it.
            string app = Path.Combine(root, "app");
            Directory.CreateDirectory(app);
            File.WriteAllText(Path.Combine(app, "miss.txt"), "local");

            var list = await RunAsync(server, Constants.ConfigFileName, app, new List<string>());

            Assert.Equal(new[] { "miss.txt", "../outside.txt", "bad.txt" }, list.Select(p => p.Name));
            // StartsWith is used because the message is expected to continue past the formatted
            // String3 prefix.
            Assert.StartsWith(string.Format(Resource("String3"), "miss.txt"), list[0].Error);
            // A failed download must leave the existing local file as it was.
            Assert.Equal("local", File.ReadAllText(Path.Combine(app, "miss.txt")));
            Assert.Equal("Недопустимый путь файла: ../outside.txt", list[1].Error);
            Assert.False(File.Exists(Path.Combine(root, "outside.txt")));
            Assert.Equal(string.Format(Resource("String6"), "bad.txt"), list[2].Error);
        }

        [Fact]
        public async Task OpenFile_ReturnsServedBytes_AndLoadFileAsyncReports404()
        {
            using var server = new FolderServer();
            server.Write("sub/f.txt", "data");
            var loader = new LoaderOfUpdates(server.BaseAddress, NewFolder());
            static string Read(Stream stream) => new StreamReader(stream).ReadToEnd();

            // The same file is read three ways: the static call with an explicit base address, the
            // instance call, and the Begin/End pair.
            Assert.Equal("data", Read(await LoaderOfUpdates.OpenFileAsync(server.BaseAddress, "sub/f.txt")));
            Assert.Equal("data", Read(await loader.OpenFileAsync("sub/f.txt")));
            Assert.Equal("data", Read(loader.EndOpenFile(loader.BeginOpenFile("sub/f.txt", null, null))));
            var error = new TaskCompletionSource<Exception>();
            // With the callback form, a 404 is expected on the error callback. The success
            // callback sets null, which makes IsType fail if the wrong path is taken.
            LoaderOfUpdates.LoadFileAsync(server.BaseAddress, "none.txt", s => error.TrySetResult(null!), e => error.TrySetResult(e));
            Assert.IsType<HttpRequestException>(await error.Task.WaitAsync(TimeSpan.FromSeconds(30)));
        }

        [Fact]
        public void ComputeMD5Checksum_GivesUpperHex_AndUpdaterExceptionForMissingFile()
        {
            string path = Path.Combine(NewFolder(), "abc.txt");
            File.WriteAllText(path, "abc");
            // This is the MD5 of "abc", expected in upper-case hex without separators.
            Assert.Equal("900150983CD24FB0D6963F7D28E17F72", Hash.ComputeMD5Checksum(path));
            // A missing file is expected to raise UpdaterException rather than a raw IO exception.
            Assert.Throws<UpdaterException>(() => Hash.ComputeMD5Checksum(Path.Combine(NewFolder(), "none")));
        }

        [Fact]
        public void Versions_OfAssemblyFileAndHost()
        {
            string fileVersion = typeof(LoaderOfUpdates).Assembly.GetCustomAttribute<AssemblyFileVersionAttribute>()!.Version;
            // GetFileVersion is expected to match the assembly's file-version attribute, not its
            // assembly version.
            Assert.Equal(Version.Parse(fileVersion), LoaderOfUpdates.GetFileVersion(LibraryFile));
            Version host = HostVersionResolver.GetHostFileVersion();
            // The host version is compared with the entry assembly's version, which under a test
            // run belongs to the running test host, and must not be all zeros.
            Assert.Equal(Assembly.GetEntryAssembly()!.GetName().Version, host);
            Assert.NotEqual(new Version(0, 0, 0, 0), host);
        }
    }
}
