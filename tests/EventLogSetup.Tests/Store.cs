using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace EventLogSetup.Tests
{
    /// <summary>
    /// A temporary folder that holds Mono's event log, registry and %appdata% for one test,
    /// and runs EventLogSetup.exe under mono against it.
    /// </summary>
    public sealed class Store : IDisposable
    {
        /// <summary>
        /// A new Guid per Store keeps each test's event log, registry and appdata apart.
        /// </summary>
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "EventLogSetup.Tests." + Guid.NewGuid().ToString("N"));

        public string EventLogDir { get { return Path.Combine(Dir, "eventlog"); } }

        public string AppDataDir { get { return Path.Combine(Dir, "appdata"); } }

        public string RegistryDir;

        public Store()
        {
            RegistryDir = Path.Combine(Dir, "registry");
            Directory.CreateDirectory(Dir);
        }

        /// <summary>
        /// Run the exe as users run it; returns its exit code, its output in sOutput.
        /// </summary>
        public int Run(out string sOutput, params string[] args)
        {
            string sExe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "EventLogSetup.exe");
            // Each argument is quoted so that one with spaces, or an empty one as in CreateEx,
            // reaches the exe as a single argument.
            ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + sExe + "\" " + string.Join(" ", args.Select(a => "\"" + a + "\"")));
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            info.EnvironmentVariables["MONO_EVENTLOG_TYPE"] = "local:" + EventLogDir;
            info.EnvironmentVariables["MONO_REGISTRY_PATH"] = RegistryDir;
            // MONO_IOMAP=all makes Mono match paths regardless of case, so a log named "testlog"
            // finds the folder TestLog.
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            info.EnvironmentVariables["appdata"] = AppDataDir;

            using (Process process = Process.Start(info))
            {
                // Output is read to the end before waiting, so the child cannot block on a full
                // output pipe while this waits for it to exit.
                sOutput = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        public int Run(params string[] args)
        {
            string sOutput;
            return Run(out sOutput, args);
        }

        public bool Registered(string sLogName, string sSource)
        {
            // Mono's file event log keeps a source as a folder under its log's folder.
            return Directory.Exists(Path.Combine(EventLogDir, sLogName, sSource));
        }

        /// <summary>
        /// The texts of the entries in a log, as Mono's file event log stores them.
        /// </summary>
        public string[] Entries(string sLogName)
        {
            return Directory.GetFiles(Path.Combine(EventLogDir, sLogName), "*.log").Select(File.ReadAllText).ToArray();
        }

        public void Dispose()
        {
            // Removes the whole temporary folder; a RegistryDir set outside Dir, as in LogTests,
            // is left in place.
            Directory.Delete(Dir, true);
        }
    }
}
