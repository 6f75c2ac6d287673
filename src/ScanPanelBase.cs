using System.Drawing;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace PrinterSetup
{
    /// <summary>Common ground of the SMB, FTP and BOX screens: the shell, layout helpers and the working flag.</summary>
    class ScanPanelBase : UserControl
    {
        protected readonly MainForm _shell;
        public bool Working { get; private set; }

        public ScanPanelBase(MainForm shell)
        {
            _shell = shell;
            BackColor = Theme.Bg;
            Font = Theme.F(9.5f);
            Size = new Size(1000, 480);
        }

        protected Label L(string text, int x, int y, Font font, Color color)
        {
            Label l = Theme.MakeLabel(text, x, y, font, color);
            l.BackColor = Theme.Card;
            return l;
        }

        protected TextBox Row(Control parent, string label, int y, string value)
        {
            parent.Controls.Add(L(label, 20, y + 4, Theme.F(9.5f), Theme.Text));
            TextBox box = new TextBox { Location = new Point(126, y), Width = 296, Text = value };
            parent.Controls.Add(box);
            return box;
        }

        /// <summary>Tells the shell that this screen is busy, so navigation waits for it.</summary>
        protected void SetWorking(bool working)
        {
            Working = working;
            if (_shell != null) _shell.UpdateWorkState();
        }

        /// <summary>A Windows local account name: letters, digits, '_', '.', '-', at most 20 characters.</summary>
        internal static bool ValidUser(string user)
        {
            return user != null && Regex.IsMatch(user, "^[A-Za-z0-9][A-Za-z0-9_.-]{0,19}$");
        }

        /// <summary>This PC's first IPv4 address, or the loopback address when it has none.</summary>
        internal static string FirstIp()
        {
            var all = Snmp.LocalAddresses();
            return all.Count > 0 ? all[0] : "127.0.0.1";
        }
    }
}
