using System;
using System.IO;
using System.Diagnostics;
using System.Text;
using System.Collections.Generic;
using System.Security.Principal;

namespace ValdaRix.Utilities
{
    public enum RALNEZOLogLevel
    {
        DEBUG, INFO, WARNING, ERROR, FORCE
    };

    public class LogMessage
    {
        private string _loggerMsg = "";
        public string LoggerMsg
        {
            get { return _loggerMsg; }
            set { _loggerMsg = value; }
        }
    }

    public class LogEntry
    {
        public RALNEZOLogLevel level;
        public string msg;
    }

    public class RALNEZOLogger : EventLog
    {
        private RALNEZODummyThread _dummyThread;

        // This propery contains a thread object you can query as to whether the logger is still running.
        public RALNEZODummyThread LogThread
        {
            get { return _dummyThread; }
        }

        // A application spawns a logger the application must provide its name.
        private static string _RALNEZOAppName = "";
        public static string RALNEZOAppName
        {
            get { return _RALNEZOAppName; }
            set { _RALNEZOAppName = value; }
        }

        // Messages at this level and above are displayed.
        private static RALNEZOLogLevel _LogLevel = RALNEZOLogLevel.ERROR;
        public static RALNEZOLogLevel LogLevel
        {
            get { return _LogLevel; }
            set { _LogLevel = value; }
        }

        // File location for writing log files.
        private static string _LogPath = "";
        public static string LogPath
        {
            get { return _LogPath; }
            set { _LogPath = value; }
        }

        // Short name for the application using the log file.
        private string _ShortName = "";
        public string ShortName
        {
            get { return _ShortName; }
            set { _ShortName = value; }
        }

        // Log file to write to.
        private static string _LogName = "";
        public static string LogName
        {
            get { return _LogName; }
            set { _LogName = value; }
        }

        // Flag to determine if logging to Windows NT's Event Log
        private static bool _logToNT = true;
        public static bool LogToNT
        {
            get { return _logToNT; }
            set { _logToNT = value; }
        }

        // Flag to determine if logging to a file
        private static bool _logToFile = true;
        public static bool LogToFile
        {
            get { return _logToFile; }
            set { _logToFile = value; }
        }

        private static RALNEZOLogger _RALNEZOLogFile = null;

        private static Object _ClassLock = typeof(RALNEZOLogger);

        private bool _IsAdministrater;

