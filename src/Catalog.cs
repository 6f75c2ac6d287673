using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;

namespace PrinterSetup
{
    /// <summary>
    /// The driver server's list of drivers (matched to devices by model patterns) and of the packages that
    /// hold them per Windows architecture. Read from the server's "catalog" JSON.
    /// </summary>
    class Catalog
    {
        public List<DriverEntry> Drivers = new List<DriverEntry>();
        public List<DriverPackage> Packages = new List<DriverPackage>();
        /// <summary>The server this catalog came from; its packages and requests go to the same server.</summary>
        public string ServerUrl { get; private set; }

        public static string MyArch { get { return Environment.Is64BitOperatingSystem ? "x64" : "x86"; } }

        /// <summary>The catalog of the first server in Settings.ServerUrls that answers, or null when none does.</summary>
        public static Catalog Load(Action<string> log)
        {
            foreach (string url in Settings.ServerUrls)
            {
                try { return From(url); }
                catch (Exception ex) { log("드라이버 목록을 받지 못했어요: " + url + " (" + ex.Message + ")"); }
            }
            return null;
        }

        public static Catalog From(string serverUrl)
        {
            return Parse(Downloader.Text(Downloader.Join(serverUrl, "catalog"), null), serverUrl);
        }

        internal static Catalog Parse(string json, string serverUrl)
        {
            Catalog c = null;
            try { c = new JavaScriptSerializer().Deserialize<Catalog>(json); }
            catch (ArgumentException) { }
            catch (InvalidOperationException) { }
            if (c == null || c.Drivers == null || c.Packages == null)
                throw new InvalidDataException("드라이버 목록의 형식이 올바르지 않아요.");
            c.ServerUrl = serverUrl;
            return c;
        }

        /// <summary>The first driver (in catalog order) whose pattern matches what the device reported, or null.</summary>
        public DriverEntry Match(DeviceInfo device)
        {
            string text = device.Combined;
            if (text.Length == 0) return null;
            return Drivers.FirstOrDefault(d => d.Fits(text));
        }

        /// <summary>The package of that id for this PC's architecture, or null when the catalog has none.</summary>
        public DriverPackage PackageOf(string package)
        {
            return Packages.FirstOrDefault(p => p.Id == package && string.Equals(p.Arch, MyArch, StringComparison.OrdinalIgnoreCase));
        }
    }
}
