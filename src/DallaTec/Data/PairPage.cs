/*
 * Builds the phone landing page shown after a pairing scan. The page confirms that the phone
 * reached the workbench over the local network and walks the user through binding inside the app.
 * A fixed HTML template holds two tokens, and Render swaps them for HTML-encoded values on each
 * call.
 */
namespace DallaTec.Data
{
    /// <summary>
    /// 扫码配对后给手机看的落地页。
    ///
    /// 内容故意用最保守的写法（纯 HTML + 内联样式，不依赖任何外链资源）。
    /// </summary>
    internal static class PairPage
    {
        /// <summary>
        /// The template holds exactly one {{NAME}} and one {{VERSION}} token. The CSS uses only
        /// single braces, so Replace cannot match inside the styles. The literal "v" before
        /// {{VERSION}} means callers should pass a bare number such as "1.2.0", which renders as
        /// "v1.2.0".
        /// </summary>
        private const string Html = "<!doctype html>\n" +
            "<html lang=\"zh-CN\">\n" +
            "<head>\n" +
            "<meta charset=\"utf-8\">\n" +
            "<meta name=\"viewport\" content=\"width=device-width,initial-scale=1,viewport-fit=cover\">\n" +
            "<title>已连上工作台</title>\n" +
            "<style>\n" +
            ":root{--g:#12A57C;--ink:#14212b;--sub:#5b6b76;--bg:#f4f7f6}\n" +
            "*{box-sizing:border-box;-webkit-tap-highlight-color:transparent}\n" +
            "body{margin:0;background:var(--bg);color:var(--ink);font:16px/1.65 -apple-system,BlinkMacSystemFont,\"PingFang SC\",\"Microsoft YaHei\",sans-serif}\n" +
            ".wrap{max-width:520px;margin:0 auto;padding:26px 18px 36px}\n" +
            ".card{background:#fff;border-radius:18px;padding:22px 20px;box-shadow:0 6px 24px rgba(20,33,43,.07)}\n" +
            ".ok{display:flex;align-items:center;gap:10px;font-size:20px;font-weight:700;color:var(--g)}\n" +
            ".dot{width:34px;height:34px;border-radius:50%;background:var(--g);color:#fff;display:flex;align-items:center;justify-content:center;font-size:19px;flex:none}\n" +
            ".big{font-size:14px;color:var(--sub);margin:8px 0 0;word-break:break-all}\n" +
            ".sec{margin-top:18px;font-size:14px;color:var(--sub)}\n" +
            "ol{margin:8px 0 0;padding-left:20px;font-size:15px;color:var(--ink)}\n" +
            "li{margin:7px 0}\n" +
            "li b{font-weight:600}\n" +
            ".tip{margin-top:16px;background:#eef8f4;border:1px solid #cdece0;border-radius:12px;padding:12px 14px;font-size:14px;color:#116b53}\n" +
            ".foot{margin-top:18px;text-align:center;font-size:12px;color:#93a3ad}\n" +
            "</style>\n" +
            "</head>\n" +
            "<body>\n" +
            "<div class=\"wrap\">\n" +
            "  <div class=\"card\">\n" +
            "    <div class=\"ok\"><span class=\"dot\">✓</span>已连上工作台</div>\n" +
            "    <div class=\"big\">{{NAME}} · v{{VERSION}}</div>\n" +
            "    <div class=\"sec\">手机和电脑在同一个局域网，网络是通的。</div>\n" +
            "    <div class=\"sec\"><b>接着绑定（三步）：</b></div>\n" +
            "    <ol>\n" +
            "      <li>打开 <b>云帆AI直播 ProMax</b></li>\n" +
            "      <li>进 <b>我的</b> → <b>扫码绑定工作台</b></li>\n" +
            "      <li>用 App 里的<b>扫一扫</b>，重扫工作台上那张二维码</li>\n" +
            "    </ol>\n" +
            "    <div class=\"tip\">你现在是用相机 / 微信扫开的：这说明网络没问题，绑定要在 App 里完成。</div>\n" +
            "  </div>\n" +
            "  <div class=\"foot\">云帆AI直播 · 工作台配对页</div>\n" +
            "</div>\n" +
            "</body>\n" +
            "</html>";

        /// <summary>
        /// Returns the complete page as one string with no I/O, so it can be called freely for
        /// every request.
        /// </summary>
        public static string Render(string name, string version)
        {
            // A null, empty or whitespace-only name falls back to a fixed default label. The name
            // is encoded before insertion, so "A<b>" renders as the text "A&lt;b&gt;" rather than
            // as markup.
            string safeName = System.Net.WebUtility.HtmlEncode(
                string.IsNullOrWhiteSpace(name) ? "云帆AI直播工作台" : name);
            // A null version becomes empty, which leaves a lone "v" after the separator.
            string safeVer = System.Net.WebUtility.HtmlEncode(version ?? "");
            return Html.Replace("{{NAME}}", safeName).Replace("{{VERSION}}", safeVer);
        }
    }
}
