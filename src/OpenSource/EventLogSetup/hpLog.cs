using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

namespace EventLogSetup
{
    /// <summary>
    /// Log front end: holds a store of listeners and tells each of them when something
    /// is logged at or above the log level it is set to.
    /// </summary>
    public class hpLog
    {
        public List<LogListener> Listeners = new List<LogListener>();

        /// <summary>
        /// Hand a line to every listener whose level is at or below the severity.
        /// </summary>
        public void WriteLine(Level severity, string value)
        {
            // Frame 1 is the method that called WriteLine, so listeners get its name, such as Main
            // or a test's name, rather than WriteLine's.
            string sCaller = new StackFrame(1).GetMethod().Name;

            foreach (LogListener listener in Listeners)
            {
                // Levels rise with severity: a listener set to Warning gets Warning and Critical
                // lines but not Information.
                if (listener.level <= severity)
                {
                    listener.WriteLine(severity, DateTime.Now, Thread.CurrentThread.ManagedThreadId, sCaller, value);
                }
            }
        }
    }
}
