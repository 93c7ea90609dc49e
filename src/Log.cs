using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace IxdeVio
{
    /// <summary>
    /// Launcher log: each line is stamped with the local time and appended to the log file as
    /// UTF-8, and echoed to the console. Safe to call from worker threads; a failed write is
    /// ignored so logging never stops the caller.
    /// </summary>
    public sealed class Log
    {
        readonly string path;
        readonly object sync = new object();

        public Log(string path) { this.path = path; }

        public void Say(string line)
        {
            string text = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + " " + line;
            lock (sync)
            {
                try { Console.WriteLine(text); } catch (Exception) { }
                try { File.AppendAllText(path, text + Environment.NewLine, new UTF8Encoding(false)); } catch (Exception) { }
            }
        }
    }
}
