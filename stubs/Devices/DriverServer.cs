// Stands in for the driver server ('NAS') the program's ServerUrls setting points at (not a real server):
// the driver catalog, driver package ZIPs built at start from the INF texts in nas/, the tool ZIPs,
// the driver-request API with each request's state, and the diagnostics upload. HTTP on port 80, no SNMP.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace Devices
{
    class DriverServer : Device
    {
        class Driver { public string Name, Package; public string[] Models; }
        class Request { public string Id, State, Message = ""; public Driver Driver; public int Polls; }

        // Every driver the server holds. The GX7000 driver is not listed at start: a request prepares it.
        static readonly Driver[] Held =
        {
            new Driver { Name = "SINDOH D450 Series PCL6", Package = "sindoh", Models = new[] { @"\bD4\d\d\b" } },
            new Driver { Name = "SINDOH N500 Series PCL6", Package = "sindoh", Models = new[] { @"\bN5\d\d\b" } },
            new Driver { Name = "KONICA MINOLTA C360SeriesPCL", Package = "konica", Models = new[] { @"bizhub C(220|280|360)\b" } },
            new Driver { Name = "Canon Generic Plus UFR II", Package = "canon-ufr2", Models = new[] { @"\biR-ADV\b", @"\bMF7\d\dC" } },
            new Driver { Name = "Kyocera ECOSYS M6630cidn KX", Package = "kyocera", Models = new[] { @"\bECOSYS M\d{4}" } },
            new Driver { Name = "FUJIFILM Apeos PCL 6", Package = "fujifilm", Models = new[] { @"\bApeos\b" } },
            new Driver { Name = "Canon GX7000 series", Package = "canon-gx", Models = new[] { @"\bGX7\d{3}\b" } },
        };
        static readonly string[] Arches = { "x64", "x86" };
        static readonly string[] Tools = { "box_sindoh", "box_canon", "box_kyocera", "box_fujifilm", "kyocera_ftp_utility", "canon_toolbox" };

        readonly object _lock = new object();
        readonly List<Driver> _listed;
        readonly Dictionary<string, byte[]> _files = new Dictionary<string, byte[]>();
        readonly Dictionary<string, Request> _requests = new Dictionary<string, Request>();
        /// <summary>Uploaded diagnostics by their stored name.</summary>
        public readonly Dictionary<string, byte[]> Uploads = new Dictionary<string, byte[]>();
        int _next;

        public DriverServer(string ip) : base(ip)
        {
            _listed = Held.Where(d => d.Package != "canon-gx").ToList();
            foreach (string t in Tools)
                _files["tools/" + t + ".zip"] = Zip(new Dictionary<string, string> { { "setup.exe", "Stand-in for the vendor's Windows installer of " + t + "." } });
        }

        protected override bool Snmp { get { return false; } }

        static string Inf(string package)
        {
            using (Stream s = typeof(DriverServer).Assembly.GetManifestResourceStream(package + ".inf"))
            using (var r = new StreamReader(s)) return r.ReadToEnd();
        }

        static byte[] Zip(Dictionary<string, string> files)
        {
            var ms = new MemoryStream();
            using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
                foreach (var f in files)
                    using (var w = new StreamWriter(zip.CreateEntry(f.Key).Open())) w.Write(f.Value);
            return ms.ToArray();
        }

        static string PackageFile(string package, string arch) { return "drivers/" + package + "_" + arch + ".zip"; }

        byte[] Package(string package, string arch)
        {
            byte[] zip;
            if (!_files.TryGetValue(PackageFile(package, arch), out zip))
            {
                string inf = Inf(package).Replace("{ARCH}", arch == "x64" ? "NTamd64" : "NTx86");
                string data = Regex.Match(inf, @"DataFile=(\S+)").Groups[1].Value;
                _files[PackageFile(package, arch)] = zip = Zip(new Dictionary<string, string> { { package + ".inf", inf }, { data, "*% stand-in printer data file\r\n" } });
            }
            return zip;
        }

        string CatalogJson()
        {
            var packages = new List<object>();
            foreach (string p in _listed.Select(d => d.Package).Distinct())
                foreach (string a in Arches)
                    using (var sha = SHA256.Create())
                        packages.Add(new { Id = p, Arch = a, File = PackageFile(p, a), Sha256 = BitConverter.ToString(sha.ComputeHash(Package(p, a))).Replace("-", "").ToLowerInvariant() });
            return new JavaScriptSerializer().Serialize(new { Drivers = _listed.Select(d => new { d.Name, d.Package, d.Models }), Packages = packages });
        }

        Request NewRequest(string model, string arch)
        {
            var r = new Request { Id = (++_next).ToString() };
            r.Driver = Held.FirstOrDefault(d => d.Models.Any(m => Regex.IsMatch(model, m, RegexOptions.IgnoreCase)));
            if (!Arches.Contains(arch)) { r.State = "refused"; r.Message = "이 Windows 종류(" + arch + ")용 드라이버는 준비하지 않아요."; }
            else if (model.Trim().Length == 0) { r.State = "refused"; r.Message = "모델 이름이 없어요."; }
            else if (r.Driver == null) r.State = "review";
            else r.State = _listed.Contains(r.Driver) ? "ready" : "preparing";
            _requests[r.Id] = r;
            return r;
        }

        // A held package is ready on the second poll and from then on listed in the catalog.
        void Poll(Request r)
        {
            if (r.State == "preparing" && ++r.Polls >= 2)
            {
                if (!_listed.Contains(r.Driver)) _listed.Add(r.Driver);
                r.State = "ready";
            }
        }

        static HttpResponse Json(object o) { return HttpResponse.Text(new JavaScriptSerializer().Serialize(o), "application/json; charset=utf-8"); }

        static object Answer(Request r)
        {
            return new { r.Id, r.State, Driver = r.State == "ready" ? r.Driver.Name : "", r.Message };
        }

        protected override HttpResponse Handle(HttpRequest req)
        {
            string path = req.Path.TrimStart('/');
            lock (_lock)
            {
                byte[] file;
                if (req.Method == "GET" && path == "catalog") return HttpResponse.Text(CatalogJson(), "application/json; charset=utf-8");
                if (req.Method == "GET" && _files.TryGetValue(path, out file)) return new HttpResponse { ContentType = "application/zip", Body = file };
                if (req.Method == "POST" && path == "driver-requests")
                {
                    var form = req.Form;
                    string model, arch;
                    form.TryGetValue("model", out model); form.TryGetValue("arch", out arch);
                    return Json(Answer(NewRequest(model ?? "", arch ?? "")));
                }
                Request r;
                if (req.Method == "GET" && path.StartsWith("driver-requests/") && _requests.TryGetValue(path.Substring(16), out r))
                {
                    Poll(r);
                    return Json(Answer(r));
                }
                if (req.Method == "POST" && path == "diagnostics/upload")
                {
                    string given = Regex.Replace(Path.GetFileName(req.Header("X-File-Name")), @"[^\w.-]", "_");
                    string name = DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + (++_next) + "-" + (given.Length > 0 ? given : "report.zip");
                    Uploads[name] = req.Body;
                    return HttpResponse.Text(name, "text/plain; charset=utf-8");
                }
                return HttpResponse.NotFound();
            }
        }
    }
}
