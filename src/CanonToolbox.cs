using System;
using System.Windows.Forms;

namespace PrinterSetup
{
    static class CanonToolbox
    {
        public static string FindInstalled() { throw new NotImplementedException("CanonToolbox.FindInstalled: [H]"); }
        public static void Show(IWin32Window owner, string pcIp, string share, string user, string pass, Action<string> log) { throw new NotImplementedException("CanonToolbox.Show: [H]"); }
    }
}
