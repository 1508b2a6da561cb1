/*
 * Appends diagnostic lines to a log file on the user's desktop. The file is opened once, in the
 * static constructor, with auto-flush on. If opening fails, WriteLine silently does nothing.
 */
using System;
using System.IO;

namespace FennoVex
{
    static class Log
    {
        private static StreamWriter writer;

        static Log()
        {
            try
            {
                writer = new StreamWriter(Environment.GetFolderPath(Environment.SpecialFolder.Desktop) + Path.DirectorySeparatorChar + "pixelpatch.log");
                writer.AutoFlush = true;
            }
            catch
            {
                // A null writer is the marker WriteLine checks, so no logging call ever throws
                // because the file is unavailable.
                writer = null;
            }
        }

        internal static void WriteLine(string line)
        {
            if (writer != null)
            {
                writer.WriteLine(line);
            }
        }
    }
}
