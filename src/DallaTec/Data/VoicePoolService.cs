/*
 * Talks to a remote voice-pool node over HTTP to list its reference voices, play one locally, copy
 * one into the local clone samples folder, edit a voice's labels and upload a WAV chosen in a file
 * dialog. Each network call first walks Candidates(): FindJson probes every node with a
 * short-timeout GET of the voice list, while GetWav fetches audio until a body passes the
 * RIFF/WAVE header check. Req builds every request, so the node key header is added in one place.
 * Public methods catch all exceptions and return an object carrying ok plus either the node used
 * or an error text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace DallaTec.Data
{
    /// <summary>
    /// 总部统一管理的「音色池」 —— 查看 / 上传 / 属性修改 / 试听。
    ///
    ///   · 取音色池 = 读网络：GET 节点的 /node/learn/voices。
    ///   · 拉回本机 = 把一条参考音落进《声音克隆》的 samples 目录。
    /// 连不到总部 时必须告知「读不到」，绝不装作成功。
    /// </summary>
    public static class VoicePoolService
    {
        /// <summary>
        /// The probe client has a 3-second timeout so an unreachable candidate costs little while
        /// scanning; Http allows 3 minutes for audio downloads and uploads up to MaxUploadBytes.
        /// </summary>
        private static readonly HttpClient Probe = RelayHttp.Create(TimeSpan.FromSeconds(3));
        private static readonly HttpClient Http = RelayHttp.Create(TimeSpan.FromMinutes(3));

        /// <summary>
        /// Re-read on every access, so a changed voice_pool_relay setting applies to the next
        /// request. A blank value, or one made only of slashes, falls back to the built-in address.
        /// The trailing slash is stripped so appending "/node/..." does not double it.
        /// </summary>
        private static string DefNode => (WorkspaceService.GetSetting("voice_pool_relay", "") ?? "").Trim().TrimEnd('/') is { Length: > 0 } vr ? vr : "https://live.relay-hq.example/api/compute/relay";   // 设置 voice_pool_relay 可改音色池中转

        /// <summary>上传上限：60MB。客户端先拦一次，省一条大上行。</summary>
        public const int MaxUploadBytes = 62914560; // 60MB

        /// <summary>
        /// 总部节点的访问密钥（设置项 voice_pool_key）。为空则不发。
        /// </summary>
        private static string NodeKey() {
            // A failure while reading settings counts as no key, so requests go out without the
            // header.
            try { return (WorkspaceService.GetSetting("voice_pool_key", "") ?? "").Trim(); }
            catch { return ""; }
        }

        /// <summary>所有请求都走这里 —— 集中带访问密钥。</summary>
        private static HttpRequestMessage Req(HttpMethod m, string url)
        {
            var q = new HttpRequestMessage(m, url);
            var k = NodeKey();
            // TryAddWithoutValidation sends the key as-is without header-value parsing; an empty
            // key adds no header.
            if (k.Length > 0) q.Headers.TryAddWithoutValidation("X-Node-Key", k);
            return q;
        }

        // ---------- 候选节点 ----------

        /// <summary>
        /// 默认只用线上中心；局域网节点只有调试开关打开（<see cref="ComputePeers.HqDebug"/>=true）
        /// 才参与探测。
        /// </summary>
        public static List<string> Candidates()
        {
            var list = new List<string>();
            // With the debug switch off the list holds exactly one entry, the default relay, so
            // saved and LAN nodes are ignored.
            if (!ComputePeers.HqDebug) { list.Add(DefNode); return list; }
            // 优先用户在设置里记住的那个节点
            try { Add(WorkspaceService.GetSetting("voice_pool_node", ""), list); } catch { }
            // List order is probe priority: saved node, then discovered peer URLs, then the
            // default last. Errors reading either source are swallowed so the default is still
            // tried.
            try { foreach (var u in ComputePeers.NodeUrls()) Add(u, list); } catch { }
            Add(DefNode, list);
            return list;
        }
        private static void Add(string u, List<string> list)
        {
            u = (u ?? "").Trim().TrimEnd('/');
            if (u.Length > 0 && !list.Contains(u)) list.Add(u);
        }

        private static string Trim(string s, int n)
        {
            // Flattens line breaks so server text fits a one-line error; with n=150, a
            // 400-character body keeps 150 characters plus an ellipsis.
            s = (s ?? "").Replace("\r", " ").Replace("\n", " ").Trim();
            return s.Length <= n ? s : s.Substring(0, n) + "…";
        }

        /// <summary>
        /// 轮流试候选节点：命中第一个在 /node/learn/voices 返回 JSON 的。
        /// </summary>
        private static bool FindJson(out string node, out string json, out string err)
        {
            node = ""; json = ""; err = "";
            // Stops at the first node that returns success with a body starting with a brace.
            // Otherwise err holds only the last candidate's failure: either the status code with a
            // body excerpt, or the exception type with its message.
            foreach (var b in Candidates())
            {
                try
                {
                    using var q = Req(HttpMethod.Get, b + "/node/learn/voices");
                    // Synchronous send on the short-timeout client, so a dead node gives up after
                    // 3 seconds before the next one is tried.
                    using var r = Probe.Send(q);
                    var s = r.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                    if (r.IsSuccessStatusCode && s.TrimStart().StartsWith("{")) { node = b; json = s; err = ""; return true; }
                    err = (int)r.StatusCode + " " + Trim(s, 150);
                }
                catch (Exception e) { err = e.GetType().Name + ": " + Trim(e.Message, 120); }
            }
            return false;
        }

        // ---------- 列表 ----------

        /// <summary>读总部音色池，原样返回，并附上命中的节点。</summary>
        public static object List()
        {
            try
            {
                // The node's JSON is returned with node and ok added, overwriting any same-named
                // keys the server sent.
                if (!FindJson(out var node, out var json, out var err)) return NoNode(err);
                var dict = AsDict(json);
                dict["node"] = node;
                dict["ok"] = true;
                return dict;
            }
            catch (Exception e) { return new { ok = false, error = "读音色池出错：" + e.Message }; }
        }

        // ---------- 原始参考音试听 ----------

        /// <summary>
        /// 试听总部音色池的一条原始参考音：
        ///   服务端返 wav 字节 → 落到本机数据目录的 pool_preview → <see cref="LocalSpeaker.Play"/>。
        /// </summary>
        public static object Preview(string fp, string name)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(fp) && string.IsNullOrWhiteSpace(name)) return new { ok = false, error = "没给 fp / name —— 不知道放哪一条" };
                // GetWav walks the candidates itself, so no FindJson probe is needed first.
                var wav = GetWav("/node/learn/voices/file" + Qs(fp, name), out var node, out var err);
                if (wav == null) return new { ok = false, error = "取不到这一条参考音 —— " + err };
                var dir = Path.Combine(AppDb.DataDir, "pool_preview");
                Directory.CreateDirectory(dir);
                // The file is named from name, or fp when name is blank. Previewing the same voice
                // again therefore overwrites the earlier preview file instead of piling up copies.
                var stem = SafeName(string.IsNullOrWhiteSpace(name) ? fp : name) + ".wav";
                var file = Path.Combine(dir, stem);
                File.WriteAllBytes(file, wav);
                // ok and playing both echo Play's return value; the other fields are read from
                // LocalSpeaker right after the call.
                var played = LocalSpeaker.Play(new[] { file }, true);
                return new
                {
                    ok = played, playing = played, preview = Path.GetFileNameWithoutExtension(stem),
                    audible = LocalSpeaker.LastAudible, muted = LocalSpeaker.LastMuted,
                    volume = Math.Round(LocalSpeaker.LastVolume, 3),
                    device = LocalSpeaker.LastDevice, warning = LocalSpeaker.LastWarning,
                    autoUnmuted = LocalSpeaker.LastAutoUnmuted, bytes = wav.Length, node, file
                };
            }
            catch (Exception e) { return new { ok = false, error = "试听失败：" + e.Message }; }
        }

        // ---------- 拉回本机音色库 ----------

        /// <summary>
        /// 把总部音色池的一条参考音拉回本机音色库（《声音克隆》的 samples 目录）。
        ///   · 字节一模一样的文件已经在库里 → 不再落一份，只返它（skipped=true）；
        ///   · 同文件名不同内容 → 落带后缀的名字，绝不覆盖原件；
        ///   · setHost 时顺手设为「主播」。
        /// </summary>
        public static object Fetch(string fp, string name, bool setHost)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(fp) && string.IsNullOrWhiteSpace(name)) return new { ok = false, error = "没给 fp / name —— 不知道拉哪一条" };
                var wav = GetWav("/node/learn/voices/file" + Qs(fp, name), out var node, out var err);
                if (wav == null) return new { ok = false, error = "取不到这一条参考音 —— " + err };

                var dir = CloneService.SamplesDir;
                Directory.CreateDirectory(dir);

                // ---- 字节相同的已有文件 不额外落一份 ----
                string existing = null;
                // Duplicate scan: a length mismatch skips the full read, so only equal-length
                // files are compared byte for byte. Files that cannot be read are ignored.
                foreach (var f in Directory.EnumerateFiles(dir, "*.wav"))
                {
                    try
                    {
                        var fi = new FileInfo(f);
                        if (fi.Length != wav.Length) continue;
                        if (MemoryExtensions.SequenceEqual(File.ReadAllBytes(f).AsSpan(), wav)) { existing = f; break; }
                    }
                    catch { }
                }
                string file; bool generated;
                if (existing != null) { file = existing; generated = false; }
                else
                {
                    var stem0 = SafeName(string.IsNullOrWhiteSpace(name) ? fp : name);
                    var target = Path.Combine(dir, stem0 + ".wav");
                    var target2 = target; var n = 2;
                    while (File.Exists(target2)) target2 = Path.Combine(dir, Path.GetFileNameWithoutExtension(target) + "_" + (n++) + ".wav");
                    File.WriteAllBytes(target2, wav);
                    file = target2; generated = true;
                }
                // stem is the file name without .wav, whether the file was reused or newly
                // written, and is the key passed to VoiceRoleSet.
                var stem = Path.GetFileNameWithoutExtension(file);
                // ---- 顺手设为「主播」 ----
                var set = false;
                // roleSet is true when VoiceRoleSet returns non-null; the WAV stays saved even if
                // setting the role fails.
                if (setHost) set = CloneService.VoiceRoleSet(stem, "host") != null;
                return new { ok = true, stem, generated, skipped = existing != null, setHost, roleSet = set,
                             bytes = wav.Length, node, file };
            }
            catch (Exception e) { return new { ok = false, error = "拉回本机失败：" + e.Message }; }
        }

        // ---------- 属性 ----------

        /// <summary>
        /// 改音色池某条参考音的属性：name 姓名、gender 性别、state 状态。
        /// 传 null 的字段不改。
        /// </summary>
        public static object Label(string fp, string file, string name, string gender, string state)
        {
            try
            {
                var body = new Dictionary<string, object>();
                // fp and file are sent trimmed, and only when they contain non-whitespace text.
                // name, gender and state are sent whenever they are non-null, so an empty string
                // is sent as a real value.
                if (!string.IsNullOrWhiteSpace(fp)) body["fp"] = fp.Trim();
                if (!string.IsNullOrWhiteSpace(file)) body["file"] = file.Trim();
                if (name != null) body["name"] = name;
                if (gender != null) body["gender"] = gender;
                if (state != null) body["state"] = state;
                // With nothing to change, the method returns before any network call.
                if (body.Count == 0) return new { ok = false, error = "没说要改什么" };
                // FindJson is used only to pick a reachable node; the voice list it downloads is
                // discarded.
                var found = FindJson(out var node, out _, out var err);
                if (!found) return NoNode(err);
                using var c = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
                using var q = Req(HttpMethod.Post, node + "/node/learn/voices/label");
                q.Content = c;
                using var r = Http.SendAsync(q).GetAwaiter().GetResult();
                // The reply must be a JSON object, otherwise parsing throws and the catch returns
                // the generic failure. ok reflects only the HTTP status.
                var dict = AsDict(r.Content.ReadAsStringAsync().GetAwaiter().GetResult());
                dict["node"] = node; dict["ok"] = r.IsSuccessStatusCode;
                return dict;
            }
            catch (Exception e) { return new { ok = false, error = "改属性失败：" + e.Message }; }
        }

        // ---------- 上传 ----------

        public static object Import()
        {
            try
            {
                var ofd = new Microsoft.Win32.OpenFileDialog
                {
                    Title = "选一条参考音上传到总部音色池（一段干净的干声 WAV）",
                    Filter = "WAV 参考音|*.wav"
                };
                // ShowDialog returns a nullable bool, so both false and null (closed or cancelled)
                // yield cancelled=true with no error text.
                if (ofd.ShowDialog() != true) return new { ok = false, cancelled = true };
                var fi = new FileInfo(ofd.FileName);
                if (fi.Length <= 0) return new { ok = false, error = "空文件 —— 一条参考音不能是 0 字节" };
                // Size checks use FileInfo before any read, so an oversized file is never loaded.
                // For example, 73400320 bytes reports 70.0 MB against the 60 MB limit.
                if (fi.Length > MaxUploadBytes) return new { ok = false, error = "参考音 " + (fi.Length / 1048576.0).ToString("F1") + " MB 超过上限 " + (MaxUploadBytes / 1048576) + " MB —— 参考音要的是「一段干净的干声」，不是整场录音" };
                var bytes = File.ReadAllBytes(ofd.FileName);
                // The check is on the file's header bytes, so a renamed non-WAV file is rejected
                // even with a .wav extension.
                if (!IsWav(bytes)) return new { ok = false, error = "这不是一个 wav 文件（只看 RIFF/WAVE 头，不看后缀名）" };
                var found = FindJson(out var node, out _, out var err);
                if (!found) return NoNode(err);
                // The upload name is the local file name without its extension; both query values
                // are escaped.
                var url = node + "/node/learn/voices/import?name=" + Uri.EscapeDataString(Path.GetFileNameWithoutExtension(ofd.FileName))
                               + "&owner=" + Uri.EscapeDataString("总部");
                using var c = new ByteArrayContent(bytes);
                c.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("audio/wav");
                using var q = Req(HttpMethod.Post, url);
                q.Content = c;
                using var r = Http.SendAsync(q).GetAwaiter().GetResult();
                var s = r.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                var dict = AsDict(s);
                dict["node"] = node;
                dict["ok"] = r.IsSuccessStatusCode;
                // When the node fails without sending its own error field, up to 200 characters of
                // its body become the error.
                if (!r.IsSuccessStatusCode && !dict.ContainsKey("error")) dict["error"] = Trim(s, 200);
                return dict;
            }
            catch (Exception e) { return new { ok = false, error = "上传失败：" + e.Message }; }
        }

        // ---------- 小工具 ----------

        private static Dictionary<string, object> AsDict(string json)
        {
            var d = new Dictionary<string, object>();
            using var doc = JsonDocument.Parse(json);
            // Each value is cloned because a JsonElement is tied to the JsonDocument disposed at
            // method end. Only top-level properties are copied, and a non-object root throws from
            // EnumerateObject.
            foreach (var p in doc.RootElement.EnumerateObject()) d[p.Name] = p.Value.Clone();
            return d;
        }

        private static string Qs(string fp, string name)
        {
            var sb = new StringBuilder();
            if (!string.IsNullOrWhiteSpace(fp)) sb.Append("&fp=").Append(Uri.EscapeDataString(fp.Trim()));
            if (!string.IsNullOrWhiteSpace(name)) sb.Append("&name=").Append(Uri.EscapeDataString(name.Trim()));
            // Every part is prefixed with "&", and the leading "&" is swapped for "?". For
            // example, fp " ab " and name "x" give ?fp=ab&name=x, while two blanks give an empty
            // string.
            return sb.Length == 0 ? "" : "?" + sb.ToString(1, sb.Length - 1);
        }

        /// <summary> 轮流试：命中第一个「真的是 wav」的。 </summary>
        private static byte[] GetWav(string apiPath, out string node, out string err)
        {
            node = ""; err = "";

            // Unlike FindJson, this uses the long-timeout client because audio bodies can be
            // large; a 200 response with non-WAV content counts as a miss.
            foreach (var b in Candidates())
                try
                {
                    using var q = Req(HttpMethod.Get, b + apiPath);
                    using var r = Http.Send(q);
                    var bytes = r.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult();
                    if (r.IsSuccessStatusCode && IsWav(bytes)) { node = b; return bytes; }
                    // Only the first 200 bytes are decoded for the error excerpt, which is then
                    // cut to 150 characters.
                    err = (int)r.StatusCode + " " + Trim(Encoding.UTF8.GetString(bytes, 0, Math.Min(bytes.Length, 200)), 150);
                }
                catch (Exception e) { err = e.GetType().Name + ": " + Trim(e.Message, 120); }
            return null;
        }

        /// <summary>
        /// Checks for RIFF at bytes 0-3 and WAVE at bytes 8-11, skipping the size field at 4-7;
        /// null or fewer than 12 bytes fails.
        /// </summary>
        private static bool IsWav(byte[] b) =>
            b != null && b.Length >= 12 && b[0] == 'R' && b[1] == 'I' && b[2] == 'F' && b[3] == 'F' && b[8] == 'W' && b[9] == 'A' && b[10] == 'V' && b[11] == 'E';

        /// <summary> 没连上总部 → 明确告知「哪些节点都试过了、都不行」。 </summary>
        private static object NoNode(string why) => new
        {
            ok = false,
            error = "读不到算力中心的音色池 —— " + (string.IsNullOrWhiteSpace(why) ? "没找到同一局域网里的算力节点（先把「算力节点」开起来）" : why),
            tried = Candidates().ToArray()
        };

        /// <summary> 参考音文件名里不能有的字符 → _。 </summary>
        private static string SafeName(string s)
        {
            var sb = new StringBuilder();
            // Each character from the listed set becomes an underscore, then spaces and dots are
            // trimmed from both ends. An empty result becomes voice; for example, "a/b?" gives
            // a_b_ and ".." gives voice.
            foreach (var ch in (s ?? "").Trim()) sb.Append("\\/:*?\"<>|".IndexOf(ch) >= 0 ? '_' : ch);
            var t = sb.ToString().Trim().Trim('.');
            return t.Length == 0 ? "voice" : t;
        }
    }
}
