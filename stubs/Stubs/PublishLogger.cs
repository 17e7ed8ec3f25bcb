// Stand-in for the client's PublishLogger library, which is not in this repository: LogCls appends one line a
// message to a log file beside the program.
using System;
using System.IO;

namespace PublishLogger
{
    public static class LogCls
    {
        public static string LogPath { get; } = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PublishLogger.log");

        public static void WriteLog(string path, string message)
        {
            File.AppendAllText(path, DateTime.Now.ToString("s") + " " + message + Environment.NewLine);
        }
    }
}
