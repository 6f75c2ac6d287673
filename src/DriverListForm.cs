using System;
using System.Windows.Forms;

namespace PrinterSetup
{
    class DriverListForm : Form
    {
        public DriverEntry SelectedDriver { get { return null; } }
        public DriverListForm(Catalog catalog, bool pick, string model) { throw new NotImplementedException("DriverListForm: [C]"); }
    }
}
