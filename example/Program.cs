using System;
using System.IO;
using ValdaRix.Utilities;

namespace Example
{
    // Logs each MESSAGE through RALNEZOLogger, then prints the log file.
    // Usage: Example FOLDER NAME MESSAGE...
    class Program
    {
        static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: Example FOLDER NAME MESSAGE...");
                return 2;
            }

            RALNEZOLogger.InitLogFile("Example", args[0], args[1], RALNEZOLogLevel.INFO);
            RALNEZOLogger logger = RALNEZOLogger.GetInstance();

            for (int i = 2; i < args.Length; i++)
                logger.LogMsg(RALNEZOLogLevel.INFO, args[i]);

            // Below the INFO level, so it is not written.
            logger.LogMsg(RALNEZOLogLevel.DEBUG, "This debug line is held back.");
            logger.LogMsg(RALNEZOLogLevel.ERROR, "Main", "An error with its source.");

            logger.RestartLog();
            logger.StopLog();

            Console.Write(File.ReadAllText(Path.Combine(RALNEZOLogger.LogPath, RALNEZOLogger.LogName)));
            return 0;
        }
    }
}
