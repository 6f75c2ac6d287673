using System.Text.RegularExpressions;

namespace PrinterSetup
{
    /// <summary>One driver of the catalog: the Windows driver name, its package id and the models it serves.</summary>
    class DriverEntry
    {
        public string Name = "", Package = "";
        // Regular expressions, matched case-insensitively against everything a device said about itself.
        public string[] Models = new string[0];

        public bool Fits(string text)
        {
            foreach (string m in Models ?? new string[0])
                if (!string.IsNullOrEmpty(m) && Regex.IsMatch(text ?? "", m, RegexOptions.IgnoreCase)) return true;
            return false;
        }
    }

    /// <summary>One driver package ZIP for one Windows architecture; Sha256 is checked after the download.</summary>
    class DriverPackage
    {
        public string Id = "", Arch = "", File = "", Sha256 = "";
    }
}
