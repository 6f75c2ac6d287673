using System;
using System.Windows.Forms;

namespace PrinterSetup
{
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            // The IP watch task's run: no window, the log only.
            if (args.Length > 0 && args[0] == "/watch") { IpWatch.Run(new Logger().Write); return; }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // "/ftp" opens the compact FTP window instead of the whole program.
            bool ftp = args.Length > 0 && args[0].Equals("/ftp", StringComparison.OrdinalIgnoreCase);
            Application.Run(ftp ? new MainForm(true) : new MainForm());
        }
    }
}
