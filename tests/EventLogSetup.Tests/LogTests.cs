/*
 * Tests that run the exe read its log file, hpqlog/EventLogSetup.log under the Store's appdata
 * folder, after writing policy values into a machine registry key that this process and the exe
 * share. The other tests build an hpLog in this process with one listener and check what that
 * listener puts out. The constructor clears the policy key before every test, so one test's policy
 * never carries into the next. Deleting an unknown source serves as a repeatable way to make the
 * exe log one Error line.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Xunit;

namespace EventLogSetup.Tests
{
    /// <summary>
    /// The program's own log (Global.log) with its policies, and hpLog's listeners. Mono reads
    /// MONO_REGISTRY_PATH once, at the process's first registry access, so this process points it at
    /// one folder before that and hands the same folder to the exe; the tests of a class run one
    /// after another.
    /// </summary>
    public class LogTests
    {
        /// <summary>
        /// The exe reads its MinLogLevel and MaxLogSize policies from this key under
        /// HKEY_LOCAL_MACHINE.
        /// </summary>
        private const string PolicyKey = "Software\\Policies\\IXVEVO\\IXVEVO Connection Manager";

        /// <summary>
        /// One fixed folder rather than a per-test one, so this process and every exe it starts see
        /// the same registry.
        /// </summary>
        private static readonly string RegistryDir = Path.Combine(Path.GetTempPath(), "EventLogSetup.Tests.registry");

        /// <summary>
        /// A static constructor runs before any instance is made, so the variable is set before the
        /// first registry access in the instance constructor.
        /// </summary>
        static LogTests()
        {
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", RegistryDir);
        }

        public LogTests()
        {
            // Passing false means a key that does not exist yet is not an error.
            Registry.LocalMachine.DeleteSubKeyTree(PolicyKey, false);
        }

        private static void SetPolicy(string sName, object value)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(PolicyKey))
            {
                key.SetValue(sName, value);
            }
        }

        private static string LogPath(Store store, string sFileName)
        {
            return Path.Combine(store.AppDataDir, "hpqlog", sFileName);
        }

        private static Store NewStore()
        {
            Store store = new Store();
            // Replaces the Store's own registry folder with the shared one, so the exe sees the
            // policies SetPolicy wrote.
            store.RegistryDir = RegistryDir;
            return store;
        }

        [Fact]
        public void DeleteOfAnUnknownSourceLogsTheErrorFromMain()
        {
            using (Store store = NewStore())
            {
                store.Run("Delete", "NoSuchSource");

                // Single also asserts that exactly one line was logged.
                string sLine = File.ReadAllLines(LogPath(store, "EventLogSetup.log")).Single();
                // Fields are separated by '|', with the level padded to eleven characters ("Error"
                // plus six spaces, as long as "Information"); "Main" is the method that called
                // hpLog.WriteLine.
                Assert.Contains("|Error      |Main|", sLine);
                Assert.Contains("NoSuchSource", sLine);
            }
        }

        [Fact]
        public void MinLogLevelKeepsLowerLinesOut()
        {
            SetPolicy("MinLogLevel", "Critical");
            using (Store store = NewStore())
            {
                store.Run("Delete", "NoSuchSource");

                // The Error line is filtered out, so the log file is never created.
                Assert.False(File.Exists(LogPath(store, "EventLogSetup.log")));
            }
        }

        [Fact]
        public void MaxLogSizeMovesTheLogToTheNextNumberThenReusesTheOldest()
        {
            // The log prefilled with 2000 characters is over this limit, so the next write first
            // moves it aside.
            SetPolicy("MaxLogSize", 1);
            using (Store store = NewStore())
            {
                string sLog = LogPath(store, "EventLogSetup.log");
                string sFull = new string('x', 2000);
                Directory.CreateDirectory(Path.GetDirectoryName(sLog));

                File.WriteAllText(sLog, sFull);
                store.Run("Delete", "NoSuchSource");
                // The full old content has moved to the first numbered file, and the new line
                // starts a fresh log.
                Assert.Equal(sFull, File.ReadAllText(LogPath(store, "EventLogSetup_0001.log")));
                Assert.Contains("NoSuchSource", File.ReadAllText(sLog));

                File.WriteAllText(sLog, sFull);
                store.Run("Delete", "NoSuchSource");
                // The next rotation takes the next free number, 0002.
                Assert.Equal(sFull, File.ReadAllText(LogPath(store, "EventLogSetup_0002.log")));

                // Fills numbers 0001 to 0009, with 0005 dated 30 days back and the rest 1 to 9
                // days back, so 0005 is the oldest.
                for (int i = 1; i <= 9; i++)
                {
                    string sNumbered = LogPath(store, "EventLogSetup_000" + i + ".log");
                    File.WriteAllText(sNumbered, "old");
                    File.SetLastWriteTime(sNumbered, DateTime.Now.AddDays(i == 5 ? -30 : -i));
                }
                File.WriteAllText(sLog, sFull);
                store.Run("Delete", "NoSuchSource");
                // With all nine numbers taken, rotation reuses the oldest file, 0005, instead of
                // creating 0010.
                Assert.Equal(sFull, File.ReadAllText(LogPath(store, "EventLogSetup_0005.log")));
                Assert.Equal("old", File.ReadAllText(LogPath(store, "EventLogSetup_0009.log")));
                Assert.False(File.Exists(LogPath(store, "EventLogSetup_0010.log")));
            }
        }

        [Fact]
        public void EventListenerWritesWarningAndAboveAsTheirEntryTypes()
        {
            using (Store store = new Store())
            {
                // Points this process's EventLog calls at the Store's folder; it must be set
                // before CreateEventSource so the source is registered there.
                Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + store.EventLogDir);
                EventLog.CreateEventSource("TestSource", "TestLog");

                hpLog log = new hpLog();
                log.Listeners.Add(new LogListenerEvent(Level.Warning, "TestSource", "EventLogSetup.Tests", "MinLogLevel"));
                log.WriteLine(Level.Warning, "Warning line");
                log.WriteLine(Level.Critical, "Critical line");
                // Information is below the listener's Warning threshold, which leaves two entries.
                log.WriteLine(Level.Information, "Information line");

                EventLogEntry[] entries = new EventLog("TestLog").Entries.Cast<EventLogEntry>().ToArray();
                Assert.Equal(2, entries.Length);
                Assert.Equal(EventLogEntryType.Warning, entries.Single(e => e.Message.EndsWith("Warning line")).EntryType);
                // A Critical line is written with the Error entry type; EndsWith is used because
                // the listener puts other fields before the text.
                Assert.Equal(EventLogEntryType.Error, entries.Single(e => e.Message.EndsWith("Critical line")).EntryType);
            }
        }

        [Fact]
        public void TraceListenerReceivesTheLine()
        {
            StringWriter writer = new StringWriter();
            TextWriterTraceListener listener = new TextWriterTraceListener(writer);
            // Trace.Listeners is shared by the whole process, so the capturing listener is removed
            // in finally even if the write throws.
            Trace.Listeners.Add(listener);
            try
            {
                hpLog log = new hpLog();
                log.Listeners.Add(new LogListenerTrace(Level.Information));
                log.WriteLine(Level.Information, "Trace line");
            }
            finally
            {
                Trace.Listeners.Remove(listener);
            }

            // The caller field holds the test method's name because hpLog takes the name from the
            // frame just above WriteLine.
            Assert.Contains("|Information|TraceListenerReceivesTheLine|Trace line", writer.ToString());
        }
    }
}
