using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace PrinterSetup
{
    /// <summary>
    /// The shell: one window with a navigation bar over the four screens. It owns the driver catalog,
    /// the logger and UI-thread marshalling that every screen uses.
    /// </summary>
    class MainForm : Form
    {
        public readonly Logger Logger = new Logger();
        public event EventHandler CatalogLoaded;
        Catalog _catalog;
        readonly Panel _content;
        readonly List<Button> _nav = new List<Button>();
        readonly List<Control> _screens = new List<Control>();
        InstallView _install;
        Label _serverStatus;

        /// <summary>Null until a driver server answered. Setting it tells every screen to match again.</summary>
        public Catalog Catalog
        {
            get { return _catalog; }
            set { _catalog = value; if (CatalogLoaded != null) CatalogLoaded(this, EventArgs.Empty); }
        }

        public MainForm()
        {
            Text = "MELTATRA 복합기 설정";
            ClientSize = new Size(1000, 600);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Theme.Bg;
            Font = Theme.F(9.5f);

            Panel bar = new Panel { Location = Point.Empty, Size = new Size(1000, 56), BackColor = Theme.Card };
            Controls.Add(bar);
            _content = new Panel { Location = new Point(0, 64), Size = new Size(1000, 536), BackColor = Theme.Bg };
            Controls.Add(_content);

            _install = new InstallView(this);
            AddScreen(bar, "프린터 설치", _install);
            AddScreen(bar, "SMB 스캔", new SmbScanPanel(this));
            AddScreen(bar, "FTP 스캔", new FtpScanPanel(this));
            AddScreen(bar, "BOX 스캔", new BoxScanPanel(this));
            Button mail = Theme.Secondary("이메일 주소록", 20 + _screens.Count * 136, 10, 128, 36);
            mail.Click += delegate { RegisterEmail(); };
            bar.Controls.Add(mail);
            _nav.Add(mail);
            Show(0);
            Logger.Write("프로그램 시작 " + Application.ProductVersion);
            _serverStatus = new Label { Location = new Point(704, 19), Size = new Size(280, 20), TextAlign = ContentAlignment.MiddleRight, AutoEllipsis = true, Font = Theme.F(9f), ForeColor = Theme.Bad, BackColor = Theme.Card };
            bar.Controls.Add(_serverStatus);
            // Loaded once the window exists, so that UI() can hand the result to the UI thread.
            Load += delegate { new System.Threading.Thread(LoadCatalog) { IsBackground = true }.Start(); };
        }

        void LoadCatalog()
        {
            Catalog c = Catalog.Load(Logger.Write);
            UI(delegate
            {
                if (c != null) { Logger.Write("드라이버 목록: " + c.ServerUrl + " (" + c.Drivers.Count + "개)"); Catalog = c; return; }
                _serverStatus.Text = "⚠ 드라이버 서버에 연결하지 못했어요";
                Logger.Write("드라이버 서버가 응답하지 않아 드라이버 목록 없이 시작합니다.");
            });
        }

        /// <summary>The compact FTP window (the exe started with /ftp): the FTP screen alone, in a window of its size.</summary>
        public MainForm(bool ftpOnly)
        {
            Text = "MELTATRA FTP Setting";
            ClientSize = new Size(440, 466);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Color.White;
            Font = Theme.F(9.5f);
            Controls.Add(new FtpScanPanel(this, true) { Location = Point.Empty, Size = ClientSize });
            Logger.Write("FTP 설정 창 시작 " + Application.ProductVersion);
        }

        void AddScreen(Panel bar, string title, Control screen)
        {
            int index = _screens.Count;
            Button b = Theme.Secondary(title, 20 + index * 136, 10, 128, 36);
            b.Click += delegate { Show(index); };
            bar.Controls.Add(b);
            _nav.Add(b);
            screen.Location = Point.Empty; screen.Size = _content.Size; screen.Visible = false;
            _content.Controls.Add(screen);
            _screens.Add(screen);
        }

        void Show(int index)
        {
            for (int i = 0; i < _screens.Count; i++)
            {
                _screens[i].Visible = i == index;
                _nav[i].BackColor = i == index ? Theme.Brand : Color.White;
                _nav[i].ForeColor = i == index ? Color.White : Theme.Text;
            }
        }

        /// <summary>E-mail destinations have no screen of their own: the dialog asks, and the copier's own registration runs.</summary>
        void RegisterEmail()
        {
            string kind, ip, name, email, admin;
            bool favorite;
            using (CanonMailDialog dlg = new CanonMailDialog(""))
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                kind = dlg.IsGx7000 ? "gx7000" : dlg.IsMa3500 ? "ma3500" : dlg.IsKyocera ? "kyocera" : dlg.IsN500 ? "n500" : dlg.IsSindohD ? "d" : "c3326";
                ip = dlg.CopierIp; name = dlg.EntryName; email = dlg.Email; admin = dlg.AdminPassword; favorite = dlg.Favorite;
            }
            Logger.Write("이메일 주소록 등록 시작 (" + ip + ", 이름 " + name + ")");
            new System.Threading.Thread(delegate ()
            {
                string text = null, error = null;
                try { text = RegisterEmail(kind, ip, name, email, favorite, admin, Logger.Write) + " (" + ip + ") 주소록에 [" + name + "] 이메일 등록 완료"; }
                catch (Exception ex) { error = ex.Message; }
                Logger.Write(error == null ? text : "이메일 주소록 등록 실패: " + error);
                UI(delegate { MessageBox.Show(this, text ?? error, "이메일 주소록", MessageBoxButtons.OK, error == null ? MessageBoxIcon.Information : MessageBoxIcon.Warning); });
            }) { IsBackground = true }.Start();
        }

        /// <summary>The model chosen in CanonMailDialog decides whose address book takes the e-mail entry.</summary>
        internal static string RegisterEmail(string kind, string ip, string name, string email, bool favorite, string adminPassword, Action<string> log)
        {
            switch (kind)
            {
                case "gx7000": return CanonGxAddressBook.RegisterEmail(ip, name, email, adminPassword, log);
                case "kyocera":
                case "ma3500": return KyoceraAddressBook.RegisterEmail(ip, name, email, log, kind == "ma3500");
                case "n500": return CopierAbbr.RegisterN500Email(ip, name, email, favorite, log);
                case "d": return CopierAbbr.RegisterDSeriesEmail(ip, name, email, favorite, log);
                default: return CanonAddressBook.RegisterEmail(ip, name, email, log);
            }
        }

        /// <summary>Runs the delegate on the UI thread; after the window has closed it is dropped.</summary>
        public void UI(MethodInvoker action)
        {
            if (IsDisposed || Disposing) return;
            try
            {
                if (!IsHandleCreated) return;
                if (InvokeRequired) BeginInvoke(action); else action();
            }
            catch (ObjectDisposedException) { }
            catch (InvalidOperationException) { }
        }

        /// <summary>Navigation is locked while any screen is busy, so a job is not left behind half done.</summary>
        public void UpdateWorkState()
        {
            bool busy = _install != null && _install.Busy;
            foreach (Control c in _screens)
            {
                ScanPanelBase p = c as ScanPanelBase;
                if (p != null && p.Working) busy = true;
            }
            foreach (Button b in _nav) b.Enabled = !busy;
        }
    }
}
