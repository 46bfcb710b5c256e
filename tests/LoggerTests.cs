/*
 * Tests for the logger share one fixture, which makes a temporary folder holding a 10-day-old log,
 * sets the logger up once and deletes the folder at the end. Each test object takes the shared
 * instance and a fresh id, tags its messages with that id, and then looks for them in the log file
 * or in the Application event log. Tests that read the last log line expect that no other message
 * is written between their call and the read.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using ValdaRix.Utilities;
using Xunit;

namespace ValdaRix.Utilities.Tests
{
    // GetInstance() makes one logger a process, so this fixture starts it once, in a fresh folder
    // that already holds an old log of the same name.
    public class LoggerFixture : IDisposable
    {
        public const string AppName = "LoggerTests";
        /// <summary>
        /// Starts with the same "MyApp" prefix as the new log and is written 10 days old, so the
        /// startup test expects it to be removed.
        /// </summary>
        public const string OldLog = "MyApp20200101T000000.log";

        private string _folder;
        public string Folder
        {
            get { return _folder; }
        }

        public LoggerFixture()
        {
            // The "N" format gives 32 hex digits without hyphens, so each run gets its own empty
            // folder.
            _folder = Path.Combine(Path.GetTempPath(), "valdarix-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(_folder);
            WriteAged(_folder, OldLog, 10);

            // Only the prefix "MyApp" is passed in; the first test expects LogName to become that
            // prefix plus a timestamp and ".log".
            RALNEZOLogger.InitLogFile(AppName, _folder, "MyApp", RALNEZOLogLevel.INFO);
            RALNEZOLogger.GetInstance();
        }

        // Writes a file last written the given number of days ago and returns its path.
        public static string WriteAged(string folder, string name, int days)
        {
            string path = Path.Combine(folder, name);
            File.WriteAllText(path, "old" + Environment.NewLine);
            // The age is set after writing because the write itself sets the time to now.
            File.SetLastWriteTime(path, DateTime.Now.AddDays(-days));
            return path;
        }

        public void Dispose()
        {
            // The delete is recursive, so it also removes the "clean" subfolders the tests create.
            Directory.Delete(_folder, true);
        }
    }

    public class LoggerTests : IClassFixture<LoggerFixture>
    {
        /// <summary>
        /// Matches a time with milliseconds, some text, then a colon and a space, for example
        /// "14:03:27:042 x: ".
        /// </summary>
        private const string Stamp = @"\d{2}:\d{2}:\d{2}:\d{3} .+: ";

        private readonly LoggerFixture _fixture;
        /// <summary>
        /// Runs for each test object, and every test object gets the same instance the fixture
        /// started.
        /// </summary>
        private readonly RALNEZOLogger _logger = RALNEZOLogger.GetInstance();
        /// <summary>
        /// Tags only this test's lines, since all tests write to one shared file.
        /// </summary>
        private readonly string _id = Guid.NewGuid().ToString("N");

        public LoggerTests(LoggerFixture fixture)
        {
            _fixture = fixture;
        }

        private static string[] LogLines()
        {
            return File.ReadAllLines(Path.Combine(RALNEZOLogger.LogPath, RALNEZOLogger.LogName));
        }

        private static EventLogEntry[] EventsWith(string text)
        {
            // Scans every entry in the Application log, so these checks read the whole log each
            // time.
            return new EventLog("Application").Entries.Cast<EventLogEntry>()
                .Where(e => e.Message.Contains(text)).ToArray();
        }

        [Fact]
        public void StartWritesTheMarkerAndRemovesOldLogs()
        {
            Assert.Matches(@"^MyApp\d{8}T\d{6}\.log$", RALNEZOLogger.LogName);
            string[] lines = LogLines();
            Assert.Matches(@"^\*{5} LoggerTests Started: .+ \*{5}$", lines[0]);
            Assert.True(_logger.LogThread.IsAlive);
            Assert.False(File.Exists(Path.Combine(_fixture.Folder, LoggerFixture.OldLog)));
            Assert.Contains(lines, l => l.EndsWith(": Removing old log: " + LoggerFixture.OldLog));
        }

        [Fact]
        public void LogMsgWritesOnlyAtOrAboveTheLevel()
        {
            _logger.LogMsg(RALNEZOLogLevel.INFO, "shown " + _id);
            _logger.LogMsg(RALNEZOLogLevel.DEBUG, "held " + _id);

            // Assert.Single fails on zero or on two matches, so it also proves the DEBUG line was
            // left out.
            string line = Assert.Single(LogLines(), l => l.Contains(_id));
            Assert.Matches(@"^\[INFO\] " + Stamp + "shown " + _id + "$", line);
        }

        [Fact]
        public void LogMsgFromManyThreadsKeepsEveryLine()
        {
            // Up to 200 calls run at once, and the count must come out at exactly 200 with no line
            // lost or merged.
            System.Threading.Tasks.Parallel.For(0, 200, i => _logger.LogMsg(RALNEZOLogLevel.INFO, _id + " " + i));

            Assert.Equal(200, LogLines().Count(l => l.Contains(_id)));
        }

        [Fact]
        public void LogMsgWithSourceNamesShortNameAndSource()
        {
            _logger.LogMsg(RALNEZOLogLevel.WARNING, "Parser", _id);

            // The expected line has the level and stamp twice, with the lower-case "myapp" and the
            // source in angle brackets between the two.
            Assert.Matches(@"^\[WARNING\] " + Stamp + @"<myapp:Parser>\[WARNING\] " + Stamp + _id + "$", LogLines().Last());
        }

        [Fact]
        public void ErrorAndForceReachTheEventLog()
        {
            _logger.LogMsg(RALNEZOLogLevel.ERROR, "error " + _id);
            _logger.LogMsg(RALNEZOLogLevel.FORCE, "force " + _id);
            _logger.LogMsg(RALNEZOLogLevel.WARNING, "warning " + _id);

            EventLogEntry error = Assert.Single(EventsWith("error " + _id));
            EventLogEntry force = Assert.Single(EventsWith("force " + _id));
            Assert.Equal(EventLogEntryType.Error, error.EntryType);
            // FORCE is expected to give an Information entry, not an Error one.
            Assert.Equal(EventLogEntryType.Information, force.EntryType);
            Assert.Equal(LoggerFixture.AppName, error.Source);
            Assert.Equal(LoggerFixture.AppName, force.Source);
            Assert.Empty(EventsWith("warning " + _id));
        }

        [Fact]
        public void RestartLogAppendsTheRestartMarker()
        {
            _logger.RestartLog();

            Assert.Matches(@"^\*{5} LoggerTests Restarted: .+ \*{5}$", LogLines().Last());
        }

        [Fact]
        public void StopLogAppendsTheStopMarker()
        {
            _logger.StopLog();

            string last = LogLines().Last();
            Assert.Matches(@"^\*{5} LoggerTests Stopped: .+ \*{5}$", last);
            // The stop marker is expected in the event log as well as in the file.
            Assert.NotEmpty(EventsWith(last));
        }

        [Fact]
        public void LogFileCleanRemovesOnlyOldMatchingLogs()
        {
            string folder = Path.Combine(_fixture.Folder, "clean" + _id);
            Directory.CreateDirectory(folder);
            // With the 7-day limit, the 8-day file goes, the 6-day file stays, and the ".txt" file
            // stays because it does not match "job*.log".
            string old = LoggerFixture.WriteAged(folder, "job1.log", 8);
            string recent = LoggerFixture.WriteAged(folder, "job2.log", 6);
            string other = LoggerFixture.WriteAged(folder, "job3.txt", 8);

            // The constructor does the cleaning itself; no other call is made.
            new LogFileClean(folder, "job*.log", new TimeSpan(7, 0, 0, 0), _logger);

            Assert.False(File.Exists(old));
            Assert.True(File.Exists(recent));
            Assert.True(File.Exists(other));
            Assert.Matches(@"^\[INFO\] " + Stamp + @"Removing old log: job1\.log$", LogLines().Last());

            // A missing folder is expected to produce an ERROR line naming the exception, not an
            // exception thrown to the test.
            new LogFileClean(Path.Combine(_fixture.Folder, "missing" + _id), "job*.log", new TimeSpan(7, 0, 0, 0), _logger);

            Assert.Matches(@"^\[ERROR\] " + Stamp + "DirectoryNotFoundException: ", LogLines().Last());
        }

        [Fact]
        public void InitLogFileCanTurnBothOutputsOff()
        {
            // InitLogFile also sets LogName, so the current name is passed back in.
            string logName = RALNEZOLogger.LogName;
            // The two false values turn off both the file output and the event log output.
            RALNEZOLogger.InitLogFile(LoggerFixture.AppName, _fixture.Folder, logName, RALNEZOLogLevel.INFO, false, false);
            try
            {
                _logger.LogMsg(RALNEZOLogLevel.ERROR, _id);
            }
            finally
            {
                // Runs in finally so that both outputs are back on for later tests even if logging
                // throws.
                RALNEZOLogger.InitLogFile(LoggerFixture.AppName, _fixture.Folder, logName, RALNEZOLogLevel.INFO, true, true);
            }

            Assert.DoesNotContain(LogLines(), l => l.Contains(_id));
            Assert.Empty(EventsWith(_id));
        }
    }
}
