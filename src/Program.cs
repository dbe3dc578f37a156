/*
 * Replaces the auto-updater with any newer copy that has been downloaded, then relaunches it. Main
 * kills running mpAutoUpdater processes so that their executable can be overwritten, then calls
 * UpdateModule. UpdateModule takes the top-level .mpif zip archives in the Temp folder whose names
 * contain "AutoUpdater" and unpacks them over the application directory through
 * InstallFunctionsNoCatch and ExtractToDirectory. The updater executable's file version is
 * compared before and after extraction. The updater is started again whether or not anything was
 * installed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace updHelper
{
    class Program
    {
        /// <summary>
        /// Filled on first use of CurDir and reused afterwards.
        /// </summary>
        private static string _curDir;
        private static string CurDir => _curDir ?? (_curDir = AssemblyDirectory);

        static void Main(string[] args)
        {
            // Each process is killed in turn, with a 500 ms pause after each kill.
            foreach (Process existingApp in Process.GetProcessesByName("mpAutoUpdater"))
            {
                existingApp.Kill();
                Thread.Sleep(500);
            }


            UpdateModule();
        }

        /// <summary>
        ///     Updates the module.
        /// </summary>
        private static void UpdateModule()
        {
            try {
                // If the executable is missing or its version string cannot be parsed, this
                // throws. The catch then skips the update, and finally still runs.
                Version versBefore = Version.Parse(FileVersionInfo.GetVersionInfo(Path.Combine(CurDir, "mpAutoUpdater.exe")).FileVersion);
                if (Directory.Exists(Path.Combine(CurDir, "Temp"))) {
                    // Matching on the file name is case-sensitive, and subfolders of Temp are not
                    // searched.
                    List<string> files = Directory.GetFiles(Path.Combine(CurDir, "Temp"), "*.mpif", SearchOption.TopDirectoryOnly).Where(file => new FileInfo(file).Name.Contains("AutoUpdater")).ToList();
                    if (files.Any()) {
                        if (InstallFunctionsNoCatch(files)) {
                            Version versAfter = Version.Parse(FileVersionInfo.GetVersionInfo(Path.Combine(CurDir, "mpAutoUpdater.exe")).FileVersion);
                            // Temp is deleted and the empty updMsg.txt marker is created only when
                            // the version actually rose. Otherwise the archives stay in place.
                            if (versAfter > versBefore) {
                                File.Create(Path.Combine(CurDir, "updMsg.txt")).Dispose();
                                Directory.Delete(Path.Combine(CurDir, "Temp"), true);
                            }
                        }
                    }
                }
            } catch (Exception) {
            } finally {
                StartUpdater();
            }
        }

        /// <summary>
        ///     Starts the updater.
        /// </summary>
        private static void StartUpdater()
        {
            // The executable is started without arguments, and nothing is started if it is absent.
            if (File.Exists(Path.Combine(CurDir, "mpAutoUpdater.exe")))
            {
                Process proc = new Process
                {
                    StartInfo = { FileName = Path.Combine(CurDir, "mpAutoUpdater.exe") }
                };
                proc.Start();
            }
        }

        /// <summary>
        /// Installs the functions no catch.
        /// </summary>
        /// <param name="files">The files.</param>
        /// <returns></returns>
        public static bool InstallFunctionsNoCatch(IEnumerable<string> files)
        {
            try
            {
                // Archives are extracted in order, so a later archive overwrites files from an
                // earlier one. An empty list returns true without doing anything.
                foreach (string file in files)
                {
                    // ReSharper disable once AssignNullToNotNullAttribute
                    using (ZipArchive zipArc = ZipFile.OpenRead(file))
                        // Extract to Application dir, replace if exists
                        ExtractToDirectory(zipArc, CurDir, overwrite: true);
                }
                return true;
            }
            catch (Exception)
            {
                // Files extracted before the failure are left in place.
                return false;
            }
        }

        /// <summary>
        /// Extracts to directory.
        /// </summary>
        /// <param name="archive">The archive.</param>
        /// <param name="destinationDirectoryName">Name of the destination directory.</param>
        /// <param name="overwrite">if set to <c>true</c> [overwrite].</param>
        public static void ExtractToDirectory(ZipArchive archive, string destinationDirectoryName, bool overwrite)
        {
            if (!overwrite)
            {
                // This path throws if a target file already exists.
                archive.ExtractToDirectory(destinationDirectoryName);
                return;
            }
            // The trailing backslash keeps a root of C:\App from matching a sibling folder such as
            // C:\AppX.
            string destinationRoot = Path.GetFullPath(destinationDirectoryName.TrimEnd('\\') + "\\");
            foreach (ZipArchiveEntry file in archive.Entries)
            {
                string completeFileName = destinationDirectoryName.TrimEnd('\\') + "\\" + file.FullName.Replace('/', '\\');
                // An entry that resolves outside the root throws, which stops the remaining
                // entries. Entries already written stay.
                if (!Path.GetFullPath(completeFileName).StartsWith(destinationRoot, StringComparison.OrdinalIgnoreCase))
                    throw new IOException("Archive entry '" + file.FullName + "' lies outside the destination directory.");
                // Entries whose FullName ends in '/' have an empty Name and are treated as
                // directories.
                if (file.Name == "")
                {// Assuming Empty for Directory
                    Directory.CreateDirectory(Path.GetDirectoryName(completeFileName));
                    continue;
                }
                string fileDir = destinationDirectoryName;
                // Each parent segment is created in turn. For "a/b/c.txt" this creates dest\a and
                // then dest\a\b.
                for (int idx = 0; idx < file.FullName.Replace('/', '\\').Split('\\').Length - 1; idx++)
                {
                    string dir = file.FullName.Replace('/', '\\').Split('\\')[idx];
                    fileDir = fileDir + "\\" + dir;
                    if (!Directory.Exists(fileDir)) Directory.CreateDirectory(fileDir);
                }
                file.ExtractToFile(completeFileName, true);
            }
        }

        public static string AssemblyDirectory
        {
            get
            {
                // CodeBase is a URI. Its escaped path is decoded, for example %20 becomes a space,
                // before the containing directory is taken.
                string codeBase = typeof(Program).Assembly.CodeBase;
                UriBuilder uri = new UriBuilder(codeBase);
                string path = Uri.UnescapeDataString(uri.Path);
                return Path.GetDirectoryName(path);
            }
        }
    }
}
