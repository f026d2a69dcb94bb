using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DallaTec.Data;

/// <summary>
/// 中继补传队列：没发出去的中继请求落在数据目录 relay_outbox/*.json，
/// 形如 {"url":"…","method":"POST","body":"…json…","tries":0,"next":"…"}。
/// 启动后在后台逐个重发（带中转凭据），2xx 就删掉，失败按次数退避（最长 1 小时）再试。
/// </summary>
public static class RelayOutbox
{
    private const int FirstDelayMs = 3000;
    private const int EveryMs = 30_000;
    private static int _started;
    private static readonly HttpClient Http = RelayHttp.Create(TimeSpan.FromSeconds(20));

    private static string Dir => Path.Combine(AppDb.DataDir, "relay_outbox");

    /// <summary>开后台补传（幂等）。</summary>
    public static void Start()
    {
        if (Interlocked.Exchange(ref _started, 1) != 0) return;
        _ = Task.Run(async () =>
        {
            await Task.Delay(FirstDelayMs).ConfigureAwait(false);
            while (true)
            {
                try { await DrainAsync().ConfigureAwait(false); }
                catch (Exception ex) { LogService.Warn("[中继补传] 本轮出错：" + ex.Message); }
                await Task.Delay(EveryMs).ConfigureAwait(false);
            }
        });
    }

    private static async Task DrainAsync()
    {
        if (string.IsNullOrEmpty(AppDb.DataDir) || !Directory.Exists(Dir)) return;
        int sent = 0, failed = 0;
        foreach (var file in Directory.GetFiles(Dir, "*.json").OrderBy(f => f, StringComparer.Ordinal))
        {
            JsonObject item;
            try { item = JsonNode.Parse(File.ReadAllText(file)) as JsonObject ?? throw new FormatException("不是 JSON 对象"); }
            catch (Exception ex)
            {
                LogService.Warn("[中继补传] 坏文件，跳过：" + Path.GetFileName(file) + " · " + ex.Message);
                continue;
            }
            var url = (string?)item["url"] ?? "";
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || (uri.Scheme != "http" && uri.Scheme != "https"))
            {
                LogService.Warn("[中继补传] 地址无效，丢弃：" + Path.GetFileName(file));
                TryDelete(file);
                continue;
            }
            if (DateTime.TryParse((string?)item["next"], null, System.Globalization.DateTimeStyles.RoundtripKind, out var next) && next > DateTime.UtcNow)
                continue;   // 还在退避期

            var method = ((string?)item["method"] ?? "POST").Trim().ToUpperInvariant();
            var body = item["body"] is JsonValue v && v.TryGetValue<string>(out var s) ? s : item["body"]?.ToJsonString() ?? "";
            string err;
            try
            {
                using var req = new HttpRequestMessage(new HttpMethod(method.Length > 0 ? method : "POST"), uri);
                if (method != "GET") req.Content = new StringContent(body, Encoding.UTF8, "application/json");
                using var resp = await Http.SendAsync(req).ConfigureAwait(false);
                if (resp.IsSuccessStatusCode)
                {
                    TryDelete(file);
                    sent++;
                    continue;
                }
                err = "HTTP " + (int)resp.StatusCode;
            }
            catch (Exception ex) { err = ex.Message; }

            // 失败：记次数，按 30 秒 × 2^次数 退避，最长 1 小时
            var tries = ((int?)item["tries"] ?? 0) + 1;
            var wait = TimeSpan.FromSeconds(Math.Min(3600, 30 * Math.Pow(2, Math.Min(tries, 10))));
            item["tries"] = tries;
            item["next"] = DateTime.UtcNow.Add(wait).ToString("o");
            item["last_error"] = err;
            try { File.WriteAllText(file, item.ToJsonString()); } catch { }
            failed++;
        }
        if (sent + failed > 0) LogService.Info($"[中继补传] 补发成功 {sent} 条，失败 {failed} 条（稍后再试）");
    }

    private static void TryDelete(string file)
    {
        try { File.Delete(file); } catch { }
    }
}
