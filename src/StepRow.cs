using System;
using System.Drawing;
using System.Windows.Forms;

namespace PrinterSetup
{
    /// <summary>One numbered step on a scan screen: a state badge, a title and a read-only detail box.</summary>
    class StepRow
    {
        readonly Label _badge, _title;
        readonly TextBox _detail;

        public StepRow(string number, string title, int x, int y)
        {
            _badge = new Label { Text = number, Location = new Point(x, y), Size = new Size(24, 24), TextAlign = ContentAlignment.MiddleCenter, Font = Theme.F(9.5f, FontStyle.Bold), ForeColor = Color.White, BackColor = Theme.Muted };
            _title = Theme.MakeLabel(title, x + 32, y + 2, Theme.F(10.5f, FontStyle.Bold), Theme.Text);
            _title.BackColor = Theme.Card;
            _detail = new TextBox { Location = new Point(x + 32, y + 28), Size = new Size(432, 60), Multiline = true, ReadOnly = true, BorderStyle = BorderStyle.None, BackColor = Theme.Bg, ForeColor = Theme.Muted, Font = Theme.F(9f), ScrollBars = ScrollBars.Vertical, TabStop = false };
        }

        public int DetailHeight
        {
            get { return _detail.Height; }
            set { _detail.Height = value; }
        }

        public void AddTo(Control parent)
        {
            parent.Controls.Add(_badge); parent.Controls.Add(_title); parent.Controls.Add(_detail);
        }

        /// <summary>States: 0 waiting, 1 working, 2 done, 3 failed, 4 notice.</summary>
        public void Set(int state, string text)
        {
            Color[] colors = { Theme.Muted, Theme.Brand, Theme.Ok, Theme.Bad, Theme.Warn };
            // States outside 0 to 4 are clamped, so -1 shows as waiting and 7 shows as notice.
            Color c = colors[Math.Max(0, Math.Min(4, state))];
            _badge.BackColor = c;
            // Waiting text stays muted and working text uses the normal colour. Done, failed and
            // notice text takes the badge colour.
            _detail.ForeColor = state == 0 ? Theme.Muted : (state == 1 ? Theme.Text : c);
            // A null text clears the box instead of throwing.
            _detail.Text = text ?? "";
        }
    }
}
