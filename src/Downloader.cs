using System;

namespace PrinterSetup
{
    static class Downloader
    {
        public static void DownloadFile(string baseUrl, string relativeFile, string targetFile, Action<int> progress) { throw new NotImplementedException("Downloader.DownloadFile: [C]"); }
    }
}
