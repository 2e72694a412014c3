/*
 * Each test opens a Store, runs EventLogSetup.exe with command-line arguments through Store.Run,
 * and checks the result in Mono's file event log inside the Store's temporary folder.
 * Store.Registered looks for a source's folder under its log's folder, and Store.Entries reads the
 * entries of a log. Commands run one after another in the same Store, so each later step sees what
 * the earlier ones registered or deleted. Exit codes are asserted as 0 for success, 255 for a
 * failed command and 1 for no command at all.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace EventLogSetup.Tests
{
    /// <summary>
    /// One test a command, through EventLogSetup.exe under mono. Mono's file event log cannot
    /// set a log's maximum size, so the create commands exit non-zero after registering their
    /// sources: these tests check what was registered, and that exit code only where it tells a
    /// failure that the host's limit does not cause.
    /// </summary>
    public class CommandTests
    {
        /// <summary>
        /// Each row pairs a create command with its delete command, the log both act on and every
        /// source the create is expected to register, so delete is checked against exactly what
        /// create left behind.
        /// </summary>
        [Theory]
        [InlineData("CreateHPCMSources", "DeleteHPCMSources", "IXVEVO Connection Manager", new[] { "HPConnectionManager", "hpMobile",
            "DBUpdate", "HPCMCustomerFeedback", "hpCMSrv", "hpCMSetup", "hpCMSetupMFC", "HPCMDelayStart" })]
        [InlineData("CreateHotkeySources", "DeleteHotkeySources", "IXVEVO HotKey Support", new[] { "hpHotkeyMonitor", "GenericVideoRotation",
            "HPHKSInstallHelper", "QlbController", "HPSysInfo", "HPCustomControls", "CaslHotKey" })]
        public void CreateAndDeleteTheProductSources(string sCreate, string sDelete, string sLogName, string[] sources)
        {
            using (Store store = new Store())
            {
                // Passing the source name as the assertion message makes a failing row name the
                // source that was not registered.
                store.Run(sCreate);
                Assert.All(sources, s => Assert.True(store.Registered(sLogName, s), s));

                // Deleting must succeed outright and leave none of the row's sources behind.
                Assert.Equal(0, store.Run(sDelete));
                Assert.All(sources, s => Assert.False(store.Registered(sLogName, s), s));
            }
        }

        [Fact]
        public void CreateDeletesASourceNamedLikeTheLogUnderAnotherLog()
        {
            using (Store store = new Store())
            {
                // A source named TestLog is first registered under OtherLog, so the next step
                // meets a log name already used as a source elsewhere.
                store.Run("Create", "TestLog", "OtherLog");
                Assert.True(store.Registered("OtherLog", "TestLog"));

                store.Run("Create", "TestSource", "TestLog");
                Assert.True(store.Registered("TestLog", "TestSource"));
                // Creating the log TestLog has removed the same-named source from OtherLog.
                Assert.False(store.Registered("OtherLog", "TestLog"));
            }
        }

        [Fact]
        public void CreateExRegistersEachSource()
        {
            using (Store store = new Store())
            {
                // CreateEx takes the log name first and then any number of sources, all registered
                // under that one log.
                store.Run("CreateEx", "TestLog", "Source1", "Source2", "Source3");
                Assert.True(store.Registered("TestLog", "Source1"));
                Assert.True(store.Registered("TestLog", "Source2"));
                Assert.True(store.Registered("TestLog", "Source3"));

                // Named in another case, the log is found but its size is not set: only the empty source fails.
                Assert.Equal(255, store.Run("CreateEx", "testlog", "", "Source4"));
                // Source4 lands in the existing TestLog folder rather than a new testlog one, so
                // the log name was matched regardless of case.
                Assert.True(store.Registered("TestLog", "Source4"));
            }
        }

        [Fact]
        public void ReadSourceRegistersTheFileAndDeletesIt()
        {
            using (Store store = new Store())
            {
                string sFile = Path.Combine(store.Dir, "EventSource.xml");
                // The hyphen in an element name becomes a space in the log name, as the checks on
                // "Test Log" and "Other Log" below show.
                File.WriteAllText(sFile, "<Source>\n  <Test-Log>SourceA</Test-Log>\n  <Other-Log>SourceB</Other-Log>\n</Source>\n");

                store.Run("ReadSource", sFile);
                Assert.True(store.Registered("Test Log", "SourceA"));
                Assert.True(store.Registered("Other Log", "SourceB"));
                // ReadSource removes the file once it has read it.
                Assert.False(File.Exists(sFile));

                // "Other Logs" shares its first eight characters with "Other Log", so SourceC fails.
                File.WriteAllText(sFile, "<Source>\n  <Other-Logs>SourceC</Other-Logs>\n</Source>\n");
                Assert.Equal(255, store.Run("ReadSource", sFile));
                Assert.False(store.Registered("Other Logs", "SourceC"));
            }
        }

        [Fact]
        public void WritePutsTheEntryIntoTheSourcesLog()
        {
            using (Store store = new Store())
            {
                store.Run("Create", "TestSource", "TestLog");

                Assert.Equal(0, store.Run("Write", "TestSource", "The event log entry"));
                // Without a message, Write falls back to the text "Writing to event log.", which
                // the assertions below look for.
                Assert.Equal(0, store.Run("Write", "TestSource"));

                string[] entries = store.Entries("TestLog");
                // Two Write calls give exactly two entry files, each recording TestSource as its
                // source.
                Assert.Equal(2, entries.Length);
                Assert.All(entries, e => Assert.Contains("Source: TestSource", e));
                Assert.Contains(entries, e => e.Contains("The event log entry"));
                Assert.Contains(entries, e => e.Contains("Writing to event log."));
            }
        }

        [Fact]
        public void DeleteRemovesOnlyThatSource()
        {
            using (Store store = new Store())
            {
                store.Run("CreateEx", "TestLog", "Source1", "Source2");

                Assert.Equal(0, store.Run("Delete", "Source1"));
                Assert.False(store.Registered("TestLog", "Source1"));
                Assert.True(store.Registered("TestLog", "Source2"));

                // The same delete fails the second time because Source1 is no longer registered.
                Assert.Equal(255, store.Run("Delete", "Source1"));
            }
        }

        [Fact]
        public void UsageForNoOrAnIncompleteCommand()
        {
            using (Store store = new Store())
            {
                string sOutput;
                // No arguments at all exits with 1 and prints the usage text.
                Assert.Equal(1, store.Run(out sOutput));
                Assert.Contains("USAGE: EventLogSetup", sOutput);

                // Create with only a source is incomplete: it exits with 255 and still prints the
                // usage text.
                Assert.Equal(255, store.Run(out sOutput, "Create", "OnlyASource"));
                Assert.Contains("USAGE: EventLogSetup", sOutput);
            }
        }
    }
}
