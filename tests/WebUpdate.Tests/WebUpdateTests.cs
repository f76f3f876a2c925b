/*
 * Tests WebUpdateLib and WebUpdateClient against folders under UPDATESERVER_ROOT. Each test
 * creates its own server application with a random name and its own local folder, so tests share
 * no files. Server files carry a fixed old time: a local file written now counts as current, and
 * one a day older counts as outdated. The update thread reports through events, which the Update
 * helper waits on. Client tests copy the client into the local folder and check the files it
 * downloads by polling.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;
using Lib = WebUpdate.WebUpdateLib.WebUpdateLib;

namespace WebUpdate.Tests
{
    /// <summary>
    /// Jobs of WebUpdateLib and WebUpdateClient against stubs/UpdateServer, which ./build.sh starts on the
    /// address of the library's setting, serving the folders under $UPDATESERVER_ROOT. Run under Mono with MONO_IOMAP=all.
    /// </summary>
    public class WebUpdateTests
    {
        /// <summary>
        /// A fixed past UTC time that every server file gets, and that local file times are set
        /// relative to.
        /// </summary>
        static readonly DateTime Old = new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>Creates the server's folder for a new application name: path (with '\') → content.</summary>
        static string ServerApp(params string[] files)
        {
            // Without the variable the test fails at once with a hint instead of writing to a
            // wrong place.
            string root = Environment.GetEnvironmentVariable("UPDATESERVER_ROOT");
            Assert.False(string.IsNullOrEmpty(root), "UPDATESERVER_ROOT is not set: start the tests with ./build.sh");
            string app = "App" + Guid.NewGuid().ToString("N");
            Directory.CreateDirectory(Path.Combine(root, app));
            // Each file's content is "server " plus its path, so "\a.txt" holds "server \a.txt"
            // and a test can tell which copy arrived.
            foreach (string file in files) Put(Path.Combine(root, app), file, "server " + file, Old);
            return app;
        }

        static void Put(string folder, string file, string content, DateTime time)
        {
            // For example, "\sub\b.txt" becomes folder + "/sub/b.txt".
            string path = folder + "/" + file.TrimStart('\\').Replace('\\', '/');
            if (file.StartsWith(".."))
            {
                // one file named "..\x" (the server lists it as \..\x); Mono with MONO_IOMAP would split the name
                System.Diagnostics.Process.Start("/bin/sh", "-c 'printf x > \"$0\"' '" + folder + "/" + file + "'").WaitForExit();
                return;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, content);
            // The time is set after the write, because the write itself stamps the file with the
            // current time.
            File.SetLastWriteTimeUtc(path, time);
        }

        static string LocalFolder()
        {
            string root = Environment.GetEnvironmentVariable("UPDATESERVER_ROOT");
            // For example, a root of "/tmp/x/server/" gives "/tmp/x/local/<guid>/app". A
            // "../escape.txt" written from there would stay inside the random folder.
            string dir = Path.Combine(Path.GetDirectoryName(root.TrimEnd('/')), "local", Guid.NewGuid().ToString("N"), "app");
            Directory.CreateDirectory(dir);
            return dir;
        }

        static string Read(string folder, string file)
        {
            string path = Path.Combine(folder, file.TrimStart('\\').Replace('\\', '/'));
            // Polls for up to 600 × 100 ms = 60 s until the file exists and is not empty, because
            // a separate client process writes it. Returns null if the file never appears.
            for (int i = 0; i < 600 && !(File.Exists(path) && new FileInfo(path).Length > 0); i++) Thread.Sleep(100);
            return File.Exists(path) ? File.ReadAllText(path) : null;
        }

        [Fact]
        public void GetNumberToUpdateCountsTheOutdatedFilesAndListsThem()
        {
            // The test expects two outdated files. "\a.txt" is missing locally and "\old.txt" is
            // older than the server copy. "\sub\b.txt" is newer locally. The three library names
            // and the "..\" entry are not counted, although they are missing locally.
            string app = ServerApp(@"\a.txt", @"\sub\b.txt", @"\old.txt", @"\WebUpdateLib.dll", @"\ICSharpCode.SharpZipLib.dll", @"\CompressionExtension.dll", @"..\escape.txt");
            string local = LocalFolder();
            Put(local, @"\sub\b.txt", "newer", DateTime.UtcNow);
            Put(local, @"\old.txt", "older", Old.AddDays(-1));
            Lib lib = new Lib(app, local);

            Assert.Equal(2, lib.GetNumberToUpdate());
            Assert.Equal(2, lib.NumberToUpdate);
            // Each FilesToUpdate entry is comma-separated, with the path in its first field.
            Assert.Equal(new[] { @"\a.txt", @"\old.txt" }, lib.FilesToUpdate.Select(s => s.Split(',')[0]).OrderBy(s => s));
        }

        [Fact]
        public void GetNumberToUpdateIsMinusOneForAnUnknownAppAndAsksPublicForAnEmptyName()
        {
            string local = LocalFolder();
            // An application the server does not know gives -1.
            Assert.Equal(-1, new Lib("NoSuchApp" + Guid.NewGuid().ToString("N"), local).GetNumberToUpdate());

            Lib upToDate = new Lib(ServerApp(), local);
            Assert.Equal(0, upToDate.GetNumberToUpdate());
            // An application with no files gives 0 and leaves FilesToUpdate null.
            Assert.Null(upToDate.FilesToUpdate);

            string publicFolder = Path.Combine(Environment.GetEnvironmentVariable("UPDATESERVER_ROOT"), "PUBLIC");
            // PUBLIC is cleared first so that it holds only p.txt, which an empty name is expected
            // to count.
            if (Directory.Exists(publicFolder)) Directory.Delete(publicFolder, true);
            Put(publicFolder, @"\p.txt", "public", Old);
            Assert.Equal(1, new Lib("", local).GetNumberToUpdate());
        }

        static string ClientFolder()
        {
            string local = LocalFolder();
            // Copies the client, its config and the library from the test output folder, so the
            // client can be started from the local folder.
            foreach (string file in new[] { "WebUpdateClient.exe", "WebUpdateClient.exe.config", "WebUpdateLib.dll" })
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file), Path.Combine(local, file));
            return local;
        }

        [Fact]
        public void StartWebUpdateClientAsksThenStartsTheClient()
        {
            string local = ClientFolder();
            Lib lib = new Lib(ServerApp(@"\a.txt"), local);
            lib.GetNumberToUpdate();
            string question = null;
            DialogResult answer = DialogResult.No;
            List<MessageBoxIcon> shown = new List<MessageBoxIcon>();
            // The handler returns the captured answer, so assigning answer later changes the reply
            // to the next question.
            lib.YesNoMessageBoxEvent += (caption, message) => { question = message; return answer; };
            lib.ShowMessageBoxEvent += (caption, message, icon) => shown.Add(icon);

            // With No, the call returns false after asking about the local folder and shows no
            // message box.
            Assert.False(lib.StartWebUpdateClient(false));
            Assert.Contains(local, question);
            Assert.Empty(shown);

            answer = DialogResult.Yes;
            Assert.True(lib.StartWebUpdateClient(false));
            // With Yes, a single warning box is shown and the started client downloads a.txt.
            Assert.Equal(MessageBoxIcon.Warning, Assert.Single(shown));
            Assert.Equal(@"server \a.txt", Read(local, @"\a.txt"));
        }

        [Fact]
        public void StartWebUpdateClientUnattendedBootstrapsAndStartsTheClient()
        {
            string local = ClientFolder();
            Lib lib = new Lib(ServerApp(@"\a.txt", @"\WebUpdateNotes.txt"), local);
            // The throwing handler makes the test fail if the unattended path asks anything.
            lib.YesNoMessageBoxEvent += (caption, message) => throw new InvalidOperationException("asked although unattended");

            Assert.True(lib.StartWebUpdateClient(true));
            // Read without polling: the test expects the notes file to be in place when
            // StartWebUpdateClient returns, while a.txt comes later from the client.
            Assert.Equal(@"server \WebUpdateNotes.txt", File.ReadAllText(Path.Combine(local, "WebUpdateNotes.txt")));
            Assert.Equal(@"server \a.txt", Read(local, @"\a.txt"));
        }

        [Fact]
        public void StartWebUpdateClientPassesAnEmptyNameAsPublicAndANameOfSeveralWords()
        {
            string root = Environment.GetEnvironmentVariable("UPDATESERVER_ROOT");
            Put(Path.Combine(root, "PUBLIC"), @"\p.txt", "public", Old);
            string local = ClientFolder();
            Assert.True(new Lib("", local).StartWebUpdateClient(true));
            Assert.Equal("public", Read(local, @"\p.txt"));

            // The spaces check that a name of several words reaches the client intact.
            string app = "My App " + Guid.NewGuid().ToString("N");
            Put(Path.Combine(root, app), @"\s.txt", "several words", Old);
            local = ClientFolder();
            Assert.True(new Lib(app, local).StartWebUpdateClient(true));
            Assert.Equal("several words", Read(local, @"\s.txt"));
        }

        /// <summary>Runs WebUpdateClient.exe in its folder; returns its exit code and its output.</summary>
        static int RunClient(string folder, string arguments, out string output)
        {
            System.Diagnostics.ProcessStartInfo start = new System.Diagnostics.ProcessStartInfo(Path.Combine(folder, "WebUpdateClient.exe"), arguments)
                { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = folder };
            using (System.Diagnostics.Process client = System.Diagnostics.Process.Start(start))
            {
                // The returned output is standard output followed by standard error.
                output = client.StandardOutput.ReadToEnd() + client.StandardError.ReadToEnd();
                client.WaitForExit();
                return client.ExitCode;
            }
        }

        [Fact]
        public void WebUpdateClientUnattendedReportsAFailedUpdateWithExitCodeOne()
        {
            string local = ClientFolder(), output;
            string app = ServerApp(@"\a.txt");
            // The arguments "unattended version <app>" give exit code 0 on success and 1 for an
            // unknown application, with an error line in the output.
            Assert.Equal(0, RunClient(local, "unattended version " + app, out output));
            Assert.Equal(1, RunClient(local, "unattended version NoSuchApp" + Guid.NewGuid().ToString("N"), out output));
            Assert.Contains("Error: The update server knows no such application.", output);

            // a server that does not answer
            string config = Path.Combine(local, "WebUpdateClient.exe.config");
            File.WriteAllText(config, File.ReadAllText(config).Replace("127.0.0.1:8731", "127.0.0.1:1"));
            Assert.Equal(1, RunClient(local, "unattended version " + app, out output));
            Assert.StartsWith("Error: ", output);
        }

        /// <summary>Runs StartUpdate and waits for the update thread's last progress call.</summary>
        static int Update(Lib lib, List<string> text, List<string> errors, List<string> progress)
        {
            ManualResetEvent done = new ManualResetEvent(false);
            lib.UpdateTextEvent += s => text.Add(s);
            lib.ErrorOccuredEvent += s => errors.Add(s);
            // Handlers are added on every call. The event is set by the first progress call after
            // some text has contained "Finished".
            lib.UpdateProgressEvent += (current, total) => { progress.Add(current + "/" + total); if (text.Any(s => s.Contains("Finished"))) done.Set(); };
            int count = lib.StartUpdate();
            // A count of 0 means that no thread was started, so there is nothing to wait for.
            // Otherwise the test waits at most 60 s.
            if (count > 0) Assert.True(done.WaitOne(60000), "the update thread did not finish");
            return count;
        }

        [Fact]
        public void StartUpdateDownloadsTheOutdatedFilesIntoTheFolder()
        {
            string app = ServerApp(@"\a.txt", @"\sub\deep\b.txt", @"\WebUpdate.exe", @"\WebUpdateLib.dll", @"..\escape.txt");
            string local = LocalFolder();
            List<string> text = new List<string>(), errors = new List<string>(), progress = new List<string>();

            // StartUpdate returns 5 for the five server files, while the progress runs from "0/4"
            // to "4/4". WebUpdateLib.dll and the "..\" file are not written, and the "..\" file is
            // never mentioned in the text.
            Assert.Equal(5, Update(new Lib(app, local), text, errors, progress));
            Assert.Equal(@"server \a.txt", File.ReadAllText(Path.Combine(local, "a.txt")));
            Assert.Equal(@"server \sub\deep\b.txt", File.ReadAllText(Path.Combine(local, "sub/deep/b.txt")));
            Assert.Equal(@"server \WebUpdate.exe", File.ReadAllText(Path.Combine(local, "WebUpdate.exe")));
            Assert.False(File.Exists(Path.Combine(local, "WebUpdateLib.dll")));
            Assert.False(File.Exists(Path.Combine(local, "../escape.txt")));
            Assert.DoesNotContain(text, s => s.Contains("escape"));
            Assert.Contains(text, s => s.Contains(@"'\sub\deep\b.txt'") && s.Contains("installed"));
            Assert.Empty(errors);
            Assert.Equal("0/4", progress.First());
            Assert.Equal("4/4", progress.Last());
        }

        [Fact]
        public void StartUpdateReportsUnknownAndEmptyAppsAndFailedFiles()
        {
            string local = LocalFolder();
            List<string> messages = new List<string>();
            Lib unknown = new Lib("NoSuchApp" + Guid.NewGuid().ToString("N"), local);
            unknown.ShowMessageBoxEvent += (caption, message, icon) => messages.Add(message);
            Lib empty = new Lib(ServerApp(), local);
            empty.ShowMessageBoxEvent += (caption, message, icon) => messages.Add(message);
            // Both return 0, and each shows its own message, which makes two distinct messages.
            Assert.Equal(0, unknown.StartUpdate());
            Assert.Equal(0, empty.StartUpdate());
            Assert.Equal(2, messages.Distinct().Count());

            // a file where the server has a folder: that file fails, the others are written
            Put(local, @"\blocked", "local file", DateTime.UtcNow);
            List<string> text = new List<string>(), errors = new List<string>(), progress = new List<string>();
            // The local file "blocked" stands where the server has a folder. One error is
            // expected, the local file stays unchanged, and a.txt is still written.
            Update(new Lib(ServerApp(@"\blocked\c.txt", @"\a.txt"), local), text, errors, progress);
            Assert.Single(errors);
            Assert.Equal("local file", File.ReadAllText(Path.Combine(local, "blocked")));
            Assert.Equal(@"server \a.txt", File.ReadAllText(Path.Combine(local, "a.txt")));
        }

        [Fact]
        public void AServerVersionNewerThanTheDownloadedOneIsFound()
        {
            string app = ServerApp(@"\a.txt", @"\WebUpdateNotes.txt");
            string local = LocalFolder();
            Lib lib = new Lib(app, local);
            Update(lib, new List<string>(), new List<string>(), new List<string>());
            // The first round downloads both files and bootstraps once, so later changes are
            // compared with these downloaded versions.
            lib.Bootstrapper(true);

            // both change on the server after their downloaded versions, before the download
            string folder = Path.Combine(Environment.GetEnvironmentVariable("UPDATESERVER_ROOT"), app);
            Put(folder, @"\a.txt", "second", Old.AddDays(1));
            Put(folder, @"\WebUpdateNotes.txt", "second", Old.AddDays(1));
            // Only a.txt is counted, although it was just downloaded, because its server copy
            // changed afterwards. The notes file changed too, but it is left to Bootstrapper.
            Assert.Equal(1, lib.GetNumberToUpdate());
            lib.Bootstrapper(true);
            Assert.Equal("second", File.ReadAllText(Path.Combine(local, "WebUpdateNotes.txt")));
        }

        [Fact]
        public void BootstrapperWritesTheUpdatersOwnOutdatedFiles()
        {
            string app = ServerApp(@"\WebUpdateNotes.txt", @"\WebUpdateOld.txt", @"\WebUpdate.exe", @"\a.txt");
            string local = LocalFolder();
            Put(local, @"\WebUpdateOld.txt", "newer", DateTime.UtcNow);
            Lib lib = new Lib(app, local);

            // Only the updater's own outdated files are expected to be written. The notes file is
            // missing locally and arrives. WebUpdateOld.txt is newer locally and is kept.
            // WebUpdate.exe and a.txt are not written.
            lib.Bootstrapper(false);
            Assert.Equal(@"server \WebUpdateNotes.txt", File.ReadAllText(Path.Combine(local, "WebUpdateNotes.txt")));
            Assert.Equal("newer", File.ReadAllText(Path.Combine(local, "WebUpdateOld.txt")));
            Assert.False(File.Exists(Path.Combine(local, "WebUpdate.exe")));
            Assert.False(File.Exists(Path.Combine(local, "a.txt")));

            List<string> messages = new List<string>();
            Lib unknown = new Lib("NoSuchApp" + Guid.NewGuid().ToString("N"), local);
            unknown.ShowMessageBoxEvent += (caption, message, icon) => messages.Add(message);
            // For an unknown application, Bootstrapper(true) shows nothing, while
            // Bootstrapper(false) shows one message.
            unknown.Bootstrapper(true);
            Assert.Empty(messages);
            unknown.Bootstrapper(false);
            Assert.Single(messages);
        }
    }
}
