// Stand-in for mpAutoUpdater.exe, the application's updater, which can't be had here: its version
// is set when it is built (-p:Version=2.0.0); when started, it appends that file version as one
// line to started.log beside its exe, and ends.
using System;
using System.Diagnostics;
using System.IO;

namespace mpAutoUpdater
{
    class Program
    {
        static void Main()
        {
            string exe = typeof(Program).Assembly.Location;
            File.AppendAllText(Path.Combine(Path.GetDirectoryName(exe), "started.log"), FileVersionInfo.GetVersionInfo(exe).FileVersion + Environment.NewLine);
        }
    }
}
