using System;

namespace PrinterSetup
{
    static class Native
    {
        public static bool PrinterExists(string name) { throw new NotImplementedException("Native.PrinterExists: [D]"); }
        /// <summary>The folder an SMB share of this name points at, or null when there is no such share.</summary>
        public static string SharePath(string share)
        {
            try
            {
                string name = share.Replace("\\", "\\\\").Replace("'", "\\'");
                using (var search = new System.Management.ManagementObjectSearcher("SELECT Path FROM Win32_Share WHERE Name='" + name + "'"))
                    foreach (System.Management.ManagementBaseObject found in search.Get()) return (string)found["Path"];
                return null;
            }
            catch (Exception ex) { throw new Exception("이 PC의 공유 정보를 읽지 못했어요: " + ex.Message); }
        }
    }
}
