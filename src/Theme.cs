using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace PrinterSetup
{
    /// <summary>Colours, fonts and the few control shapes every screen is built from.</summary>
    static class Theme
    {
        public static readonly Color Bg = Color.FromArgb(244, 246, 250);
        public static readonly Color Card = Color.White;
        public static readonly Color Text = Color.FromArgb(33, 37, 41);
        public static readonly Color Muted = Color.FromArgb(120, 128, 140);
        public static readonly Color Brand = Color.FromArgb(0, 102, 204);
        public static readonly Color Ok = Color.FromArgb(20, 140, 70);
        public static readonly Color Warn = Color.FromArgb(200, 120, 0);
        public static readonly Color Bad = Color.FromArgb(200, 40, 40);

        static readonly Dictionary<string, Font> Fonts = new Dictionary<string, Font>();

        // Fonts are cached because screens ask for the same few sizes hundreds of times.
        public static Font F(float size, FontStyle style = FontStyle.Regular)
        {
            // The key joins size and style, so 10.5f Bold becomes "10.5|Bold". Each distinct pair
            // creates one Font that is kept for the life of the process.
            string key = size + "|" + style;
            // The lock lets screens on any thread share the cache. A returned Font is shared by
            // every control that asked for the same pair, so callers must never dispose it.
            lock (Fonts)
            {
                Font f;
                // If the family is not installed, GDI+ substitutes its default family instead of
                // throwing.
                if (!Fonts.TryGetValue(key, out f)) Fonts[key] = f = new Font("Malgun Gothic", size, style);
                return f;
            }
        }

        public static Label MakeLabel(string text, int x, int y, Font font, Color color)
        {
            return new Label { Text = text, Location = new Point(x, y), Font = font, ForeColor = color, AutoSize = true };
        }

        static Button Flat(string text, int x, int y, int w, int h, Color back, Color fore, Color border)
        {
            Button b = new Button { Text = text, Location = new Point(x, y), Size = new Size(w, h), BackColor = back, ForeColor = fore, Font = F(10f), Cursor = Cursors.Hand };
            // FlatAppearance.BorderColor only takes effect with FlatStyle.Flat.
            b.FlatStyle = FlatStyle.Flat;
            b.FlatAppearance.BorderColor = border;
            // Without this, visual styles would paint over the BackColor.
            b.UseVisualStyleBackColor = false;
            return b;
        }

        public static Button Primary(string text, int x, int y, int w, int h) { return Flat(text, x, y, w, h, Brand, Color.White, Brand); }
        public static Button Secondary(string text, int x, int y, int w, int h) { return Flat(text, x, y, w, h, Color.White, Text, Color.FromArgb(200, 206, 214)); }

        public static Panel CardPanel(int x, int y, int w, int h)
        {
            return new Panel { Location = new Point(x, y), Size = new Size(w, h), BackColor = Card, BorderStyle = BorderStyle.FixedSingle };
        }

        /// <summary>A toggle: a CheckBox drawn as a button that turns brand-coloured when checked.</summary>
        public static CheckBox Chip(string text, int x, int y, int w, int h)
        {
            CheckBox c = new CheckBox { Text = text, Location = new Point(x, y), Size = new Size(w, h), Appearance = Appearance.Button, TextAlign = ContentAlignment.MiddleCenter, Font = F(9.5f) };
            c.FlatStyle = FlatStyle.Flat;
            c.FlatAppearance.BorderColor = Color.FromArgb(200, 206, 214);
            c.BackColor = Color.White;
            // Colours change only through this handler, so a chip starts white and unchecked until
            // Checked changes.
            c.CheckedChanged += delegate { c.BackColor = c.Checked ? Brand : Color.White; c.ForeColor = c.Checked ? Color.White : Text; };
            return c;
        }
    }
}
