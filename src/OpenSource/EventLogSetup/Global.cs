/*
 * Holds the shared logger: a static constructor builds one hpLog before Global.log is first used
 * and attaches a file listener. Level numbers each severity; LogListenerEvent also uses those
 * numbers as event IDs.
 */
using System;
using System.Security.Cryptography;


namespace EventLogSetup
{
    public enum Level : UInt32
    {
        TraceIn    = 0,
        TraceOut   = 1,
        Verbose    = 2,
        Information= 3,
        Warning    = 4,
        Error      = 5,
        Diag       = 6,
        Never      = 99,
        Critical   = 100
    };

    /// <summary>
    /// Globally used variables
    /// </summary>
    class Global
    {

        public static hpLog log;
        /// <summary>
        /// Constructor for STATIC global vars and global functions
        /// </summary>
        static Global()
        {
            log = null;
            log = new hpLog();
            if (log != null)
            {
                // The listener starts at TraceIn, the lowest level, unless the MinLogLevel policy
                // value overrides it. It writes EventLogSetup.log, and the MaxLogSize policy value
                // sets its rotation size.
                log.Listeners.Add(new LogListenerFile(Level.TraceIn,
                      "IXVEVO Connection Manager", "MinLogLevel", "EventLogSetup.log", "MaxLogSize"));
            }

        }
    }
}
