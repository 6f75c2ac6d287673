using System;
using System.Windows.Forms;

namespace PrinterSetup
{
    class ManualAbbrDialog : Form
    {
        public ManualAbbrDialog(string copier, string model, string name, string host, string share, string user, string pass) { throw new NotImplementedException("ManualAbbrDialog: [F]"); }
    }
}
