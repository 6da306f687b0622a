/*
 * Appends time-stamped lines to a log file; one lock serves every logger of the process, so
 * drivers sharing a module's file do not write over each other.
 */
using System;
using System.IO;

namespace SOLNOTEC.Support
{
    public class SOLNOTECLogger
    {
        private static readonly object _lock = new();
        private readonly string _path;

        public SOLNOTECLogger(string path) { _path = path; }

        public void write(string m)
        {
            lock (_lock) File.AppendAllText(_path, string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} {1}{2}", DateTime.Now, m, Environment.NewLine));
        }
    }
}
