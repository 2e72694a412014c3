/*
 * Provides three log sinks behind one abstract WriteLine: debugger trace output, a size-rotated
 * text file and the Windows event log. Each formats a line as timestamp|thread id|padded
 * severity|caller|message. Each takes a starting level that a machine policy value under a
 * per-listener subkey can override. The file sink caches its size limit from policy and checks it
 * after a number of writes derived from that limit, copying a full file to a numbered sibling. The
 * event sink can resize the event log its source belongs to when it is built, and both the file
 * and event sinks swallow write errors.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Resources;
using System.IO;
using Microsoft.Win32;

namespace EventLogSetup
{
    /// <summary>
    /// Log listener is the lowest thing. You don't talk to these directly. hpLog has a store of listeners and tells
    /// them when something is logged above what their log level is set to be.
    /// </summary>
    public abstract class LogListener
    {
        /// <summary>
        /// Default threshold; constructors replace it, and UpdateLogLevelFromRegistry may replace
        /// it again.
        /// </summary>
        public Level level = Level.Information;
        public abstract void WriteLine(Level severity, DateTime timeStamp, int threadId, string caller, string value);

        /// <summary>
        /// Reads a level name from the policy subkey and parses it ignoring case, so "Error" and
        /// "error" both work. When the subkey is missing the current level stays. When the subkey
        /// exists but the value is absent, not a string or not a Level name, the level falls back
        /// to Information, replacing the level the constructor passed.
        /// </summary>
        protected void UpdateLogLevelFromRegistry(string sPolicySubkeyName, string sLogLevelPolicyName)
        {
            try
            {
                // key from policy always take precedence
                RegistryKey tKey = Registry.LocalMachine.OpenSubKey("Software\\Policies\\IXVEVO\\" + sPolicySubkeyName);
                if (tKey != null)
                {
                    Object policyValue = null;
                    policyValue = tKey.GetValue(sLogLevelPolicyName);
                    if (policyValue != null && policyValue.GetType() == typeof(string))
                    {
                        level = (Level)Enum.Parse(typeof(Level), (string)policyValue, true);
                    }
                    else
                    {
                        level = Level.Information;
                    }
                }
            }
            catch
            {
                level = Level.Information;
            }
        }
    }


    /// <summary>
    /// Debugger tracing logger
    /// </summary>
    public class LogListenerTrace : LogListener
    {
        public LogListenerTrace(Level logLevel)
        {
            level = logLevel;
            // AutoFlush pushes every line to the trace listeners at once instead of buffering it.
            Trace.AutoFlush = true;
        }

        ~LogListenerTrace()
        {
        }

        public override void WriteLine(Level severity, DateTime timeStamp, int threadId, string caller, string value)
        {
            // The thread id is eight hex digits, and severity is padded to 11 characters, the
            // length of "Information", so the fields line up.
            string sOut = timeStamp.ToString("yyyy/MM/dd HH:mm:ss.fff") + "|"
                + threadId.ToString("X8") + "|"
                + severity.ToString().PadRight(11) + "|"
                + caller + "|"
                + value;
            Trace.WriteLine(sOut);
        }
    }




    /// <summary>
    /// File logger, appends log messages to a file.
    /// </summary>
    public class LogListenerFile : LogListener
    {
        private string m_sPolicySubkeyName = null;
        private string m_sLogLevelPolicyName = null;
        private string m_sLogFilePath = null;
        private string m_sFileSizePolicyName = null;
        private int   m_iLogCounter = 0;                 // counter for writing statements in the log
        private int   m_iMaxFileSize = -1;                // max file size in KB to store log messages.

        /// <summary>
        /// Reads the limit in KB on first use. -1 in the field means not yet read, so the registry
        /// is consulted once per listener.
        /// </summary>
        private int MaxFileSize
        {
            get
            {
                int iMaxFileSize = 0;

                if (m_iMaxFileSize == -1)
                {
                    GetMaxFileSize(ref iMaxFileSize);
                    m_iMaxFileSize = iMaxFileSize;
                }
                else
                {
                    iMaxFileSize = m_iMaxFileSize; 
                }

                return iMaxFileSize;
            }
        }

        public LogListenerFile(Level logLevel, string sPolicySubkeyName, string sLogLevelPolicyName, string sLogFileName) : this(logLevel, sPolicySubkeyName, sLogLevelPolicyName, sLogFileName, "MaxLogSize")
        {
        }

        public LogListenerFile(Level logLevel, string sPolicySubkeyName, string sLogLevelPolicyName, string sLogFileName, string sLogFileSizePolicyName)
        {
            level = logLevel;
            m_sPolicySubkeyName = sPolicySubkeyName;
            m_sLogLevelPolicyName = sLogLevelPolicyName;
            m_sFileSizePolicyName = sLogFileSizePolicyName;

            // key from policy always take precedence
            UpdateLogLevelFromRegistry(sPolicySubkeyName, sLogLevelPolicyName);

            // The folder is created under the roaming application-data folder. A creation failure
            // is ignored; later writes then fail silently in WriteLine.
            string sFolder = Environment.ExpandEnvironmentVariables("%appdata%\\hpqlog");
            try { System.IO.Directory.CreateDirectory(sFolder); }
            catch { ;}

            m_sLogFilePath = sFolder + "\\" + sLogFileName;
            // A rotation check runs once at construction, so a file already over the limit is
            // moved aside before the first write.
            HandleMaxFileSize();
        }

        public override void WriteLine(Level severity, DateTime timeStamp, int threadId, string caller, string value)
        {
            // With post-increment, the size is checked only once the counter exceeds ten times the
            // limit in KB, e.g. on the 10242nd write with the default 1024. A rotation resets the
            // counter; otherwise halving it to 5121 brings the next check after about 5120 more
            // writes.
            if (m_iLogCounter++ > (MaxFileSize * 10))
            {
                if (HandleMaxFileSize()) { m_iLogCounter = 0; }
                else { m_iLogCounter /= 2; }
            }

            string sOut = timeStamp.ToString("yyyy/MM/dd HH:mm:ss.fff") + "|" +
                threadId.ToString("X8") + "|" +
                severity.ToString().PadRight(11) + "|" +
                caller + "|" +
                value;
            try
            {
                // output to a file.
                using (System.IO.StreamWriter w = System.IO.File.AppendText(m_sLogFilePath))
                {
                    w.WriteLine(sOut);
                }

            }
            catch { ;}
        }


        /// <summary>
        /// Moves the log aside when it exceeds MaxFileSize KB and returns true only then. The copy
        /// takes the base name plus _ and the next four-digit number, so with
        /// EventLogSetup_0001.log and EventLogSetup_0003.log present it goes to
        /// EventLogSetup_0004.log. Once the next number would reach 10, the oldest numbered file by
        /// last write time is overwritten instead, so this code creates only numbers 0001 to 0009.
        /// A limit of 0 or less skips rotation, and any error is swallowed with false returned.
        /// </summary>
        private bool HandleMaxFileSize()
        {
            bool bFileSplit = false;

            try
            {
                if (File.Exists(m_sLogFilePath))
                {
                    string sNewLogFilePath = string.Empty;

                    FileInfo Info = new FileInfo(m_sLogFilePath);

                    char[] trimChars = { '0', '1', '2', '3', '4', '5', '6', '7', '8', '9' };

                    // see if the file exceeds the max size.
                    if ((MaxFileSize > 0) && (Info.Length > (MaxFileSize * 1024)))
                    {

                        string[] sOtherLogs = Directory.GetFiles(Info.DirectoryName, Path.GetFileNameWithoutExtension(m_sLogFilePath) + "_*.log");
                        int iMaxLogNumber = 0;

                        foreach (string sElem in sOtherLogs)
                        {
                            string sFileName = Path.GetFileName(sElem);
                            // The number is read from the first digit in the file name onward;
                            // names whose digits cannot convert to a 16-bit integer are skipped.
                            int iStart = sFileName.IndexOfAny(trimChars, 0);
                            if (iStart > 0)
                            {
                                string sNum = sFileName.Remove(0, iStart);
                                sNum = sNum.Replace(".log", "");

                                try
                                {
                                    int iTrimmed = Convert.ToInt16(sNum);

                                    if (iTrimmed > iMaxLogNumber)
                                    {
                                        iMaxLogNumber = iTrimmed;
                                    }
                                }
                                catch (Exception exc)

                                {
                                    ;
                                }
                            }
                        }

                        iMaxLogNumber++;  // increment by 1 for the next file in the sequence.

                        string sLogNumber = null;

                        if (iMaxLogNumber < 10)
                        {
                            sLogNumber = "000" + iMaxLogNumber.ToString();
                            sNewLogFilePath = Info.DirectoryName + "\\" + Path.GetFileNameWithoutExtension(m_sLogFilePath) + "_" + sLogNumber + ".log";
                        }
                        else
                        {
                            //
                            // out of numbered logs: reuse the oldest one
                            //
                            DateTime dtFileDate = File.GetLastWriteTime(sOtherLogs[0]);
                            string oldestFile = sOtherLogs[0];

                            foreach (string sOtherFile in sOtherLogs)
                            {
                                DateTime tmpdtFileDate = File.GetLastWriteTime(sOtherFile);
                                if (tmpdtFileDate.CompareTo(dtFileDate) < 0)
                                {
                                    dtFileDate = tmpdtFileDate;
                                    oldestFile = sOtherFile;
                                }
                            }

                            sNewLogFilePath = oldestFile;
                        }

                        // The target is overwritten, which replaces a reused oldest file, and the
                        // original is then removed so the next WriteLine starts a fresh file.
                        File.Copy(m_sLogFilePath, sNewLogFilePath, true);
                        File.Delete(m_sLogFilePath);

                        bFileSplit = true;
                    }
                }
            }
            catch (Exception exc)
            {
                ;
            }

            return bFileSplit;
        }

        /// <summary>
        /// Reads the limit in KB from the size policy value. A registry DWORD arrives as int and is
        /// used as is, including 0 or negative values. A missing subkey or value, another value
        /// type or any error gives 1024 KB.
        /// </summary>
        private void GetMaxFileSize(ref int iMaxFileSize)
        {
            try
            {
                // key from policy always take precedence
                RegistryKey tKey = Registry.LocalMachine.OpenSubKey("Software\\Policies\\IXVEVO\\" + m_sPolicySubkeyName);
                if (tKey != null)
                {
                    Object policyValue = null;
                    policyValue = tKey.GetValue(m_sFileSizePolicyName);
                    if (policyValue != null && policyValue.GetType() == typeof(int))
                    {
                        iMaxFileSize = (int)policyValue;
                    }
                    else
                    {
                        iMaxFileSize = 1024;
                    }
                }
                else
                {
                    iMaxFileSize = 1024;
                }
            }
            catch (Exception)
            {
                iMaxFileSize = 1024;
            }
        }
    }




    /// <summary>
    /// Windows Event Log Interface
    /// </summary>
    public class LogListenerEvent : LogListener
    {
        /// <summary>
        /// Largest size in KB this sink will set, 4 GB less 64 KB; the code rounds other sizes to
        /// multiples of 64 KB.
        /// </summary>
        private const int MAX_MAX_EVENT_LOG_SIZE   = (4 * 1024 * 1024) - 64; // in KB: 4GB less 64kb
        private string m_sSourceName;

        public LogListenerEvent(Level eLogLevel, string sSourceName, string sPolicySubkeyName, string sLogLevelPolicyName) : this(eLogLevel, sSourceName, sPolicySubkeyName, sLogLevelPolicyName, "MaxLogSize")
        {
        }

        public LogListenerEvent(Level logLevel, string sSourceName, string sPolicySubkeyName, string sLogLevelPolicyName, string sLogSizePolicyName)
        {
            level = logLevel;
            UpdateLogLevelFromRegistry(sPolicySubkeyName, sLogLevelPolicyName);
            // Resizes the event log that the source is registered to, once, when the listener is
            // built.
            UpdateLogSizeFromRegistry(sSourceName, sPolicySubkeyName, sLogSizePolicyName);
            m_sSourceName = sSourceName;
        }

        ~LogListenerEvent()
        {
            try
            {
            }
            catch (Exception)
            {
            }
        }

        public override void WriteLine(Level severity, DateTime timeStamp, int threadId, string caller, string value)
        {
            try
            {
                string sOut = timeStamp.ToString("yyyy/MM/dd HH:mm:ss.fff") + "|" +
                    threadId.ToString("X8") + "|" +
                    severity.ToString().PadRight(11) + "|" +
                    caller + "|" +
                    value;

			    // The numeric Level is passed as the event ID, e.g. Error gives 5 and Critical
			    // 100; the entry type comes from EventTypeFromLevel.
			    EventLog.WriteEntry(m_sSourceName, sOut, EventTypeFromLevel(severity), (int)severity);
            }
            catch { ;}
        }

        /// <summary>
        /// Error and Critical map to Error entries, Warning to Warning, and every other level to
        /// Information.
        /// </summary>
        private EventLogEntryType EventTypeFromLevel(Level level)
        {
            EventLogEntryType elt;

            switch (level)
            {
                case Level.Error:
                case Level.Critical:
                    elt = EventLogEntryType.Error;
                    break;
                case Level.Warning:
                    elt = EventLogEntryType.Warning;
                    break;
                case Level.Information:
                case Level.Verbose:
                    elt = EventLogEntryType.Information;
                    break;
                default:
                    elt = EventLogEntryType.Information;
                    break;
            }

            return elt;
        }

        /// <summary>
        /// A policy value of 0 means the largest size; other values are rounded down to a multiple
        /// of 64, e.g. 1000 becomes 960 and 50 becomes 0. Only results from 64 KB to the maximum
        /// are applied, to the log the source is registered under. A source with no log, a non-int
        /// value or any error leaves the size unchanged.
        /// </summary>
        protected void UpdateLogSizeFromRegistry(string sSourceName, string sPolicySubkeyName, string sLogSizePolicyName)
        {
            try
            {
                // key from policy always take precedence

                RegistryKey tKey = Registry.LocalMachine.OpenSubKey("Software\\Policies\\IXVEVO\\" + sPolicySubkeyName);
                if (tKey != null)
                {
                    Object policyValue = null;
                    policyValue = tKey.GetValue(sLogSizePolicyName);
                    if (policyValue != null && policyValue.GetType() == typeof(int))
                    {
                        int iMaxLogSize = (int)policyValue;

                        if (iMaxLogSize == 0)
                        {
                            iMaxLogSize = MAX_MAX_EVENT_LOG_SIZE;    // max size KB
                        }
                        else
                        {
                            // convert to 64 KB blocks
                            iMaxLogSize = (iMaxLogSize / 64) * 64;
                        }

                        if (iMaxLogSize >= 64 && iMaxLogSize <= MAX_MAX_EVENT_LOG_SIZE)         // in KB
                        {
                            string sLogName = EventLog.LogNameFromSourceName(sSourceName, ".");
                            if (!string.IsNullOrEmpty(sLogName))
                            {
                                EventLog oLog = new EventLog(sLogName);
                                if (oLog != null) 
                                {
                                    oLog.MaximumKilobytes = iMaxLogSize;
                                }
                            }
                        }
                    }
                }
            }
            catch { ;}
        }
    }
}
