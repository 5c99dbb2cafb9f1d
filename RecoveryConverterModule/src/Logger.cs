using System;
using System.IO;

namespace AMLogger
{
    /// <summary>
    /// Appends lines to a log file under Logs\ beside the program, one file per instance named by
    /// its start minute, as AMLogicUSBApi.Logger does.
    /// </summary>
    public class Logger
    {
        string LogFile;
        readonly object WriteLock = new object();

        public Logger()
        {
            LogFile = AppDomain.CurrentDomain.BaseDirectory + "Logs\\AMLogger_" + DateTime.Now.ToString("dd-MM-yyyy HH.mm") + "_log.txt";
        }

        /// <summary>
        /// Save a line to the log file; the converter logs from worker threads too.
        /// </summary>
        public void Log(string line)
        {
            lock (WriteLock)
            {
                Directory.CreateDirectory(AppDomain.CurrentDomain.BaseDirectory + "Logs");
                File.AppendAllText(LogFile, line + Environment.NewLine);
            }
        }
    }
}
