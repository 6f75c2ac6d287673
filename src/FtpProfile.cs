/*
 * Saves the FTP folder, user name and port as child elements of an "ftp" root in an XML file, and
 * loads them back with checks. FileName gives the default path under the common application data
 * folder.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.Linq;

namespace PrinterSetup
{
    class FtpProfile
    {
        public string Folder, User;
        public static string FileName
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "MELTATRASetup", "ftp-settings.xml"); }
        }
        public int Port;

        public void Save(string file)
        {
            // GetFullPath first, so a bare relative file name still yields a directory to create.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(file)));
            var doc = new XDocument(new XElement("ftp", new XElement("folder", Folder),
                new XElement("user", User), new XElement("port", Port)));
            doc.Save(file);
        }

        public static FtpProfile Load(string file)
        {
            // A missing file gives null rather than an error.
            if (!File.Exists(file)) return null;
            // With DTDs prohibited, a file that contains one fails to load instead of being
            // expanded.
            using (var reader = XmlReader.Create(file, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }))
            {
                var root = XDocument.Load(reader).Root;
                int port;
                // A missing or non-numeric port fails TryParse, and a value outside 1–65535 is
                // also rejected.
                if (root == null || root.Name != "ftp" || !int.TryParse((string)root.Element("port"), out port) || port < 1 || port > 65535)
                    throw new Exception("FTP 저장 설정을 확인해 주세요.");
                var folder = (string)root.Element("folder");
                var user = (string)root.Element("user");
                if (string.IsNullOrWhiteSpace(folder) || string.IsNullOrWhiteSpace(user))
                    throw new Exception("FTP 저장 설정이 비어 있어요.");
                return new FtpProfile { Folder = folder, User = user, Port = port };
            }
        }
    }
}
