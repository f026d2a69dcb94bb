namespace DallaTec.Data;

/// 全景体检：把各服务现成的 Status() 一次拢齐，再带上一致性自检。
/// 每一项单独包一层，哪项出错只记那一项；播放器窗口那项在没有界面的环境里会记成出错。
public static class PanoramaService
{
    private sealed record Item(string name, bool ok, long ms, object? data, string error);

    private static Item Part(string name, Func<object> read)
    {
        var t0 = DateTime.Now;
        try
        {
            var data = read();
            return new Item(name, true, (long)(DateTime.Now - t0).TotalMilliseconds, data, "");
        }
        catch (Exception e)
        {
            return new Item(name, false, (long)(DateTime.Now - t0).TotalMilliseconds, null, e.GetType().Name + ": " + e.Message);
        }
    }

    public static object Run()
    {
        var parts = new List<Item>
        {
            Part("license", () => LicenseService.Status()),
            Part("netgate", () => NetGate.Status()),
            Part("framework", () => FrameworkService.Status()),
            Part("studio", () => StudioServer.Status()),
            Part("compute", () => ComputePeers.Snapshot()),
            Part("clone", () => CloneService.GetStatus()),
            Part("qa", () => NodeQaClient.Status()),
            Part("tts_batch", () => TtsBatch.GetProgress()),
            Part("namebank", () => NameBank.Status()),
            Part("pad", () => PadService.Status()),
            Part("announce", () => AnnounceService.Status()),
            Part("active_danmu", () => ActiveDanmuService.Status()),
            Part("live_reply", () => LiveReplyService.Stats()),
            Part("guard", () => GuardService.Status()),
            Part("risk", () => RiskScoreService.Status()),
            Part("rhythm", () => RhythmService.Status()),
            Part("update", () => UpdateService.Status()),
            Part("backup", () => BackupService.Status()),
            Part("player", () => PlayerService.State()),
            Part("consistency", () => ConsistencyService.Run()),
        };
        var failed = parts.Count(p => !p.ok);
        return new { ok = failed == 0, at = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), total = parts.Count, failed, parts };
    }
}