        private RALNEZOLogger(string strApp, string path, string name, RALNEZOLogLevel level)
        {
            _dummyThread = new RALNEZODummyThread();

            try
            {
                WindowsPrincipal winPrin = new WindowsPrincipal(WindowsIdentity.GetCurrent());
                if (winPrin.IsInRole(WindowsBuiltInRole.Administrator))
                    _IsAdministrater = true;
            }
            catch (Exception ex)
            {
                //just swallow this exception there is nothing to do
                ex.ToString();
            }

            LogLevel = level;
            LogPath = path;
            ShortName = name.ToLower();

            // One timestamp feeds both the file name and the start marker so they agree.
            DateTime timeStampCommon = DateTime.Now;

            // The sortable "s" format, e.g. 2024-03-05T14:07:09, loses its dashes and colons below
            // and becomes 20240305T140709, which keeps the name valid on Windows.
            StringBuilder timeStamp = new StringBuilder(timeStampCommon.ToString("s"));
            timeStamp.Replace("-", "");
            timeStamp.Replace(":", "");
            timeStamp.Replace(" ", "");
            LogName = string.Format("{0}{1}.log", name, timeStamp.ToString());

            if (LogToFile && (false == System.IO.Directory.Exists(LogPath)))
            {
                try
                {
                    System.IO.Directory.CreateDirectory(LogPath);
                }
                catch (Exception ex)
                {
                    //fall back to a Logs folder on the system drive
                    ex.ToString();
                    // Keeps only the drive part of the system directory, e.g. C:\Windows\system32
                    // becomes C:, then adds \Logs. If this directory also cannot be created, the
                    // exception leaves the constructor.
                    LogPath = Environment.SystemDirectory;
                    LogPath = LogPath.Substring(0, LogPath.IndexOf(@"\"));
                    LogPath += @"\Logs";

                    System.IO.Directory.CreateDirectory(LogPath);
                }
            }
            string logstart = string.Format(@"***** {0} Started: {1} *****", strApp, timeStampCommon.ToString());

            if (LogToFile)
            {
                StreamWriter sw = System.IO.File.AppendText(LogPath + "\\" + LogName);
                sw.WriteLine(logstart);
                sw.Close();
            }

            // Event log writes need a registered source; this runs only when the process is a
            // member of the Administrators role, because registering a source requires that.
            if (_IsAdministrater)
            {
                // Source is set each time because writes go through this EventLog base instance
                // under the application name. It is set even with event logging off, so turning
                // it on later still has a source.
                Source = strApp;
                if (LogToNT)
                    WriteEntry(logstart, EventLogEntryType.Information);
            }

            if (LogToFile)
            {
                // Created only for its constructor, which deletes matching logs untouched for 7
                // days. It runs after the start marker is written, so a failure here can still be
                // logged to the new file.
                new LogFileClean(LogPath, string.Format("{0}*.log", name), new TimeSpan(7, 0, 0, 0), this);
            }
        }

        public void RestartLog()
        {
            // Uses the static application name, not the one captured at construction, so a later
            // InitLogFile call changes the name shown in the marker.
            string appName = RALNEZOAppName;
            string restart = string.Format("***** {0} Restarted: {1} *****", appName, DateTime.Now.ToString());

            if (LogToFile)
            {
                lock (_ClassLock)
                {
                    StreamWriter sw = System.IO.File.AppendText(LogPath + "\\" + LogName);
                    sw.WriteLine(restart);
                    sw.Close();
                }
            }

            if (_IsAdministrater)
            {
                Source = appName;
                if (LogToNT)
                    WriteEntry(restart, EventLogEntryType.Information);
            }
        }

        // Initializes all class-level static variables.
        public static void InitLogFile(string strApp, string path, string name, RALNEZOLogLevel level)
        {
            RALNEZOAppName = strApp;
            LogPath = path;
            LogName = name;
            LogLevel = level;
        }

        // Initializes all class-level static variables, and enables logging to NT logs themselves
        public static void InitLogFile(string strApp, string path, string name, RALNEZOLogLevel level, bool logToFile, bool logToEventLog)
        {
            RALNEZOAppName = strApp;
            LogPath = path;
            LogName = name;
            LogLevel = level;
            LogToNT = logToEventLog;
            LogToFile = logToFile;
        }

        /// <summary>
        /// Double-checked lock that builds exactly one logger per process. The constructor reads
        /// the static fields, so whatever InitLogFile set at that moment decides the log file name.
        /// </summary>
        public static RALNEZOLogger GetInstance()
        {
            if (_RALNEZOLogFile == null)
            {
                lock (_ClassLock)
                {
                    if (_RALNEZOLogFile == null)
                    {
                        _RALNEZOLogFile = new RALNEZOLogger(RALNEZOAppName, LogPath, LogName, LogLevel);
                    }
                }
            }
            return _RALNEZOLogFile;
        }

        // Writes a message to the logger queue at the given log level.
        // DIY log level setting on a message-by-message basis.
        public void LogMsg(RALNEZOLogLevel level, string Msg)
        {
            WriteQueue(level, Msg);
        }

        // Writes a message to the logger queue at the given log level.
        // DIY log level setting on a message-by-message basis, with a message header to mark the source of the error.
        public void LogMsg(RALNEZOLogLevel level, string SourceName, string Msg)
        {
            // Produces "<shortname:source>[LEVEL] time date: msg". WriteQueue then adds a second
            // level and time prefix in front of it.
            string ident = string.Format("<{0}:{1}>", ShortName, SourceName);
            ident += WriteString(level);
            ident += Msg;
            WriteQueue(level, ident);
        }


        public void StopLog()
        {
            FlushMsg();
        }


        // Writes the stop marker out to the log file and NT's log system.
        private void FlushMsg()
        {
            string logstop = string.Format("***** {0} Stopped: {1} *****", RALNEZOAppName, DateTime.Now.ToString());

            if (LogToFile)
            {
                lock (_ClassLock)
                {
                    StreamWriter sw = System.IO.File.AppendText(LogPath + "\\" + LogName);
                    sw.WriteLine(logstop);
                    sw.Close();
                }
            }

            if (LogToNT && _IsAdministrater)
                WriteEntry(logstop);

        }

        /// <summary>
        /// Builds the per-line prefix, e.g. "[ERROR] 14:07:09:123 3/5/2024: ". The date part
        /// follows the current culture's short date format.
        /// </summary>
        private string WriteString(RALNEZOLogLevel level)
        {
            string lvl = "";
            switch (level)
            {
                case RALNEZOLogLevel.DEBUG:
                    lvl = "[DEBUG]";
                    break;
                case RALNEZOLogLevel.INFO:
                    lvl = "[INFO]";
                    break;
                case RALNEZOLogLevel.WARNING:
                    lvl = "[WARNING]";
                    break;
                case RALNEZOLogLevel.ERROR:
                    lvl = "[ERROR]";
                    break;
                case RALNEZOLogLevel.FORCE:
                    lvl = "[FORCE]";
                    break;
            }

            // DateTime.Now is read once, so the time and the date always come from the same day.
            DateTime now = DateTime.Now;
            return string.Format("{0} {1} {2}: ", lvl, now.ToString("HH:mm:ss:fff"), now.ToShortDateString());
        }

        /// <summary>
        /// Nothing is queued. Each call opens, appends to, and closes the file on the calling
        /// thread, under the class lock, so two threads never have the file open at once.
        /// </summary>
        private void WriteQueue(RALNEZOLogLevel level, string Msg)
        {
            // Filtering relies on the enum order DEBUG < INFO < WARNING < ERROR < FORCE.
            if (level >= LogLevel)
            {
                string message = WriteString(level);
                if (LogToFile)
                {
                    lock (_ClassLock)
                    {
                        StreamWriter sw = System.IO.File.AppendText(LogPath + "\\" + LogName);
                        sw.WriteLine(message + Msg);
                        sw.Close();
                    }
                }
                // Only ERROR and FORCE reach the event log, even when the level filter lets lower
                // levels into the file.
                if (LogToNT)
                {
                    if (level == RALNEZOLogLevel.ERROR)
                    {
                        if (_IsAdministrater)
                        {
                            WriteEntry(message + Msg, EventLogEntryType.Error);
                        }
                    }
                    else if (level == RALNEZOLogLevel.FORCE)
                    {
                        if (_IsAdministrater)
                        {
                            WriteEntry(message + Msg, EventLogEntryType.Information);
                        }
                    }
                }
            }
        }

        private bool CloseUIQueue(string QueueName)
        {
            return true;
        }
    }


    /// <summary>
    /// All the work happens in the constructor. The logger is passed as object but must be an
    /// RALNEZOLogger, because every error path casts it.
    /// </summary>
    public class LogFileClean
    {
        public string FilePath
        {
            get { return _filePath; }
            set { _filePath = value; }
        }
        public string SearchCriteria
        {
            get { return _searchCriteria; }
            set { _searchCriteria = value; }
        }
        public string[] Files
        {
            get { return _files; }
            set { _files = value; }
        }
        public TimeSpan FileAge
        {
            get { return _fileAge; }
            set { _fileAge = value; }
        }
        public object Logger
        {
            get { return _logger; }
            set { _logger = value; }
        }

        private string _filePath = "";
        private string _searchCriteria = "";
        private string[] _files;
        private TimeSpan _fileAge;
        private object _logger;

        // Take folder, search criteria, and age passed by the caller
        public LogFileClean(string PathName, string Search, TimeSpan age, object logger)
        {
            FilePath = PathName;
            SearchCriteria = Search;
            FileAge = age;
            Logger = logger;

            // Errors are logged rather than thrown, so cleanup can never stop the logger from
            // starting.
            try
            {
                Files = System.IO.Directory.GetFiles(PathName, SearchCriteria);
                if (Files.Length > 0)
                    RemoveOldLogs();
            }
            catch (UnauthorizedAccessException ex)
            {
                ((RALNEZOLogger)Logger).LogMsg(RALNEZOLogLevel.ERROR, string.Format("UnauthorizedAccessException: {0}", ex.Message));
            }
            catch (System.IO.DirectoryNotFoundException ex)
            {
                ((RALNEZOLogger)Logger).LogMsg(RALNEZOLogLevel.ERROR, string.Format("DirectoryNotFoundException: {0}", ex.Message));
            }
            catch (Exception ex)
            {
                ((RALNEZOLogger)Logger).LogMsg(RALNEZOLogLevel.ERROR, string.Format("Exception: {0}", ex.Message));
            }
        }

        private void RemoveOldLogs()
        {
            foreach (string fname in Files)
            {
                System.IO.FileInfo fi = new System.IO.FileInfo(fname);
                DateTime age = fi.LastWriteTime;
                // Age comes from the last write time. The log just created was written moments
                // ago, so it is never old enough to be removed.
                if (age <= DateTime.Now - FileAge)
                {
                    try
                    {
                        // The removal is logged only after the delete succeeds. A failed delete is
                        // logged and the loop moves on to the next file.
                        fi.Delete();
                        ((RALNEZOLogger)Logger).LogMsg(RALNEZOLogLevel.INFO, string.Format("Removing old log: {0}", fi.Name));
                    }
                    catch (Exception ex)
                    {
                        ((RALNEZOLogger)Logger).LogMsg(RALNEZOLogLevel.ERROR, string.Format("FileInfo Delete Exception: {0}", ex.Message));
                    }
                }
            }
        }

    }


    // no longer used items
    class LogFilePurge
    {
        public string FilePath
        {
            get { return _filePath; }
            set { _filePath = value; }
        }
        public string SearchCriteria
        {
            get { return _searchCriteria; }
            set { _searchCriteria = value; }
        }
        public string[] Files
        {
            get { return _files; }
            set { _files = value; }
        }
        public TimeSpan FileAge
        {
            get { return _fileAge; }
            set { _fileAge = value; }
        }
        public object Logger
        {
            get { return _logger; }
            set { _logger = value; }
        }

        private string _filePath = "";
        private string _searchCriteria = "";
        private string[] _files;
        private TimeSpan _fileAge;
        private object _logger;

        // Take folder, search criteria, and age passed by the caller
        public LogFilePurge(string PathName, string Search, TimeSpan age, object logger)
        {
            FilePath = PathName;
            SearchCriteria = Search;
            FileAge = age;
            Logger = logger;

            try
            {
                Files = System.IO.Directory.GetFiles(PathName, SearchCriteria);
                if (Files.Length > 0)
                    PurgeOlderLogEntries(age);
            }
            catch (UnauthorizedAccessException ex)
            {
                ((RALNEZOLogger)Logger).LogMsg(RALNEZOLogLevel.ERROR, string.Format("UnauthorizedAccessException: {0}", ex.Message));
            }
            catch (System.IO.DirectoryNotFoundException ex)
            {
                ((RALNEZOLogger)Logger).LogMsg(RALNEZOLogLevel.ERROR, string.Format("DirectoryNotFoundException: {0}", ex.Message));
            }
            catch (Exception ex)
            {
                ((RALNEZOLogger)Logger).LogMsg(RALNEZOLogLevel.ERROR, string.Format("Exception: {0}", ex.Message));
            }
        }

        /// <summary>
        /// Keeps only lines whose third space-separated field, less its colon, parses as a date
        /// newer than the cutoff. This is the date position in the "[LEVEL] time date:" prefix.
        /// </summary>
        private void PurgeOlderLogEntries(TimeSpan time)
        {
            char[] delimiterChars = { ' ' };
            foreach (string fname in Files)
            {
                DateTime dt;
                // Works on a .in copy so the live .log can still be read, then copies the filtered
                // .out back over the .log.
                System.IO.File.Copy(fname, System.IO.Path.ChangeExtension(fname, ".in"), true);
                System.IO.StreamReader infile = System.IO.File.OpenText(System.IO.Path.ChangeExtension(fname, ".in"));
                System.IO.StreamWriter outfile = System.IO.File.CreateText(System.IO.Path.ChangeExtension(fname, ".out"));
                while (!infile.EndOfStream)
                {
                    string str = infile.ReadLine();
                    string[] strs = str.Split(delimiterChars);
                    // A line with fewer than three fields throws IndexOutOfRange, and a line whose
                    // field does not parse is dropped.
                    if (DateTime.TryParse(strs[2].TrimEnd(':'), out dt))
                    {
                        if (dt > DateTime.Now.Subtract(time))
                            outfile.WriteLine(str);
                    }
                }

                infile.Close();
                outfile.Close();
                System.IO.FileInfo fi = new System.IO.FileInfo(System.IO.Path.ChangeExtension(fname, ".out"));
                fi.CopyTo(System.IO.Path.ChangeExtension(fi.FullName, ".log"), true);

                System.IO.File.Delete(System.IO.Path.ChangeExtension(fname, ".in"));
                System.IO.File.Delete(System.IO.Path.ChangeExtension(fname, ".out"));
            }
        }
    }
}
