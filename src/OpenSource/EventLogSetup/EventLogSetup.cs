/*
 * Registers, removes and tests Windows event log sources from the command line, then exits with a
 * status code. Main picks a command from the first argument, compared case-insensitively. The
 * command runs one of two built-in source lists, a single source, several sources for one log, an
 * XML file of log and source names, a test entry or a single deletion. Each creation clears the
 * log name with CheckLogNameEntry and then calls CreateEventSourceEx per source, summing their 0
 * or -1 results into the exit code. Errors go to the shared file log in Global, and a bad or
 * missing command prints usage, opening a console window when none exists.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;   
using Microsoft.Win32;
using System.Xml;
using System.Threading;
using System.Security.Principal;

namespace EventLogSetup
{
    static class EventLogSetup
    {
        [DllImport("kernel32.dll")]
        static extern bool AttachConsole(int dwProcessId);

        [DllImport("kernel32", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool AllocConsole();

        [DllImport("kernel32", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool FreeConsole();

        /// <summary>
        /// -1 is the Win32 value that asks AttachConsole for the console of the parent process.
        /// </summary>
        private const int ATTACH_PARENT_PROCESS = -1;

        /// <summary>
        /// Log names used by the two built-in create commands; the matching delete commands name
        /// only sources, so they need no log name.
        /// </summary>
        private const string HPCMLogName  = "IXVEVO Connection Manager";  // key
        private const string HPHKSLogName = "IXVEVO HotKey Support";  // key

        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
		    // Exit code: 0 on success, and each failed source adds -1, so three failures in one
		    // list give -3. Usage problems give 1 or -1, and any exception reaching the outer
		    // catch gives -1.
		    int iRetVal = 0;

            string[] sCmdLine;
            // GetCommandLineArgs puts the program path at index 0, so the command is at index 1
            // and its arguments start at index 2.
            sCmdLine = Environment.GetCommandLineArgs();

            string sLogName = string.Empty;
            string sLogSource = string.Empty;

            try
            {
                if (sCmdLine.Length > 1 && sCmdLine[1].ToLowerInvariant() == "createhpcmsources")
                {
                    try
                    {
                        // The log name is cleared once before the sources are created; an
                        // exception here skips all of them and sets the exit code to -1.
                        CheckLogNameEntry(HPCMLogName);
                        // CreateEventSourceEx catches its own errors and returns 0 or -1, so every
                        // source in the list is attempted and the sum counts failures, e.g. two
                        // failures give -2.
                        iRetVal = CreateEventSourceEx("HPConnectionManager", HPCMLogName);
                        iRetVal += CreateEventSourceEx("hpMobile", HPCMLogName);
                        iRetVal += CreateEventSourceEx("DBUpdate", HPCMLogName);
                        iRetVal += CreateEventSourceEx("HPCMCustomerFeedback", HPCMLogName);
                        iRetVal += CreateEventSourceEx("hpCMSrv", HPCMLogName);
                        iRetVal += CreateEventSourceEx("hpCMSetup", HPCMLogName);
                        iRetVal += CreateEventSourceEx("hpCMSetupMFC", HPCMLogName);
                        iRetVal += CreateEventSourceEx("HPCMDelayStart", HPCMLogName);
                    }
                    catch (Exception exc)
                    {
                        Global.log.WriteLine(Level.Error, exc.Message);
                        iRetVal = -1;
                    }
                }
                else if (sCmdLine.Length > 1 && sCmdLine[1].ToLowerInvariant() == "readsource")
                {
                    // With no file argument, null makes ReadEventSource use EventSource.xml in the
                    // Windows folder. ReadEventSource has no catch of its own, so its exceptions
                    // reach the outer catch and exit with -1.
                    if ( sCmdLine.Length > 2 && sCmdLine[2].Length > 0)
                    {
                        iRetVal = ReadEventSource( sCmdLine[2]);
                    }
                    else
                    {
                        iRetVal = ReadEventSource(null);
                    }
                }
                else if (sCmdLine.Length > 1 && sCmdLine[1].ToLowerInvariant() == "deletehpcmsources")
                {
                    try
                    {
                        // Sources are removed without naming a log, and a source that is already
                        // absent counts as success.
                        iRetVal = DeleteEventSourceEx("HPConnectionManager");
                        iRetVal += DeleteEventSourceEx("hpMobile");
                        iRetVal += DeleteEventSourceEx("DBUpdate");
                        iRetVal += DeleteEventSourceEx("HPCMCustomerFeedback");
                        iRetVal += DeleteEventSourceEx("hpCMSrv");
                        iRetVal += DeleteEventSourceEx("hpCMSetup");
                        iRetVal += DeleteEventSourceEx("hpCMSetupMFC");
                        iRetVal += DeleteEventSourceEx("HPCMDelayStart");
                    }
                    catch (Exception exc)
                    {
                        Global.log.WriteLine(Level.Error, exc.Message);
                        iRetVal = -1;
                    }
                }
                else if (sCmdLine.Length > 1 && sCmdLine[1].ToLowerInvariant() == "createhotkeysources")
                {
                    try
                    {
                        CheckLogNameEntry(HPHKSLogName);
                        iRetVal = CreateEventSourceEx("hpHotkeyMonitor", HPHKSLogName);
                        iRetVal += CreateEventSourceEx("GenericVideoRotation", HPHKSLogName);
                        iRetVal += CreateEventSourceEx("HPHKSInstallHelper", HPHKSLogName);
                        iRetVal += CreateEventSourceEx("QlbController", HPHKSLogName);
                        iRetVal += CreateEventSourceEx("HPSysInfo", HPHKSLogName);
                        iRetVal += CreateEventSourceEx("HPCustomControls", HPHKSLogName);
                        iRetVal += CreateEventSourceEx("CaslHotKey", HPHKSLogName);
                    }
                    catch (Exception exc)
                    {
                        Global.log.WriteLine(Level.Error, exc.Message);
                        iRetVal = -1;
                    }

                }
                else if (sCmdLine.Length > 1 && sCmdLine[1].ToLowerInvariant() == "deletehotkeysources")
                {
                    try
                    {
                        iRetVal = DeleteEventSourceEx("hpHotkeyMonitor");
                        iRetVal += DeleteEventSourceEx("GenericVideoRotation");
                        iRetVal += DeleteEventSourceEx("HPHKSInstallHelper");
                        iRetVal += DeleteEventSourceEx("QlbController");
                        iRetVal += DeleteEventSourceEx("HPSysInfo");
                        iRetVal += DeleteEventSourceEx("HPCustomControls");
                        iRetVal += DeleteEventSourceEx("CaslHotKey");
                    }
                    catch (Exception exc)
                    {
                        Global.log.WriteLine(Level.Error, exc.Message);
                        iRetVal = -1;
                    }

                }
                else if (sCmdLine.Length > 1 && sCmdLine[1].ToLowerInvariant() == "create")
                {
                    try
                    {
                        // Expects "create <source> <log>": the log name must be present and
                        // non-empty, and the source comes first, the reverse of createex.
                        if (sCmdLine.Length > 3 && sCmdLine[3].Length > 0)
                        {
                            sLogName = sCmdLine[3];
                            sLogSource = sCmdLine[2];
                            CheckLogNameEntry(sLogName);
                            iRetVal = CreateEventSourceEx(sLogSource, sLogName);
                        }
                        else
                        {
                            iRetVal = -1;
                            DisplayUsage();
                        }
                    }
                    catch (Exception exc)
                    {
                        Global.log.WriteLine(Level.Error, exc.Message);
                        iRetVal = -1;
                    }
                }
                else if (sCmdLine.Length > 1 && sCmdLine[1].ToLowerInvariant() == "createex")
                {
                    try
                    {
                        // Expects "createex <log> <source>...": Length > 3 ensures at least one
                        // source follows the log name. iRetVal is still 0 from its declaration
                        // when the loop starts adding each result.
                        if (sCmdLine.Length > 3 && sCmdLine[2].Length > 0)
                        {
                            sLogName = sCmdLine[2];
                            CheckLogNameEntry(sLogName);

                            for (int i = 3; i < sCmdLine.Length; i++)
                            {
                                sLogSource = sCmdLine[i];
                                iRetVal += CreateEventSourceEx(sLogSource, sLogName);
                            }
                        }
                        else
                        {
                            iRetVal = -1;
                            DisplayUsage();
                        }
                    }
                    catch (Exception exc)
                    {
                        Global.log.WriteLine(Level.Error, exc.Message);
                        iRetVal = -1;
                    }
                }
                else if (sCmdLine.Length > 1 && sCmdLine[1].ToLowerInvariant() == "write")
                {
                    EventLogEntryType entryType = EventLogEntryType.Information;
                    if (sCmdLine[1].ToLowerInvariant().Contains("warn"))
                    {
                        entryType = EventLogEntryType.Warning;
                    }
                    else if (sCmdLine[1].ToLowerInvariant().Contains("error"))
                    {
                        entryType = EventLogEntryType.Error;
                    }

                    // The entry goes through an EventLog whose Source is set from the second
                    // argument. The message is the third argument, or a fixed text when that is
                    // missing.
                    if (sCmdLine.Length > 2 && sCmdLine[2] != null && sCmdLine[2].Length > 0)
                    {
                        sLogSource = sCmdLine[2];
                        EventLog log = new EventLog();
                        log.Source = sLogSource;

                        if (sCmdLine.Length > 3 && sCmdLine[3] != null && sCmdLine[3].Length > 0)
                        {
                            log.WriteEntry(sCmdLine[3], entryType);
                        }
                        else
                        {
                            log.WriteEntry("Writing to event log.", EventLogEntryType.Information);
                        }
                    }
                    else
                    {
                        // A missing source gives exit code 1 here, while the create commands use
                        // -1 for their usage errors.
                        iRetVal = 1;
                        DisplayUsage();
                    }
                }
                else if (sCmdLine.Length > 1 && sCmdLine[1].ToLowerInvariant() == "delete")
                {
                    if (sCmdLine.Length > 2 && sCmdLine[2] != null && sCmdLine[2].Length > 0)
                    {
                        sLogSource = sCmdLine[2];
                        // This calls the library directly rather than DeleteEventSourceEx, so an
                        // unknown source throws, and the outer catch exits with -1.
                        EventLog.DeleteEventSource(sLogSource);
                    }
                    else
                    {
                        iRetVal = 1;
                        DisplayUsage();
                    }
                }
                else
                {
                    iRetVal = 1;
                    DisplayUsage();

                }

                // Exit is called inside the try so the process status carries the summed result;
                // on an exception the catch below exits with -1 instead.
                Environment.Exit(iRetVal);

            }
            catch (Exception exc)
            {
                Global.log.WriteLine(Level.Error, exc.Message);
                iRetVal = -1;
                Environment.Exit(iRetVal);
            }
        }


        /// <summary>
        /// Ensures sEventSource is registered under sLogName, returning 0, or logs the error and
        /// returns -1 without throwing. The log names are compared case-insensitively, so a source
        /// already in "Test Log" is kept when "test log" is requested. A source registered in any
        /// other log is deleted and created again, since a source maps to exactly one log.
        /// </summary>
        private static int CreateEventSourceEx(string sEventSource, string sLogName)
        {
            int iRetVal = 0;

            try
            {
                if (EventLog.SourceExists(sEventSource))
                {
                    if (EventLog.LogNameFromSourceName(sEventSource, ".").ToLowerInvariant() == sLogName.ToLowerInvariant())
                    {
                        // source already has this log name.  no need to update it.
                    }
                    else
                    {
                        // have to delete the source and recreate it due to event server limitations
                        EventLog.DeleteEventSource(sEventSource);
                        System.Threading.Thread.Sleep(500);
                        EventLog.CreateEventSource(sEventSource, sLogName);
                    }
                }
                else
                {
                    EventLog.CreateEventSource(sEventSource, sLogName);
                }

                // After registration the log's limit is set to 4096 KB. This comparison is
                // case-sensitive, so a log name given in a different case from the stored one is
                // not matched and keeps its current limit.
                foreach (EventLog log in EventLog.GetEventLogs())
                {
                    if (log.Log == sLogName)
                    {
                        log.MaximumKilobytes = 4096;
                        break;
                    }
                }

            }
            catch (Exception exc)
            {
                Global.log.WriteLine(Level.Error, exc.Message);
                iRetVal = -1;  // fail for now.

            }

            return iRetVal;
        }
        /// <summary>
        /// Removes the source when present. Returns 0 also when the source was absent, and -1 after
        /// logging when deletion throws.
        /// </summary>
        private static int DeleteEventSourceEx(string sEventSource)
        {
            int iRetVal = 0;

            try
            {
                if (EventLog.SourceExists(sEventSource))
                {
                    EventLog.DeleteEventSource(sEventSource);
                }
                else
                {
                    // do nothing, will fail if the log name doesn't match when using create
                }
            }
            catch (Exception exc)
            {
                Global.log.WriteLine(Level.Error, exc.Message);
                iRetVal = -1;
            }

            return iRetVal;
        }
        /// <summary>
        /// Reading Console.Title throws when the process has no console, so a successful read means
        /// one is attached.
        /// </summary>
        static bool HasConsole()
        {
            bool result = false;
            try
            {
                string title = Console.Title;
                result = true;
            }
            catch
            {
                // ignore: no console
            }
            return result;
        }

        /// <summary>
        /// Turns an XML element name into a log name by replacing dashes with spaces, so "My-Log"
        /// gives "My Log". An empty name or the exact, case-sensitive name "Source" gives null,
        /// which ReadEventSource treats as keeping the current log.
        /// </summary>
        public static string FormatElement(string sElement)
        {
            string sLogName = null;

            if (sElement != "" && sElement != "Source")
            {
                sLogName = sElement.Replace("-", " ");
            }

            return sLogName;
        }

        // A source named like the log but registered under another log
        //   blocks creating the log, so delete that source.
        public static void CheckLogNameEntry(string sLogName)
        {
            // LogNameFromSourceName returns an empty string when no such source exists, and
            // nothing is deleted then. A match is compared case-insensitively, so only a source
            // registered in a different log is removed.
            string sSourceLogName = EventLog.LogNameFromSourceName(sLogName, ".");

            if (!string.IsNullOrEmpty(sSourceLogName) && sSourceLogName.ToLowerInvariant() != sLogName.ToLowerInvariant())
            {
                EventLog.DeleteEventSource(sLogName);
            }
        }

        /// <summary>
        /// Read the contents in an XML file (EventSource.xml), located as 
        /// "%windir%\\EventSource.xml" by default.  Then create new event sources
        /// with the contents and delete the file.
        /// </summary>
        public static int ReadEventSource(string sXmlFile)
        {
            int iRetVal = 0;
            string sLogName = null;
            string sElement = null;
            string sXmlFilePath = null;

            if (null == sXmlFile)
            {
                // The default path is built from the windir environment variable, e.g.
                // C:\Windows\EventSource.xml.
                string sWindir = Environment.GetEnvironmentVariable("windir");
                sXmlFilePath = sWindir + @"\EventSource.xml";
            }
            else
            {
                sXmlFilePath = sXmlFile;
            }

            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.XmlResolver = null;
            // The whole document is parsed first, so a malformed file throws here, before any
            // source is created or the file is deleted.
            xmlDoc.Load(sXmlFilePath);

            XmlTextReader reader = new XmlTextReader(sXmlFilePath);
            reader.DtdProcessing = DtdProcessing.Ignore;
            // A second, streaming pass walks the nodes in order: each element other than Source
            // sets the current log name, and each text node is created as a source under the most
            // recent such log. For <My-Log><Source>AppA</Source></My-Log> this checks log "My Log"
            // and creates source AppA in it. Text that comes before any log element is ignored
            // because sLogName is still null.
            while (reader.Read())
            {
                switch (reader.NodeType)
                {
                    case XmlNodeType.Element:
                        sElement = FormatElement(reader.Name);
                        if (sElement != null)
                        {
                            sLogName = sElement;
                            CheckLogNameEntry(sLogName);
                        }
                        break;
                    case XmlNodeType.Text:
                        // Line breaks are stripped so text spread over lines becomes one source
                        // name; spaces and tabs are kept.
                        sElement = reader.Value.Replace("\r", "");
                        sElement = sElement.Replace("\n", "");

                        if (sLogName != null && sElement != null)
                        {
                            // Results are summed, so each failed source lowers the return value by
                            // one.
                            iRetVal += CreateEventSourceEx(sElement, sLogName);
                        }
                        break;
                    case XmlNodeType.EndElement:
                        break;
                }
            }

            // The reader is closed before the deletion because it holds the file open. The file is
            // deleted only after a full pass without an exception; otherwise it stays in place.
            reader.Close();

            File.Delete(sXmlFilePath);

            return iRetVal;
        }
        /// <summary>
        /// Prints the command syntax. When a console already exists it calls AttachConsole for the
        /// parent process; otherwise it opens a new console window. Only in that second case does
        /// it wait for a key before freeing the window, so the text stays readable until the user
        /// dismisses it.
        /// </summary>
        private static void DisplayUsage()
        {
            bool bAllocConsole = false;

            if (HasConsole())
            {
                AttachConsole(ATTACH_PARENT_PROCESS);
            }
            else
            {
                AllocConsole();
                bAllocConsole = true;
            }

            System.Console.WriteLine("");
            System.Console.WriteLine("USAGE: EventLogSetup [CreateHPCMSources] |");
            System.Console.WriteLine("                     [DeleteHPCMSources] |");             
            System.Console.WriteLine("                     [CreateHotkeySources] |");
            System.Console.WriteLine("                     [DeleteHotkeySources] |");
            System.Console.WriteLine("                     [Create <logsource> <logname>] |");
            System.Console.WriteLine("                     [CreateEx <logname> <logsource1> [<logsource2>] [<logsource3>] ] |");
            System.Console.WriteLine("                     [Write <logsource> <entry>] |");
            System.Console.WriteLine("                     [Delete <logsource>]");
            System.Console.WriteLine("");
            System.Console.WriteLine("EXAMPLE: EventLogSetup Create TestSource TestLog");
            System.Console.WriteLine("         EventLogSetup CreateEx TestLog TestSource1 TestSource2 TestSource...");
            System.Console.WriteLine("         EventLogSetup Write TestSource \"The event log entry\"");
            System.Console.WriteLine("         EventLogSetup Delete TestSource");
            System.Console.WriteLine("");

            if (bAllocConsole)
            {
                System.Console.ReadKey();
                FreeConsole();
            }

            return;

        }
    }
}
