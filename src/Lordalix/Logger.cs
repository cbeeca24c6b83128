using System;
using System.Globalization;
using System.IO;

namespace Lordalix.Logging
{
    // Appends to the file given by -debug; with no file it writes nothing, as standard output belongs to PRTG.
    public class Logger(string path)
    {
        public void Debug(string message) => write("DEBUG", message);

        public void Error(string message) => write("ERROR", message);

        private void write(string level, string message)
        {
            // The file is opened and closed for each line. A write failure throws to the caller.
            if (path != null)
                File.AppendAllText(path, $"{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture)} {level} {message}{Environment.NewLine}");
        }
    }
}
