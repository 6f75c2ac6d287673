using System;
using System.IO;

namespace PrinterSetup
{
    /// <summary>Program log: one dated line per message, shared by every screen and worker thread.</summary>
    class Logger
    {
        readonly object _lock = new object();
        public string FilePath { get; private set; }

        public Logger()
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MELTATRASetup", "logs");
            FilePath = Path.Combine(dir, "setup-" + DateTime.Now.ToString("yyyyMMdd") + ".log");
        }

        public void Write(string text)
        {
            // Logging must never break the job that logs, so file errors are swallowed.
            lock (_lock)
            {
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                    File.AppendAllText(FilePath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + (text ?? "").Replace("\r\n", " / ") + Environment.NewLine);
                }
                catch { }
            }
        }
    }
}
