/*
 * Each test builds its own program folder under the temp path, copies in the helper and the
 * version 1 updater from the test output, and may add .mpif zip packages to Temp. It then runs the
 * helper under mono as a separate process and checks which files were written, whether Temp
 * stayed, and what version the restarted updater logged. xUnit makes a new class instance for
 * every test, so each test gets a fresh folder, and Dispose removes it afterwards.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Threading;
using Xunit;

namespace updHelper.Tests
{
    // Each test lays out a program folder, runs the helper in it as users do and checks the folder.
    public class JobTests : IDisposable
    {
        /// <summary>
        /// The test output directory, which must hold updHelper.exe plus the two updater builds
        /// under updater1 and updater2.
        /// </summary>
        private static readonly string Built = AppDomain.CurrentDomain.BaseDirectory;
        private readonly string _dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        public JobTests()
        {
            // Temp is created up front, so its survival can be asserted even when no package was
            // placed in it.
            Directory.CreateDirectory(InDir("Temp"));
            File.Copy(Path.Combine(Built, "updHelper.exe"), InDir("updHelper.exe"));
            File.Copy(Path.Combine(Built, "updater1", "mpAutoUpdater.exe"), InDir("mpAutoUpdater.exe"));
        }

        public void Dispose() => Directory.Delete(_dir, true);

        private string InDir(string path) => Path.Combine(_dir, path);

        // Writes a zip at path; each entry holds the file that its source names, or its own name as text.
        private void Zip(string path, params (string Entry, string Source)[] entries)
        {
            // This creates parent folders such as Temp/sub for Job2.
            Directory.CreateDirectory(Path.GetDirectoryName(InDir(path)));
            using (ZipArchive zip = ZipFile.Open(InDir(path), ZipArchiveMode.Create))
                foreach ((string entry, string source) in entries)
                    if (source != null) zip.CreateEntryFromFile(source, entry);
                    else using (StreamWriter writer = new StreamWriter(zip.CreateEntry(entry).Open())) writer.Write(entry);
        }

        private int RunHelper()
        {
            // The quotes keep a temp path with spaces as one argument. The working directory is
            // not the program folder, so the helper can't rely on the current directory to find
            // it.
            ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + InDir("updHelper.exe") + "\"")
            {
                UseShellExecute = false,
                WorkingDirectory = Path.GetTempPath()
            };
            // Mono's path mapping makes paths ignore case and accept backslashes.
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            using (Process helper = Process.Start(start))
            {
                helper.WaitForExit();
                return helper.ExitCode;
            }
        }

        // The restarted updater writes its version to started.log a moment after the helper ends.
        private string StartedVersion()
        {
            // This polls up to 100 times at 100 ms, about ten seconds, then waits 200 ms more so
            // the line is complete; if the log never appears, ReadAllText throws and the test
            // fails.
            for (int i = 0; i < 100 && !File.Exists(InDir("started.log")); i++) Thread.Sleep(100);
            Thread.Sleep(200);
            return File.ReadAllText(InDir("started.log")).Trim();
        }

        [Fact]
        public void Job1_StopsTheRunningUpdater()
        {
            // /bin/sleep is copied under the updater's name with no extension, so a 60-second
            // process carries that name; the helper has 5 seconds to end it.
            File.Copy("/bin/sleep", InDir("mpAutoUpdater"));
            using (Process updater = Process.Start(InDir("mpAutoUpdater"), "60"))
            {
                RunHelper();
                Assert.True(updater.WaitForExit(5000));
            }
        }

        [Fact]
        public void Job2_InstallsOnlyTheUpdatersOwnPackages()
        {
            File.WriteAllText(InDir("readme.txt"), "old");
            // Entries have no source, so each file's text is its own name, e.g. readme.txt changes
            // from "old" to "readme.txt".
            Zip("Temp/mpAutoUpdater.mpif", ("lang/de.txt", null), ("readme.txt", null));
            Zip("Temp/Other.mpif", ("other.txt", null));
            Zip("Temp/sub/mpAutoUpdater.mpif", ("sub.txt", null));
            RunHelper();
            Assert.Equal("lang/de.txt", File.ReadAllText(InDir("lang/de.txt")));
            Assert.Equal("readme.txt", File.ReadAllText(InDir("readme.txt")));
            Assert.False(File.Exists(InDir("other.txt")));
            Assert.False(File.Exists(InDir("sub.txt")));
            // The version did not rise: no message, and Temp stays.
            Assert.False(File.Exists(InDir("updMsg.txt")));
            Assert.True(Directory.Exists(InDir("Temp")));
        }

        [Fact]
        public void Job3_ReportsARaisedVersion()
        {
            // The updater2 build, version 2.0.0, stands in for a raised version.
            Zip("Temp/mpAutoUpdater.mpif", ("mpAutoUpdater.exe", Path.Combine(Built, "updater2", "mpAutoUpdater.exe")));
            RunHelper();
            Assert.True(File.Exists(InDir("updMsg.txt")));
            Assert.False(Directory.Exists(InDir("Temp")));
            Assert.Equal("2.0.0.0", StartedVersion());
        }

        [Fact]
        public void Job4_RefusesEntriesOutsideTheProgramFolder()
        {
            // With a random folder name such as abc.xyz, the entry becomes "../abc.xyz.txt", a
            // sibling of the program folder in temp.
            string outside = "../" + Path.GetFileName(_dir) + ".txt";
            Zip("Temp/mpAutoUpdater.mpif", ("mpAutoUpdater.exe", Path.Combine(Built, "updater2", "mpAutoUpdater.exe")), (outside, null));
            RunHelper();
            Assert.False(File.Exists(InDir(outside)));
            // The install failed although the raised exe came first: no message, and Temp stays.
            Assert.False(File.Exists(InDir("updMsg.txt")));
            Assert.True(Directory.Exists(InDir("Temp")));
        }

        [Fact]
        public void Job5_RestartsTheUpdaterWhenItExists()
        {
            // With no packages at all, the version 1 updater is still restarted.
            RunHelper();
            Assert.Equal("1.0.0.0", StartedVersion());
            File.Delete(InDir("mpAutoUpdater.exe"));
            File.Delete(InDir("started.log"));
            // With the updater exe gone, the helper must still exit with 0 and start nothing.
            Assert.Equal(0, RunHelper());
            Assert.False(File.Exists(InDir("started.log")));
        }

        [Fact]
        public void Job6_ExtractsWithoutOverwriting()
        {
            Zip("a.zip", ("a.txt", null));
            string target = InDir("target");
            using (ZipArchive zip = ZipFile.OpenRead(InDir("a.zip")))
            {
                Program.ExtractToDirectory(zip, target, overwrite: false);
                Assert.Equal("a.txt", File.ReadAllText(Path.Combine(target, "a.txt")));
                // A second extract into the same folder must throw because a.txt already exists
                // and overwriting is off.
                Assert.Throws<IOException>(() => Program.ExtractToDirectory(zip, target, overwrite: false));
            }
        }
    }
}
