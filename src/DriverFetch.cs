using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Web.Script.Serialization;

namespace PrinterSetup
{
    /// <summary>
    /// Asks the driver server to prepare a package for a model it has no driver listed for. The server
    /// answers a request id; polling "driver-requests/{id}" shows its state: queued or preparing (wait),
    /// review (a person must check the model first), ready (the driver is now in the catalog), refused.
    /// </summary>
    static class DriverFetch
    {
        const int PollMs = 2000;
        // Beyond this the user is told to come back later.
        static readonly TimeSpan MaxWait = TimeSpan.FromMinutes(5);

        public static DriverEntry Prepare(string model, string arch, string server, Action<string> report, Func<bool> cancelled, out Catalog refreshed)
        {
            refreshed = null;
            Dictionary<string, object> state = Ask(Downloader.Join(server, "driver-requests"),
                "model=" + Uri.EscapeDataString(model ?? "") + "&arch=" + Uri.EscapeDataString(arch ?? ""));
            string id = Field(state, "Id");
            DateTime until = DateTime.Now + MaxWait;
            for (int poll = 1; ; poll++)
            {
                string s = Field(state, "State");
                if (s == "refused")
                    throw new InvalidOperationException("NAS가 드라이버 요청을 받지 않았어요. " + Field(state, "Message"));
                if (s == "ready")
                {
                    report("드라이버가 준비됐어요. 드라이버 목록을 새로 받는 중...");
                    Catalog c = Catalog.From(server);
                    DriverEntry entry = c.Drivers.FirstOrDefault(d => d.Name == Field(state, "Driver"));
                    if (entry == null || c.PackageOf(entry.Package) == null)
                        throw new InvalidOperationException("NAS가 준비한 드라이버(" + Field(state, "Driver") + ")가 새 목록에 없어요. 고객센터로 연락 주세요.");
                    refreshed = c;
                    return entry;
                }
                // A review takes a person, far longer than anyone waits at this dialog.
                if (s == "review")
                    throw new InvalidOperationException("처음 확인하는 모델이라 관리자 검토가 필요해요.\r\n검토가 끝나면 [드라이버 자동 받기 · 설치]를 다시 눌러 주세요.");
                if (DateTime.Now > until)
                    throw new TimeoutException("NAS가 아직 드라이버를 준비하지 못했어요. 잠시 후 다시 시도해 주세요.");
                report("NAS에서 " + model + " 드라이버를 준비하고 있어요. (" + poll + "번째 확인)\r\n[대기 취소]를 누르면 기다리지 않고 닫아요.");
                for (int t = 0; t < PollMs; t += 100)
                {
                    if (cancelled()) return null;
                    Thread.Sleep(100);
                }
                state = Ask(Downloader.Join(server, "driver-requests/" + Uri.EscapeDataString(id)), null);
            }
        }

        static Dictionary<string, object> Ask(string url, string form)
        {
            Dictionary<string, object> d = null;
            try { d = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(Downloader.Text(url, form)); }
            catch (ArgumentException) { }
            if (d == null || Field(d, "Id").Length == 0)
                throw new InvalidOperationException("NAS의 드라이버 요청 응답을 읽지 못했어요.");
            return d;
        }

        static string Field(Dictionary<string, object> d, string key)
        {
            object v;
            return d.TryGetValue(key, out v) && v != null ? v.ToString() : "";
        }
    }
}
