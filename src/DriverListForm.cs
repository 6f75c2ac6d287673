using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace PrinterSetup
{
    /// <summary>
    /// The catalog's drivers, filtered by a search box that starts with the device's model. A driver is
    /// listed when its name contains the text or one of its model patterns matches it.
    /// </summary>
    class DriverListForm : Form
    {
        readonly Catalog _catalog;
        readonly TextBox _search;
        readonly ListBox _list;
        List<DriverEntry> _shown = new List<DriverEntry>();

        /// <summary>
        /// The list shows only names; its index maps back through _shown, which Fill fills in the
        /// same order as the items.
        /// </summary>
        public DriverEntry SelectedDriver { get { return _list.SelectedIndex >= 0 ? _shown[_list.SelectedIndex] : null; } }

        public DriverListForm(Catalog catalog, bool pick, string model)
        {
            _catalog = catalog;
            Text = "드라이버 선택";
            ClientSize = new Size(480, 420);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent;
            BackColor = Theme.Bg;
            Font = Theme.F(9.5f);

            Controls.Add(Theme.MakeLabel("모델 검색", 16, 19, Font, Theme.Muted));
            _search = new TextBox { Location = new Point(90, 15), Width = 374, Text = model ?? "" };
            _search.TextChanged += delegate { Fill(); };
            Controls.Add(_search);
            _list = new ListBox { Location = new Point(16, 50), Size = new Size(448, 308), IntegralHeight = false };
            Controls.Add(_list);

            // Without pick the form only shows the list.
            Button ok = Theme.Primary("선택", 264, 370, 96, 36);
            ok.Visible = pick;
            ok.Click += delegate { if (SelectedDriver != null) DialogResult = DialogResult.OK; };
            // Double-click accepts only in pick mode. Without pick it does nothing, so the list
            // stays open for browsing.
            _list.DoubleClick += delegate { if (pick && SelectedDriver != null) DialogResult = DialogResult.OK; };
            Controls.Add(ok);
            Button close = Theme.Secondary(pick ? "취소" : "닫기", 368, 370, 96, 36);
            close.DialogResult = DialogResult.Cancel;
            Controls.Add(close);
            if (pick) AcceptButton = ok;
            CancelButton = close;
            Fill();
        }

        void Fill()
        {
            string q = _search.Text.Trim();
            // An empty query lists every driver. The name match ignores case; model patterns are
            // left to Fits.
            _shown = _catalog.Drivers.Where(d => q.Length == 0 || d.Name.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0 || d.Fits(q)).ToList();
            _list.BeginUpdate();
            _list.Items.Clear();
            foreach (DriverEntry d in _shown) _list.Items.Add(d.Name);
            _list.EndUpdate();
            // The top match is preselected so Enter picks it. With no match nothing is selected,
            // and SelectedDriver is null.
            if (_shown.Count > 0) _list.SelectedIndex = 0;
        }
    }
}
