using System.Diagnostics;
using System.Net.Http;

namespace DallaTec.Data;

/// <summary>手机同步用的云端连通检查。地址取设置 phone_sync_url，没设就用授权云端地址（wb_cloud_server）。</summary>
public static class PhoneSync
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(5) };

    /// <summary>探一次云端：{ ok, ms, url, status | error }。界面线程上同步等它，所以全程不回到调用线程。</summary>
    public static async Task<object> PingAsync()
    {
        var url = (WorkspaceService.GetSetting("phone_sync_url", "") ?? "").Trim();
        if (url.Length == 0) url = WbLicense.Cloud();
        if (!url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) && !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            url = "http://" + url;
        var sw = Stopwatch.StartNew();
        try
        {
            using var resp = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
            var ms = sw.ElapsedMilliseconds;
            var status = (int)resp.StatusCode;
            // 有 HTTP 应答（非 5xx）就算云端在线
            return new { ok = status < 500, ms, url, status };
        }
        catch (Exception ex)
        {
            var msg = ex is TaskCanceledException ? "超时（5 秒）" : ex.GetBaseException().Message;
            return new { ok = false, ms = sw.ElapsedMilliseconds, url, error = msg };
        }
    }
}
