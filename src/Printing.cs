using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace PrinterSetup
{
    /// <summary>
    /// Installs a row's printers: the driver package from the catalog's server (downloaded, checked against
    /// the catalog's SHA-256, extracted), the driver, a TCP/IP port, then one printer per option with the
    /// option written into the printer's defaults. Progress messages are what InstallView shows in the row.
    /// </summary>
    class Printing
    {
        // DEVMODEW offsets: dmFields, dmColor, dmDuplex; the field bits that say the values are set.
        const int FieldsAt = 72, ColorAt = 92, DuplexAt = 94, DM_COLOR = 0x800, DM_DUPLEX = 0x1000;
        // PRINTER_INFO_8: the defaults every user of the printer starts from.
        const uint GlobalDefaults = 8;

        readonly Catalog _catalog;
        readonly Action<string> _log;
        /// <summary>True when the last Install failed because this PC's driver package was not to be had.</summary>
        public bool LastPackageMissing;

        public Printing(Catalog catalog, Action<string> log) { _catalog = catalog; _log = log; }

        public bool Install(PrinterJob job, Action<string> progress, List<string> done, out string defaultName)
        {
            LastPackageMissing = false;
            string step = "드라이버 준비";
            bool ok = false;
            try
            {
                string inf = PreparePackage(job.Driver, progress);
                step = "드라이버 설치";
                progress("드라이버 설치 중...");
                Spooler.AddDriver(inf, job.Driver.Name);
                step = "포트 만들기";
                string port = Spooler.AddPort(job.Ip);
                List<string> unsure = new List<string>();
                foreach (PrintOption o in job.Options)
                {
                    string name = job.NameFor(o);
                    step = "프린터 추가 (" + name + ")";
                    progress(name + " 추가 중...");
                    if (job.Replace && Native.PrinterExists(name)) Spooler.Delete(name);
                    Spooler.AddPrinter(name, job.Driver.Name, port);
                    done.Add(name);
                    step = "인쇄 설정 저장 (" + name + ")";
                    string warning = WritePreset(new Spooler(), name, o);
                    if (warning != null) unsure.Add(warning);
                }
                string finished = "설치 완료: 프린터 " + job.Options.Count + "개" + (unsure.Count > 0 ? " · " + string.Join(", ", unsure.ToArray()) : "");
                _log(job.BaseName + " " + finished);
                progress(finished);
                ok = true;
            }
            catch (Exception ex)
            {
                string failed = "실패: " + step + " - " + ex.Message;
                _log(job.BaseName + " " + failed);
                progress(failed);
            }
            defaultName = job.DefaultName != null && done.Contains(job.DefaultName) ? job.DefaultName : null;
            return ok;
        }

        /// <summary>Downloads, checks and extracts the driver's package; answers the INF that names the driver.</summary>
        internal string PreparePackage(DriverEntry driver, Action<string> progress)
        {
            DriverPackage p = _catalog.PackageOf(driver.Package);
            if (p == null)
            {
                LastPackageMissing = true;
                throw new FileNotFoundException("이 PC(" + Catalog.MyArch + ")용 드라이버 패키지가 목록에 없어요.");
            }
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MELTATRASetup", "drivers");
            string zip = Path.Combine(dir, p.Id + "_" + p.Arch + ".zip");
            progress("드라이버 받는 중...");
            try { Downloader.DownloadFile(_catalog.ServerUrl, p.File, zip, delegate(int pct) { progress("드라이버 받는 중... " + pct + "%"); }); }
            catch (FileNotFoundException) { LastPackageMissing = true; throw; }
            progress("드라이버 파일 확인 중...");
            string hash;
            using (SHA256 sha = SHA256.Create())
            using (FileStream f = File.OpenRead(zip))
                hash = BitConverter.ToString(sha.ComputeHash(f)).Replace("-", "");
            if (!hash.Equals(p.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                File.Delete(zip);
                throw new InvalidDataException("받은 드라이버 파일이 목록과 달라요. 다시 시도해 주세요.");
            }
            string target = Path.Combine(dir, p.Id + "_" + p.Arch);
            if (Directory.Exists(target)) Directory.Delete(target, true);
            SafeExtract(zip, target);
            // The INF names its models in quotes, on the model line or in [Strings].
            string inf = Directory.GetFiles(target, "*.inf", SearchOption.AllDirectories)
                .FirstOrDefault(f => File.ReadAllText(f).IndexOf("\"" + driver.Name + "\"", StringComparison.OrdinalIgnoreCase) >= 0);
            if (inf == null) throw new InvalidDataException("드라이버 패키지에 " + driver.Name + " 이(가) 없어요.");
            return inf;
        }

        /// <summary>
        /// Writes the option's colour and sides into the printer's defaults through the driver, then reads
        /// the saved defaults back. Answers null when they stuck, else the warning for the user.
        /// </summary>
        internal static string WritePreset(IPrintDefaults spooler, string printer, PrintOption option)
        {
            if (option.Color == 0 && option.Duplex == 0) return null;
            IntPtr h = spooler.Open(printer), mode = IntPtr.Zero, merged = IntPtr.Zero;
            try
            {
                int size = spooler.Size(h, printer);
                if (size < DuplexAt + 2) throw new InvalidOperationException(printer + " 의 인쇄 기본 설정을 읽지 못했어요.");
                mode = Marshal.AllocHGlobal(size);
                merged = Marshal.AllocHGlobal(size);
                if (spooler.Load(h, printer, mode) < 0) throw new InvalidOperationException(printer + " 의 인쇄 기본 설정을 읽지 못했어요.");
                int fields = Marshal.ReadInt32(mode, FieldsAt);
                if (option.Color != 0) { fields |= DM_COLOR; Marshal.WriteInt16(mode, ColorAt, option.Color); }
                if (option.Duplex != 0) { fields |= DM_DUPLEX; Marshal.WriteInt16(mode, DuplexAt, option.Duplex); }
                Marshal.WriteInt32(mode, FieldsAt, fields);
                // The driver merges the request into a valid DEVMODE of its own; what it cannot do it drops.
                if (spooler.Merge(h, printer, merged, mode) < 0) throw new InvalidOperationException(printer + " 드라이버가 인쇄 설정을 받지 않았어요.");
                spooler.Save(h, GlobalDefaults, merged);
                byte[] back = spooler.Read(h, GlobalDefaults);
                bool color = Kept(back, DM_COLOR, ColorAt, option.Color), sides = Kept(back, DM_DUPLEX, DuplexAt, option.Duplex);
                if (color && sides) return null;
                PrintOption lost = new PrintOption { Color = color ? (short)0 : option.Color, Duplex = sides ? (short)0 : option.Duplex };
                return printer + ": " + lost.Label + " 설정 확인 필요";
            }
            finally
            {
                if (mode != IntPtr.Zero) Marshal.FreeHGlobal(mode);
                if (merged != IntPtr.Zero) Marshal.FreeHGlobal(merged);
                spooler.Close(h);
            }
        }

        static bool Kept(byte[] mode, int field, int at, short value)
        {
            return value == 0 || (mode != null && mode.Length >= at + 2
                && (BitConverter.ToInt32(mode, FieldsAt) & field) != 0 && BitConverter.ToInt16(mode, at) == value);
        }

        public void SetDefault(string name)
        {
            Spooler.MakeDefault(name);
            _log("기본 프린터: " + name);
        }

        public static void PrintTestPage(string name)
        {
            // printui /k prints the spooler's own test page, as the printer's properties dialog does.
            Process.Start(new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "rundll32.exe"),
                "printui.dll,PrintUIEntry /k /n \"" + name + "\"") { UseShellExecute = false });
        }

        /// <summary>
        /// Extracts every entry under dir, after checking them all: an entry that would land outside dir
        /// (.., a rooted or drive path, with either slash) refuses the whole archive.
        /// </summary>
        public static void SafeExtract(string zip, string dir)
        {
            string root = Path.GetFullPath(dir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            using (ZipArchive archive = ZipFile.OpenRead(zip))
            {
                List<KeyValuePair<ZipArchiveEntry, string>> plan = new List<KeyValuePair<ZipArchiveEntry, string>>();
                foreach (ZipArchiveEntry e in archive.Entries)
                {
                    string name = e.FullName.Replace('\\', '/');
                    string target = Path.GetFullPath(Path.Combine(root, name.Replace('/', Path.DirectorySeparatorChar)));
                    if (name.StartsWith("/") || name.Contains(":") || !target.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException("압축 파일에 폴더 밖으로 풀리는 항목이 있어 풀지 않았어요: " + e.FullName);
                    plan.Add(new KeyValuePair<ZipArchiveEntry, string>(e, target));
                }
                foreach (var p in plan)
                {
                    if (p.Key.FullName.EndsWith("/") || p.Key.FullName.EndsWith("\\")) { Directory.CreateDirectory(p.Value); continue; }
                    Directory.CreateDirectory(Path.GetDirectoryName(p.Value));
                    p.Key.ExtractToFile(p.Value, true);
                }
            }
        }
    }
}
