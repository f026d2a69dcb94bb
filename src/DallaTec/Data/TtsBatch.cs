/*
 * Runs text-to-speech batches over the scripts and categories tables in SQLite and keeps their
 * progress. There are five kinds of batch: one category, every category, a repair sweep,
 * user-picked AI drafts, and a product pool. Each public starter sets the shared _running flag and
 * records a tts_tasks row through BeginTask, then launches a background task with the task id
 * stored in TaskLocal. Each background body takes the one-permit BatchSlot and passes GateAsync
 * before every item, so pause and cancel act between items. It sends each script through
 * SynthQcAsync: audio that passes QC goes to CommitQcAudio, SaveAudioPath and RecordTake, and
 * audio that fails goes to ClearAudioPath. Progress sits in static fields read by GetProgress,
 * PoolSynthProgress and Status. Each body's finally block releases the slot, ends the task and
 * clears _running.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;

namespace DallaTec.Data
{
    /// <summary>
    /// 一键批量合成：有 DeepSeek 密钥就现场写新话术，未授权/额度用完就只合成已有话术；每条经质检后入库。
    /// </summary>
    public static class TtsBatch
    {
        /// <summary>
        /// Guards only the check-and-set of _running; the counters and labels below are written
        /// outside it and read without locking by GetProgress.
        /// </summary>
        private static readonly object Locker = new();
        private static bool _running;
        private static long _categoryId;
        /// <summary>
        /// Per-category progress: RunAllAsync resets both before each category, so in all-mode they
        /// describe only the category being filled, while _allDone carries the running total.
        /// </summary>
        private static int _total, _done;
        /// <summary>
        /// Number of flows currently blocked on BatchSlot; used only to print the queue position in
        /// the log.
        /// </summary>
        private static int _slotWaiting;
        private static string _currentName = "";
        /// <summary>
        /// Progress label for where new text comes from; set at start from whether a key is
        /// configured and overwritten by FillOneAsync after it calls the generator.
        /// </summary>
        private static string _source = "";
        /// <summary>
        /// Role of the running job; FillOneAsync and SynthRunAsync resolve the speaker from it, and
        /// BeginTask falls back to it when no role is passed.
        /// </summary>
        private static string _role = "";

        // 全局合成总闸：同一时刻只允许一个合成批次（批量/灌满/修复/草稿/版本池），
        // 避免多路同时调同一个克隆服务把服务压死。
        // 返回 false 表示当前异步流程本就持有总闸，调用 ReleaseSlot 时勿释放。
        private static readonly SemaphoreSlim BatchSlot = new SemaphoreSlim(1, 1);
        /// <summary>
        /// AsyncLocal flows into every call awaited from the flow that set it, so a nested
        /// TakeSlotAsync inside a flow that already holds the one permit returns false instead of
        /// waiting on itself forever.
        /// </summary>
        private static readonly AsyncLocal<bool> InSlot = new AsyncLocal<bool>();

        public static bool Busy => _running;

        /// <summary>
        /// Returns true only when this call acquired the permit, and only then must the matching
        /// ReleaseSlot release it; false means an outer frame of the same flow owns it.
        /// </summary>
        private static async Task<bool> TakeSlotAsync(string label)
        {
            if (InSlot.Value) return false;
            // A zero-timeout try first, so the queue messages are logged only when another batch
            // holds the permit.
            if (!BatchSlot.Wait(0))
            {
                // Increment returns the new count, so with two flows already waiting the third
                // logs position 3.
                var ahead = Interlocked.Increment(ref _slotWaiting);
                LogService.Info($"[合成队列] {label} 排在队尾（前面还有 {ahead} 个批次）");
                await BatchSlot.WaitAsync();
                Interlocked.Decrement(ref _slotWaiting);
                LogService.Info($"[合成队列] 轮到 {label}");
            }
            // Marked only after the permit is held, so calls awaited later in this flow see
            // themselves as inside the slot.
            InSlot.Value = true;
            return true;
        }
        private static void ReleaseSlot(bool took)
        {
            // A flow that did not take the permit must not release it, or a second batch could
            // enter while the outer one still runs.
            if (!took) return;
            InSlot.Value = false;
            // Any exception from Release, such as releasing beyond the single permit, is swallowed
            // so the callers' finally blocks always finish resetting state.
            try { BatchSlot.Release(); } catch { }
        }

        /// <summary>启动一轮（不等完）。</summary>
        public static object Start(long categoryId, string role)
        {
            // The test and the set happen under one lock, so two simultaneous calls cannot both
            // see false and both start.
            lock (Locker) { if (_running) return new { ok = false, message = "已有合成任务运行中，请等它跑完再开始新的" }; _running = true; }
            // Progress fields are reset after _running is claimed so GetProgress shows this job
            // from zero.
            _categoryId = categoryId; _total = 0; _done = 0; _currentName = "";
            // This label reflects only whether a key is configured; FillOneAsync changes it once
            // the generator has actually answered or thrown.
            _source = string.IsNullOrWhiteSpace(AiScriptService.GetKey()) ? "未授权" : "DeepSeek";
            _role = role ?? "";
            // The task row and _taskId exist before the background run starts, so Status, Pause
            // and Cancel can address it right away.
            long tid = BeginTask("one", categoryId);
            // TaskLocal is set inside the delegate so it flows into RunAsync and everything it
            // awaits; GateAsync, EndTask and RecordTake read it to find this job's task id.
            Task.Run(() => { TaskLocal.Value = tid; return RunAsync(categoryId); });
            LogService.Info($"批量合成开始：分类 {categoryId}，角色 {(_role.Length > 0 ? _role : "默认")}");
            return new { ok = true, taskId = tid };
        }

        /// <summary>当前进度。</summary>
        public static object GetProgress() => new { running = _running, categoryId = _categoryId, total = _total, done = _done, current = _currentName, source = _source, mode = _mode, allIndex = _allIndex, allCount = _allCount, allDone = _allDone, allCatName = _allCatName };

        /// <summary>把某分类灌到目标条数：已有音频的跳过，缺的走 TTS，完成即入库；never throw。</summary>
        private static async Task<int> FillOneAsync(long categoryId, int per, bool force = false)
        {
            // made counts every item sent to synthesis, whether or not it passed QC; all
            // exceptions inside are caught and logged, so callers always get a count back.
            int made = 0;
            try
            {
                string catName = "话术";
                var missing = new List<(long id, string name, string text)>();
                int exist = 0;
                using (var conn = AppDb.Open())
                {
                    // A missing or null category name falls back to the default label, which is
                    // also the prefix for names of newly generated scripts.
                    using (var cmd = conn.CreateCommand()) { cmd.CommandText = "SELECT name FROM categories WHERE id=$id"; cmd.Parameters.AddWithValue("$id", categoryId); var nv = cmd.ExecuteScalar(); if (nv != null) catName = Convert.ToString(nv) ?? "话术"; }
                    using (var cmd = conn.CreateCommand())
                    {
                        // exist counts every script in the category; missing collects those whose
                        // audio_path is blank, or every row when force is set. Only the stored
                        // path is checked here, not whether the file still exists.
                        cmd.CommandText = "SELECT id, name, text, audio_path FROM scripts WHERE category_id=$id ORDER BY id";
                        cmd.Parameters.AddWithValue("$id", categoryId);
                        using (var r = cmd.ExecuteReader())
                            while (r.Read())
                            {
                                exist++;
                                string ap = r.IsDBNull(3) ? "" : r.GetString(3);
                                if (force || string.IsNullOrWhiteSpace(ap)) missing.Add((r.GetInt64(0), r.GetString(1), r.IsDBNull(2) ? "" : r.GetString(2)));
                            }
                    }
                }

                // 强制重合成：对本分类里所有话术逐条复做
                int missingCount = force ? 0 : (exist - missing.Count);
                // Without force, toFill is the target minus scripts that already have audio.
                // Example: per 15, 12 rows of which 4 lack audio gives missingCount 8 and toFill
                // 7, so the 4 are redone and 3 new texts are requested. With force it is
                // int.MaxValue so every existing row is taken.
                int toFill = force ? int.MaxValue : (per - missingCount);
                // Zero or negative means the category already holds at least per scripts with
                // audio, so nothing is made and 0 is returned.
                if (toFill <= 0) return 0;

                var work = new List<(long? id, string name, string text)>();
                // Existing rows without audio fill the work list first, in id order, up to toFill.
                foreach (var m in missing) { if (work.Count >= toFill) break; work.Add((m.id, m.name, m.text)); }
                List<string> aiTexts = new List<string>();
                try
                {
                    // Only the remaining gap is requested; if the generator throws, the label
                    // switches to unauthorized and the batch continues with the existing rows
                    // alone.
                    var gen = await AiScriptService.GenerateAsync(catName, toFill - work.Count);
                    if (gen.Count > 0) { aiTexts = gen; _source = "DeepSeek"; }
                }
                catch { aiTexts = new List<string>(); _source = "未授权"; }
                // New texts get a null id, meaning their rows are inserted only when their turn
                // comes; the loop stops at toFill or when the texts run out, and never runs in
                // force mode.
                int baseCount = work.Count;
                for (int n = baseCount; !force && n < toFill && (n - baseCount) < aiTexts.Count; n++)
                {
                    // Names continue from the row count: with 12 existing rows the first new
                    // script is named with suffix 13, and the increment below gives the next one
                    // 14. The count is of rows, not of the highest existing suffix.
                    int i = exist + 1;
                    int idx = n - baseCount;   // 第几条AI话术（0-基）
                    work.Add((null, $"{catName}-{i:00}", aiTexts[idx]));
                    exist++;
                }

                // The actual work size, which is below toFill when the generator returned fewer
                // texts than requested.
                _total = work.Count;

                // 统一走合成队列（克隆服务同一时间只做一件事，和其它页面共用同一条队列）
                string voice = "clone";
                // The speaker is resolved once per category from the current role and used for
                // every item and for the batch re-synthesis.
                string spk = CloneService.ResolveSpkForRole(_role);
                string audioDir = Path.Combine(AppDb.DataDir, "audio");
                Directory.CreateDirectory(audioDir);

                // Passing items are gathered into this session so EnforceQcBatchAsync can compare
                // them as one group after the loop.
                var qcSession = TtsQuality.BeginBatch("cat-" + categoryId);
                foreach (var item in work)
                {
                    // Paused tasks wait inside GateAsync; a cancel breaks the loop, and the batch
                    // check below still runs over the items finished so far.
                    if (!await GateAsync()) break;
                    _currentName = item.name;
                    long scriptId;
                    if (item.id != null) scriptId = item.id.Value;
                    else
                    {
                        // The insert and last_insert_rowid run in one command on one connection,
                        // so scriptId is the id of this new row; items skipped by a cancel leave
                        // no row behind.
                        using var conn = AppDb.Open();
                        using var cmd = conn.CreateCommand();
                        cmd.CommandText = "INSERT INTO scripts(category_id,name,text,tags,duration,source) VALUES($c,$n,$t,'TTS',0,'tts'); SELECT last_insert_rowid();";
                        cmd.Parameters.AddWithValue("$c", categoryId);
                        cmd.Parameters.AddWithValue("$n", item.name);
                        cmd.Parameters.AddWithValue("$t", item.text);
                        scriptId = Convert.ToInt64(cmd.ExecuteScalar());
                    }

                    // The candidate is written under a .qc name first; CommitQcAudio later aligns
                    // it and renames it to the script's final file.
                    string qcPath = Path.Combine(audioDir, $"s{scriptId}.qc.mp3");
                    var swOne = Stopwatch.StartNew();
                    var qc = await SynthQcAsync(scriptId, item.name, item.text, qcPath, voice, spk, _role);
                    swOne.Stop();
                    LogService.Info($"[合成耗时] {item.name} · {swOne.Elapsed.TotalSeconds:0.0} 秒（{_done}/{_total}）");

                    // Passing audio is committed to its final name, stored with its duration, kept
                    // as a take marked current, and added to the batch comparison.
                    if (qc.Ok)
                    {
                        string finalPath = CommitQcAudio(qc.Path, scriptId, audioDir);
                        SaveAudioPath(scriptId, finalPath);
                        RecordTake(scriptId, finalPath, _role, true);
                        TtsQuality.AddToBatch(qcSession, BatchItemOf(scriptId, item.name, item.text, qc.SpokenText, spk, qc));
                    }
                    else
                    {
                        // Clearing the path makes this script count as missing again, so a later
                        // fill or repair picks it up.
                        ClearAudioPath(scriptId);
                        LogService.Warn($"[语音质检] {item.name} 不合格，本条不推送：{qc.Detail}");
                    }

                    // Both counters advance for failed items too, so _done reaches _total even
                    // when some audio was rejected.
                    _done++; made++;
                }

                // Runs after the loop even when a cancel broke it, and can re-synthesize and
                // replace items already committed.
                await EnforceQcBatchAsync(qcSession, voice, spk, _role, audioDir);
            }
            catch (Exception ex) { LogService.Error($"批量合成异常：{ex.Message}"); }
            return made;
        }

        private static async Task RunAsync(long categoryId)
        {
            // The job already shows as running in GetProgress while this waits behind another
            // batch for the permit.
            bool slot = await TakeSlotAsync("批量合成");
            try
            {
                _mode = "one";
                // A single-category run always fills to a fixed target of 15 and never forces
                // re-synthesis.
                await FillOneAsync(categoryId, 15);
            }
            catch (Exception ex) { LogService.Error($"批量合成异常：{ex.Message}"); }
            finally
            {
                ReleaseSlot(slot); EndTask();
                lock (Locker) { _running = false; }
                // Both bulk flags are reset to off whichever starter set them, so later
                // single-item work runs with the defaults.
                TtsEngine.BulkFast = false;
                TtsEngine.BulkNoFallback = false;
                LogService.Info($"批量合成结束：{_done}/{_total}");
            }
        }

        // ===== 一键灌满：逐个分类"补满到目标条数"（已有的跳过，够就换下一个）=====
        /// <summary>一键补满所有分类到每分类 per 条，force=true 强制对已有话术逐条重做，fast=true 走快档</summary>
        public static object StartAll(string role, int per, bool force = false, bool fast = false)
        {
            // The target is clamped so that zero or negative becomes 15 and anything above 30
            // becomes 30; for example 50 becomes 30.
            if (per <= 0) per = 15; if (per > 30) per = 30;
            lock (Locker) { if (_running) return new { ok = false, message = "已有合成任务运行中，请等它跑完再开始新的" }; _running = true; }
            // BulkFast comes from the caller and BulkNoFallback is forced on; both stay in effect
            // until the finally block of RunAllAsync resets them.
            _mode = "all"; TtsEngine.BulkFast = fast; TtsEngine.BulkNoFallback = true;
            _role = role ?? ""; _source = string.IsNullOrWhiteSpace(AiScriptService.GetKey()) ? "未授权" : "DeepSeek";
            _allIndex = 0; _allCount = 0; _allDone = 0; _allCatName = "";
            _done = 0; _total = 0; _currentName = "";
            long tid = BeginTask("all", 0);
            // The task id is stored in TaskLocal inside the delegate for the same reason as in
            // Start.
            Task.Run(() => { TaskLocal.Value = tid; return RunAllAsync(per, force); });
            LogService.Info($"{(force ? "一键重合成（强制）" : "一键灌满")}开始：每个子分类 {per} 条，角色 {(_role.Length > 0 ? _role : "默认")}");
            return new { ok = true, taskId = tid };
        }

        private static async Task RunAllAsync(int per, bool force = false)
        {
            // The all-categories run holds the one permit for its whole length, so other batches
            // wait until every category is done.
            bool slot = await TakeSlotAsync("一键灌满");
            try
            {
                var cats = new List<(long id, string name)>();
                using (var conn = AppDb.Open())
                using (var cmd = conn.CreateCommand())
                {
                    // Categories are filled in group, sort and id order; a category whose name is
                    // null gets an empty display name.
                    cmd.CommandText = "SELECT id, name FROM categories ORDER BY grp, sort, id";
                    using var r = cmd.ExecuteReader();
                    while (r.Read()) cats.Add((r.GetInt64(0), r.IsDBNull(1) ? "" : r.GetString(1)));
                }

                _allCount = cats.Count; _allIndex = 0;
                foreach (var c in cats)
                {
                    // The gate is checked between categories as well as inside FillOneAsync, so a
                    // cancel stops both the current category and the remaining ones.
                    if (!await GateAsync()) break;
                    // Per-category counters are reset so progress shows the current category
                    // alone, while _allIndex gives its 1-based position in the list.
                    _allIndex++; _allCatName = c.name; _categoryId = c.id; _done = 0; _total = 0; _currentName = "";
                    LogService.Info($"一键灌满 [{_allIndex}/{_allCount}] {c.name}");
                    // FillOneAsync catches its own errors, so a failing category contributes 0 and
                    // the loop moves on to the next.
                    int made = await FillOneAsync(c.id, per, force);
                    _allDone += made;
                }
            }
            catch (Exception ex) { LogService.Error($"一键灌满异常：{ex.Message}"); }
            finally
            {
                ReleaseSlot(slot); EndTask();
                lock (Locker) { _running = false; }
                // The mode returns to the single-category value so GetProgress stops reporting
                // all-mode fields as active.
                _mode = "one";
                TtsEngine.BulkFast = false;
                TtsEngine.BulkNoFallback = false;
                LogService.Info($"一键灌满结束：共合成 {_allDone} 条 / {_allCount} 个分类");
            }
        }

        private static string BuiltinVoiceForRole(string role) => TtsEngine.BuiltinVoiceForRole(role);

        /// <summary>
        /// Scope of the repair sweep: "bad" redoes missing, mp3 or absent files; "digits" also
        /// redoes texts containing digits; "quality" also redoes digits or a speech-rate mismatch.
        /// </summary>
        private static string _repairScope = "bad";

        /// <summary>自检修复：扫全部话术，音频缺失/为 mp3 的（按范围再加数字与语速异常）一律重做。</summary>
        public static object StartRepair(string role, bool fast = true, string scope = "bad")
        {
            // Same refusal as the other starters when a job is already running.
            lock (Locker) { if (_running) return new { ok = false, message = "已有合成任务运行中，请等它跑完再开始新的" }; _running = true; }
            _mode = "repair"; _role = role ?? ""; _source = "repair";
            // The sweep is reported through the all-mode progress fields as a single
            // pseudo-category, so the progress UI shows it as step 1 of 1.
            _allIndex = 1; _allCount = 1; _allCatName = "坏音频修复"; _allDone = 0;
            _done = 0; _total = 0; _currentName = "";
            // Blank scope falls back to "bad"; values are trimmed and lower-cased, and any value
            // other than "digits" or "quality" repairs only the bad entries.
            _repairScope = string.IsNullOrWhiteSpace(scope) ? "bad" : scope.Trim().ToLowerInvariant();
            // Fast mode defaults to on for repairs, and no-fallback is forced on until the run's
            // finally block clears it.
            TtsEngine.BulkFast = fast; TtsEngine.BulkNoFallback = true;
            long tid = BeginTask("repair", 0);
            Task.Run(() => { TaskLocal.Value = tid; return RunRepairAsync(); });
            LogService.Info("坏音频修复开始：范围 " + _repairScope + "（bad=mp3/缺文件；quality=再加数字与语速异常）");
            return new { ok = true, taskId = tid };
        }

        private static async Task RunRepairAsync()
        {
            // Counts items still failing after the retry; they keep an empty audio_path so the
            // next sweep selects them again as bad.
            int failed = 0;
            bool slot = await TakeSlotAsync("坏音频修复");
            try
            {
                var work = new List<(long id, string name, string text)>();
                string audioDir = Path.Combine(AppDb.DataDir, "audio");
                using (var conn = AppDb.Open())
                using (var cmd = conn.CreateCommand())
                {
                    // The sweep covers scripts in every category, in id order.
                    cmd.CommandText = "SELECT id,name,text,audio_path FROM scripts ORDER BY id";
                    using var r = cmd.ExecuteReader();
                    while (r.Read())
                    {
                        string ap = r.IsDBNull(3) ? "" : r.GetString(3);
                        // Stored paths use '/' and are converted to the platform separator before
                        // the existence check; any stored .mp3 path counts as bad regardless of
                        // its content.
                        bool bad = string.IsNullOrWhiteSpace(ap)
                            || ap.EndsWith(".mp3", StringComparison.OrdinalIgnoreCase)
                            || !File.Exists(Path.Combine(audioDir, ap.Replace('/', Path.DirectorySeparatorChar)));

                        string text = r.IsDBNull(2) ? "" : r.GetString(2);
                        // Any ASCII digit anywhere in the text marks it for the digits and quality
                        // scopes.
                        bool digits = Regex.IsMatch(text, @"[0-9]");
                        bool speedOff = false;
                        // The costly duration check runs only for entries not already bad and only
                        // when the scope is wider than "bad".
                        if (!bad && _repairScope != "bad" && !string.IsNullOrWhiteSpace(ap))
                        {
                            string full = Path.Combine(audioDir, ap.Replace('/', Path.DirectorySeparatorChar));
                            int zh = 0;
                            // Counts characters in the CJK Unified Ideographs range U+4E00 to
                            // U+9FFF as the spoken length; punctuation, Latin letters and digits
                            // are not counted.
                            foreach (char ch in text) if (ch >= 0x4E00 && ch <= 0x9FFF) zh++;
                            // Texts with fewer than 5 such characters are too short for a
                            // meaningful rate comparison and are never flagged for speed.
                            if (zh >= 5 && File.Exists(full))
                            {
                                double audio = EstimateSeconds(full);
                                // Expected seconds are characters times 60 over the target
                                // characters per minute, floored at 120. Example: 40 characters at
                                // 240 gives 10 s; real audio of 15 s gives ratio 1.5, above 1.4,
                                // so it is flagged, and 5 s gives 0.5, below 0.6, also flagged.
                                double expect = zh * 60.0 / Math.Max(120, TtsEngine.CloneTargetCpm);
                                double ratio = expect > 0 ? audio / expect : 1;
                                // A zero estimate means the duration could not be read, and such
                                // files are not flagged for speed.
                                if (audio > 0 && (ratio > 1.4 || ratio < 0.6)) speedOff = true;
                            }
                        }

                        bool needFix = bad
                            || (_repairScope == "digits" && digits)
                            || (_repairScope == "quality" && (digits || speedOff));
                        if (needFix) work.Add((r.GetInt64(0), r.GetString(1), text));
                    }
                }

                // _total is the number of entries selected by the scope rules above.
                _total = work.Count;
                string voice = "clone";
                string spk = CloneService.ResolveSpkForRole(_role);
                Directory.CreateDirectory(audioDir);

                // 遇到服务挂了就等服务回来再继续
                while (TtsEngine.CloneKnownDown()) await Task.Delay(1000);

                // Items are redone in id order; each passes the gate first so pause and cancel
                // apply between items.
                foreach (var item in work)
                {
                    if (!await GateAsync()) break;
                    _currentName = item.name;
                    // The candidate name matches the one used by the fill runs, so CommitQcAudio
                    // treats both paths the same way.
                    string tmp = Path.Combine(audioDir, $"s{item.id}.qc.mp3");
                    var qc = await SynthQcAsync(item.id, item.name, item.text, tmp, voice, spk, _role);

                    // 暂时性失败：等一会儿再重试一次
                    if (qc.Attempts == 1 && !qc.Ok && qc.Metrics == null)
                    {
                        // The retry covers only a first attempt that failed with no metrics,
                        // meaning nothing was measured; audio that was measured and rejected is
                        // not retried here.
                        LogService.Warn($"[质量修复] 第 1 次没成，等 25 秒重试：{item.name}");
                        await Task.Delay(25000);
                        qc = await SynthQcAsync(item.id, item.name, item.text, tmp, voice, spk, _role);
                    }

                    if (!qc.Ok)
                    {
                        // The stored path is cleared so the entry is still selected as bad on the
                        // next sweep.
                        ClearAudioPath(item.id);
                        failed++;
                        LogService.Warn($"[质量修复] 仍然没成/不达标，留到下次补：{item.name}");
                    }
                    else
                    {
                        // A repaired file replaces every other extension of the same script, so a
                        // stored .mp3 is removed once a .wav is committed.
                        string finalPath = CommitQcAudio(qc.Path, item.id, audioDir);
                        SaveAudioPath(item.id, finalPath);
                        RecordTake(item.id, finalPath, _role, true);
                    }
                    // Counts every processed entry, repaired or not, toward the progress total.
                    _done++;
                }
            }
            catch (Exception ex) { LogService.Error($"坏音频修复异常：{ex.Message}"); }
            finally
            {
                ReleaseSlot(slot); EndTask();
                TtsEngine.BulkFast = false;
                TtsEngine.BulkNoFallback = false;
                lock (Locker) { _running = false; }
                _mode = "one";
                LogService.Info($"坏音频修复结束：{_done}/{_total}（失败 {failed} 条，下次自动补）");
            }
        }

        // ============================================================
        // 草稿模式（新开话术页）：AI 一次性写好 回显 → 用户觉得合适再合成
        // ============================================================

        /// <summary>取分类名（给新话术起名用）。</summary>
        private static string GetCategoryName(long categoryId)
        {
            // A missing row or any database error yields the default label, so callers always get
            // a usable name prefix.
            try
            {
                using var conn = AppDb.Open();
                using var cmd = conn.CreateCommand();
                cmd.CommandText = "SELECT name FROM categories WHERE id=$id";
                cmd.Parameters.AddWithValue("$id", categoryId);
                var v = cmd.ExecuteScalar();
                return v != null ? (Convert.ToString(v) ?? "话术") : "话术";
            }
            catch { return "话术"; }
        }

        /// <summary>生成草稿（只走 AI，不合成语音）：无密钥/额度用完就明确告诉前端，绝不造话术进返回值。</summary>
        public static async Task<object> GenDraftsAsync(long categoryId, string role, int count, string product, string rhythm = "")
        {
            // The count is clamped so that zero or negative becomes 15 and anything above 30
            // becomes 30.
            if (count <= 0) count = 15; if (count > 30) count = 30;
            string catName = GetCategoryName(categoryId);
            List<string> texts = new List<string>();
            string source = "未授权";
            try
            {
                // Product and rhythm are passed through to the generator; nothing is synthesized
                // or written to the database here.
                texts = await AiScriptService.GenerateAsync(catName, count, product, rhythm);
                if (texts.Count > 0) source = "DeepSeek";
            }
            catch { texts = new List<string>(); }

            // An exception and an empty result are reported the same way, as no_auth with an empty
            // item list, and the previously stored drafts are left as they were.
            if (texts.Count == 0)
                return new { ok = false, error = "no_auth", message = "还没开通或已到期：新话术暂停生成（已缓存的照常播）", items = new List<object>() };

            var pick = new List<string>();
            // At most count texts are kept even if the generator returned more.
            for (int i = 0; i < count && i < texts.Count; i++) pick.Add(texts[i]);

            // The new drafts replace any earlier set in one locked step, so SynthDrafts' indexes
            // always refer to the latest call's drafts, category, role and product.
            lock (DraftLocker) { _drafts = pick; _draftCategoryId = categoryId; _draftRole = role ?? ""; _draftProduct = product ?? ""; }
            var items = new List<object>();
            // Indexes are 1-based and match what SynthDrafts expects back.
            for (int i = 0; i < pick.Count; i++) items.Add(new { index = i + 1, text = pick[i] });
            return new { ok = true, source, items };
        }

        /// <summary>把选中的草稿合成入库（后台跑，主接口不阻塞）。</summary>
        public static object SynthDrafts(List<int> indexes)
        {
            // Everything needed for the run is copied out under DraftLocker, so a new
            // GenDraftsAsync during synthesis does not change this batch.
            long categoryId;
            List<string> pick;
            string product, _role2;
            lock (DraftLocker)
            {
                // Out-of-range indexes and blank texts are dropped, while repeated indexes are
                // kept; with 5 drafts, indexes [0,2,2,9] give draft 2 twice.
                pick = indexes.Where(i => i >= 1 && i <= _drafts.Count).Select(i => _drafts[i - 1]).Where(t => !string.IsNullOrWhiteSpace(t)).ToList();
                categoryId = _draftCategoryId; _role2 = _draftRole; product = _draftProduct;
            }
            // The empty check comes before the running flag is claimed, so a bad selection never
            // marks the service busy.
            if (pick.Count == 0) return new { ok = false, message = "没有可合成的草稿" };

            lock (Locker)
            {
                if (_running) return new { ok = false, message = "已有合成任务运行中，请等它跑完再试" };
                _running = true;
            }
            // Unlike the fill runs, _total is known up front as the number of picked drafts.
            _categoryId = categoryId; _total = pick.Count; _done = 0; _currentName = "";
            _source = "DeepSeek"; _role = _role2 ?? "";
            long tid = BeginTask("drafts", categoryId);
            // The product goes to SynthRunAsync, which prefixes names and adds a product tag when
            // it is not blank.
            Task.Run(() => { TaskLocal.Value = tid; return SynthRunAsync(categoryId, pick, product); });
            LogService.Info($"草稿合成开始：{pick.Count} 条，分类 {categoryId}，角色 {_role}");
            return new { ok = true, taskId = tid };
        }

        /// <summary>
        /// Looks up the pool category by its fixed name and creates it in a fixed group with sort
        /// 50 when absent; any database error returns 0, which callers treat as no pool.
        /// </summary>
        public static long EnsurePoolCategory()
        {
            try
            {
                using var conn = AppDb.Open();
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "SELECT id FROM categories WHERE name='讲解版本池' LIMIT 1";
                    var v = cmd.ExecuteScalar();
                    if (v != null) return Convert.ToInt64(v);
                }
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "INSERT INTO categories(name,grp,sort) VALUES('讲解版本池','主播话术',50); SELECT last_insert_rowid();";
                    return Convert.ToInt64(cmd.ExecuteScalar());
                }
            }
            catch { return 0; }
        }

        /// <summary>
        /// The tags string uses '|' between fields, so pipes and line breaks in a value are
        /// replaced with spaces; for example "A|B" becomes "A B".
        /// </summary>
        private static string SanitizeTag(string s)
        {
            return (s ?? "").Replace("|", " ").Replace("\r", " ").Replace("\n", " ").Trim();
        }

        /// <summary>
        /// Reads the product field up to the next '|' and trims it; "pool=1|product=Tea|role=x"
        /// gives "Tea", and tags without the field give "".
        /// </summary>
        private static string ProductTagOf(string tags)
        {
            if (string.IsNullOrEmpty(tags)) return "";
            var m = Regex.Match(tags, @"product=([^|]*)");
            return m.Success ? m.Groups[1].Value.Trim() : "";
        }
        /// <summary>
        /// Generates pool texts for a product and inserts every returned text into the pool
        /// category, tagged with pool=1 plus product and role, and returns them with their new ids.
        /// Unlike GenDraftsAsync it writes rows directly and starts no synthesis.
        /// </summary>
        public static async Task<object> GenPoolDraftsAsync(string product, int count, string role, List<string> existing)
        {
            // Same clamp as the other generators: non-positive becomes 15 and the ceiling is 30.
            if (count <= 0) count = 15; if (count > 30) count = 30;
            List<string> texts = new List<string>();
            string source = "未授权";
            try
            {
                // 注入"已存在的话术"，让 AI 只写新的、禁止重复
                texts = await AiScriptService.GenerateProductPoolAsync(product, count, existing, role);
                if (texts.Count > 0) source = "DeepSeek";
            }
            catch { texts = new List<string>(); }

            // The pool category is ensured before the empty check so the failure response also
            // carries its id.
            long poolCat = EnsurePoolCategory();

            if (texts.Count == 0)
                return new { ok = false, error = "no_auth", message = "还没开通或已到期：新话术暂停生成（已缓存的照常播）", items = new List<object>(), poolCategory = poolCat };

            // A blank role is stored as the default role label, and both product and role are
            // sanitized so they cannot break the '|' field layout.
            string tagBase = $"pool=1|product={SanitizeTag(product)}|role={SanitizeTag(string.IsNullOrWhiteSpace(role) ? "主播" : role)}";
            var saved = new List<object>();
            if (poolCat > 0)
            {
                // Numbering continues after the size of the existing list; with 10 entries the new
                // names start at #11.
                int startN = existing?.Count ?? 0;
                using var conn = AppDb.Open();
                // Every returned text is inserted as given; no trimming, length filter or
                // duplicate check happens here, unlike AutoFillIntoCategoryAsync.
                for (int i = 0; i < texts.Count; i++)
                {
                    using var cmd = conn.CreateCommand();
                    cmd.CommandText = "INSERT INTO scripts(category_id,name,text,tags,duration,source) VALUES($c,$n,$t,$tag,0,'ai-pool'); SELECT last_insert_rowid();";
                    cmd.Parameters.AddWithValue("$c", poolCat);
                    cmd.Parameters.AddWithValue("$n", $"讲解#{startN + i + 1:00}");
                    cmd.Parameters.AddWithValue("$t", texts[i]);
                    cmd.Parameters.AddWithValue("$tag", tagBase);
                    long id = Convert.ToInt64(cmd.ExecuteScalar());
                    saved.Add(new { id, index = startN + i + 1, text = texts[i] });
                }
            }

            return new { ok = true, source, items = saved, poolCategory = poolCat };
        }

        /// <summary>商品【自动】话术生成：先查这款品有没有"自动"子分类——有就直接用它常规补满；没有才退化回"讲解版本池"老路。</summary>
        public static async Task<object> AutoFillProductAsync(string product, string role, int count)
        {
            // The product name is trimmed first so whitespace-only names are rejected and matching
            // uses the trimmed form.
            product = (product ?? "").Trim();
            if (product.Length == 0) return new { ok = false, message = "缺商品名" };
            // The count is clamped the same way as elsewhere: non-positive becomes 15, at most 30.
            if (count <= 0) count = 15; if (count > 30) count = 30;

            // 走"自动"子分类：有就直接用
            long autoCat = FindAutoProductCategory(product);
            // A product-specific auto category takes priority; the pool path below runs only when
            // none matches.
            if (autoCat > 0)
                return await AutoFillIntoCategoryAsync(autoCat, product, role, count);

            // ---- 退化：老路「讲解版本池」按商品名筛 ----
            long poolCat = EnsurePoolCategory();
            if (poolCat <= 0) return new { ok = false, message = "版本池分类没建起来" };

            // have holds this product's pool scripts with whether their audio file exists, while
            // maxId tracks the highest id across every product so rows inserted by the generation
            // step can be found afterwards.
            var have = new List<(long id, bool audio)>();
            long maxId = 0;
            using (var conn = AppDb.Open())
            using (var c = conn.CreateCommand())
            {
                c.CommandText = "SELECT id,tags,audio_path FROM scripts WHERE category_id=$c ORDER BY id";
                c.Parameters.AddWithValue("$c", poolCat);
                using var r = c.ExecuteReader();
                while (r.Read())
                {
                    long id2 = r.GetInt64(0);
                    if (id2 > maxId) maxId = id2;
                    // Rows of other products are skipped for have but still counted in maxId
                    // above.
                    if (!ProductMatch.Same(ProductTagOf(r.IsDBNull(1) ? "" : r.GetString(1)), product)) continue;
                    var ap = WorkspaceService.NormalizeAudioRel(r.IsDBNull(2) ? "" : r.GetString(2));
                    bool audio = ap.Length > 0
                        && File.Exists(Path.Combine(WorkspaceService.AudioDir, ap.Replace('/', Path.DirectorySeparatorChar)));
                    have.Add((id2, audio));
                }
            }

            // The gap counts this product's rows whether or not they have audio; count 15 with 9
            // rows gives need 6.
            int need = Math.Max(0, count - have.Count);
            int added = 0;
            if (need > 0)
            {
                // The existing texts sent to the generator come from the whole pool, every product
                // included, which also sets the numbering start in GenPoolDraftsAsync.
                var existingList = new List<string>();
                using (var conn = AppDb.Open())
                using (var c = conn.CreateCommand())
                {
                    c.CommandText = "SELECT text FROM scripts WHERE category_id=$c ORDER BY id";
                    c.Parameters.AddWithValue("$c", poolCat);
                    using var r = c.ExecuteReader();
                    while (r.Read()) if (!r.IsDBNull(0)) existingList.Add(r.GetString(0));
                }

                // The returned object is not used; new rows are found by reading back ids above
                // maxId with a matching product tag.
                await GenPoolDraftsAsync(product, need, role, existingList);

                using (var conn = AppDb.Open())
                using (var c = conn.CreateCommand())
                {
                    c.CommandText = "SELECT id,tags FROM scripts WHERE category_id=$c AND id>$m ORDER BY id";
                    c.Parameters.AddWithValue("$c", poolCat);
                    c.Parameters.AddWithValue("$m", maxId);
                    using var r = c.ExecuteReader();
                    while (r.Read())
                    {
                        string pd = ProductTagOf(r.IsDBNull(1) ? "" : r.GetString(1));
                        if (!ProductMatch.Same(pd, product)) continue;
                        have.Add((r.GetInt64(0), false));
                        added++;
                    }
                }
            }

            // Pending covers every matching script without an audio file, old and new alike.
            var pending = new List<long>();
            foreach (var h in have) if (!h.audio) pending.Add(h.id);
            object synth = null;
            // SynthScripts only starts background work; its response object is passed back to the
            // caller as synth.
            if (pending.Count > 0) synth = SynthScripts(pending, role);

            LogService.Info($"[商品自动刷满] {product}：已有 {have.Count - added} 条，新生成 {added} 条，待合成 {pending.Count} 条");
            return new { ok = true, product, added, total = have.Count, pending = pending.Count, synth };
        }

        /// <summary>这款品是否已经有自动子分类（有就直通它，不退化到老「话术口播」分类，也别弹「商品未配置」）。按 auto_key 优先，分类名兜底。</summary>
        public static long FindAutoProductCategory(string product)
        {
            // The name is sanitized the same way tags are written, so it compares in the same
            // form.
            string s = SanitizeTag(product);
            if (s.Length == 0) return 0;
            try
            {
                using var conn = AppDb.Open();
                using var c = conn.CreateCommand();
                // Only enabled product auto categories are searched, with a null enabled counting
                // as enabled; the first row, in sort then id order, whose auto_key or name matches
                // wins, and any error returns 0.
                c.CommandText = "SELECT id,COALESCE(auto_key,''),name FROM categories WHERE auto_kind='product' AND COALESCE(enabled,1)=1 ORDER BY sort,id";
                using var r = c.ExecuteReader();
                while (r.Read())
                {
                    string key = r.IsDBNull(1) ? "" : r.GetString(1);
                    string nm = r.IsDBNull(2) ? "" : r.GetString(2);
                    if (ProductMatch.Same(key, s) || ProductMatch.Same(nm, s)) return r.GetInt64(0);
                }
            }
            catch { }
            return 0;
        }

        /// <summary>商品【自动】话术生成·带目标子分类：
        /// 只补到目标自动子分类里，已有话术不动。
        /// 缺条数走 AI 现写；已有文字但没音频的直接进合成。</summary>
        public static async Task<object> AutoFillIntoCategoryAsync(long catId, string product, string role, int count)
        {
            product = (product ?? "").Trim();
            if (count <= 0) count = 15; if (count > 30) count = 30;
            // A non-positive id means the category is looked up from the product name instead.
            if (catId <= 0) catId = FindAutoProductCategory(product);
            if (catId <= 0) return new { ok = false, message = "没有对应的自动子分类" };

            var have = new List<(long id, bool audio)>();
            var existing = new List<string>();
            // Read errors are returned as a failure object rather than thrown.
            try
            {
                using var conn = AppDb.Open();
                using var c = conn.CreateCommand();
                c.CommandText = "SELECT id,text,audio_path FROM scripts WHERE category_id=$c ORDER BY id";
                c.Parameters.AddWithValue("$c", catId);
                using var r = c.ExecuteReader();
                while (r.Read())
                {
                    string tx = r.IsDBNull(1) ? "" : r.GetString(1);
                    // Only non-empty texts are kept; they are sent to the generator as texts to
                    // avoid and seed the duplicate set below.
                    if (tx.Length > 0) existing.Add(tx);
                    // Audio counts only when the normalized relative path names a file that exists
                    // under the workspace audio directory.
                    var ap = WorkspaceService.NormalizeAudioRel(r.IsDBNull(2) ? "" : r.GetString(2));
                    bool audio = ap.Length > 0 && File.Exists(Path.Combine(WorkspaceService.AudioDir, ap.Replace('/', Path.DirectorySeparatorChar)));
                    have.Add((r.GetInt64(0), audio));
                }
            }
            catch (Exception ex) { return new { ok = false, message = "读话术失败：" + ex.Message }; }

            // Existing rows count toward the target with or without audio; count 15 with 12 rows
            // gives need 3.
            int need = Math.Max(0, count - have.Count);
            int added = 0;
            if (need > 0)
            {
                List<string> texts;
                try { texts = await AiScriptService.GenerateProductPoolAsync(product, need, existing, role); }
                catch { texts = new List<string>(); }
                // With no generated text the call returns before the pending step, so existing
                // rows lacking audio are not queued for synthesis in this case.
                if (texts.Count == 0)
                {
                    // A configured key with an empty result is reported as missing product
                    // information with ok true and a warning, while no key gives the no_auth
                    // failure below.
                    if (!string.IsNullOrWhiteSpace(AiScriptService.GetKey()))
                    { LogService.Info($"[商品话术补满] {product}：缺商品资料，一条都没编"); return new { ok = true, product, category = catId, added = 0, total = have.Count, pending = 0, warn = "这个品还缺资料，补充后再试" }; }
                    LogService.Info($"[商品话术补满] {product}：未授权，一条都没编"); return new { ok = false, error = "no_auth", message = "还没开通或已到期：新话术暂停生成（已缓存的照常播）", product, category = catId, added = 0, total = have.Count, pending = 0 };
                }

                // Ordinal set of texts already in the category; Add returns false for a text
                // already present or already inserted in this loop, so that text is skipped.
                var exset = new HashSet<string>(existing, StringComparer.Ordinal);
                // These tags carry product and role but no pool=1 field, unlike pool rows.
                string tag = $"product={SanitizeTag(product)}|role={SanitizeTag(string.IsNullOrWhiteSpace(role) ? "主播" : role)}";
                try
                {
                    using var conn = AppDb.Open();
                    foreach (var tx in texts)
                    {
                        string ok2 = (tx ?? "").Trim();
                        // Texts shorter than 4 characters after trimming are dropped.
                        if (ok2.Length < 4) continue;
                        if (!exset.Add(ok2)) continue;
                        using var c = conn.CreateCommand();
                        c.CommandText = "INSERT INTO scripts(category_id,name,text,tags,duration,source) VALUES($c,$n,$t,$tag,0,'ai-product'); SELECT last_insert_rowid();";
                        c.Parameters.AddWithValue("$c", catId);
                        // The name follows the growing have count: with 9 existing rows the
                        // inserts are named #10, #11 and so on.
                        c.Parameters.AddWithValue("$n", "讲解#" + (have.Count + 1).ToString("00"));
                        c.Parameters.AddWithValue("$t", ok2);
                        c.Parameters.AddWithValue("$tag", tag);
                        long nid = Convert.ToInt64(c.ExecuteScalar());
                        // New rows enter have without audio, so they land in the pending list
                        // below.
                        have.Add((nid, false)); added++;
                    }
                }
                catch (Exception ex) { return new { ok = false, message = "写话术失败：" + ex.Message }; }
            }

            var pending = new List<long>();
            foreach (var h in have) if (!h.audio) pending.Add(h.id);
            object synth = null;
            // Errors when starting synthesis are swallowed and synth stays null, while the row
            // counts are still returned.
            if (pending.Count > 0) { try { synth = SynthScripts(pending, role); } catch { } }

            LogService.Info($"[商品话术补满] {product}（分类 {catId}）：已有 {have.Count - added} 条，新生成 {added} 条，待合成 {pending.Count} 条");
            return new { ok = true, product, category = catId, added, total = have.Count, pending = pending.Count, synth };
        }

        public static object PoolList(string product)
        {
            // Listing the pool creates the pool category if it does not exist yet.
            long cat = EnsurePoolCategory();
            var items = new List<object>();
            if (cat <= 0) return new { ok = true, category = 0L, count = 0, items };
            try
            {
                using var conn = AppDb.Open();
                using var c = conn.CreateCommand();
                // A blank product lists every pool script; otherwise rows are filtered by their
                // product tag.
                string want = SanitizeTag(product);
                c.CommandText = "SELECT id,name,text,tags,duration,audio_path FROM scripts WHERE category_id=$c ORDER BY id";
                c.Parameters.AddWithValue("$c", cat);
                using var r = c.ExecuteReader();
                while (r.Read())
                {
                    if (want.Length > 0)
                    {
                        string pd = ProductTagOf(r.IsDBNull(3) ? "" : r.GetString(3));
                        if (!ProductMatch.Same(pd, want)) continue;
                    }
                    string ap = WorkspaceService.NormalizeAudioRel(r.IsDBNull(5) ? "" : r.GetString(5));
                    bool hasAudio = ap.Length > 0
                        && File.Exists(Path.Combine(WorkspaceService.AudioDir, ap.Replace('/', Path.DirectorySeparatorChar)));
                    string text = r.IsDBNull(2) ? "" : r.GetString(2);
                    // The stored duration is used only when the audio file exists and the duration
                    // is positive.
                    double dur = r.GetDouble(4);
                    // The fallback estimates four characters per second with a one-second floor:
                    // 30 characters gives 7.5 s, 2 characters gives 1.
                    if (!hasAudio || dur <= 0) dur = Math.Max(1, text.Length / 4.0);
                    string rawTags = r.IsDBNull(3) ? "" : r.GetString(3);
                    string role = "主播"; // 默认主播，标签里有 role 就用标签的
                    // The role field is read up to the next '|'; rows without it keep the default
                    // role label.
                    var rm = Regex.Match(rawTags, @"role=([^|]+)");
                    if (rm.Success) role = rm.Groups[1].Value;
                    items.Add(new
                    {
                        id = r.GetInt64(0),
                        name = r.GetString(1),
                        text,
                        tags = rawTags,
                        role,
                        duration = dur,
                        audio = ap,
                        url = ap.Length > 0 ? "https://appaudio/" + ap : ""
                    });
                }
            }
            catch { }
            return new { ok = true, category = cat, count = items.Count, items };
        }

        /// <summary>
        /// Separate counters for pool synthesis, reported by PoolSynthProgress instead of
        /// GetProgress.
        /// </summary>
        private static int _poolTotal, _poolDone;

        /// <summary>
        /// Running is derived from the counters alone: true while done is below a positive total.
        /// </summary>
        public static object PoolSynthProgress() => new { running = _poolDone < _poolTotal && _poolTotal > 0, total = _poolTotal, done = _poolDone };

        public static object SynthScripts(List<long> ids, string role)
        {
            // An empty id list is rejected before any shared state is touched.
            if (ids.Count == 0) return new { ok = false, message = "没有可合成的脚本" };
            lock (Locker)
            {
                // This starter does not refuse when another job is running; it logs, sets the
                // flag, and its background body waits for BatchSlot.
                if (_running) LogService.Info("[合成队列] 版本池合成排队中（前一批还在跑）");
                _running = true;
            }
            // Counters are reset at once, before the permit is taken, so PoolSynthProgress reports
            // running while this job waits in the queue.
            _poolTotal = ids.Count; _poolDone = 0;
            string spk = CloneService.ResolveSpkForRole(role);
            LogService.Info($"版本池合成开始：{ids.Count} 条，角色 {role}");
            // The role is passed explicitly so the task row stores this call's role rather than
            // whatever _role currently holds.
            long tid = BeginTask("pool", 0, role);
            Task.Run(async () =>
            {
                TaskLocal.Value = tid;
                bool slot = await TakeSlotAsync("版本池合成");
                try
                {
                    string audioDir = Path.Combine(AppDb.DataDir, "audio");
                    Directory.CreateDirectory(audioDir);

                    // The QC session label carries only the item count.
                    var qcSession = TtsQuality.BeginBatch("pool-" + ids.Count);
                    foreach (var id in ids)
                    {
                        if (!await GateAsync()) break;
                        string text = "";
                        using (var conn = AppDb.Open())
                        using (var cmd = conn.CreateCommand())
                        {
                            cmd.CommandText = "SELECT text FROM scripts WHERE id=$id";
                            cmd.Parameters.AddWithValue("$id", id);
                            var v = cmd.ExecuteScalar();
                            if (v != null) text = Convert.ToString(v) ?? "";
                        }
                        // Missing or blank scripts are counted as done and skipped, so the counter
                        // still reaches the total.
                        if (string.IsNullOrWhiteSpace(text)) { _poolDone++; continue; }

                        string qcPath = Path.Combine(audioDir, $"s{id}.qc.mp3");
                        var swOne = Stopwatch.StartNew();
                        var qc = await SynthQcAsync(id, $"s{id}", text, qcPath, "clone", spk, role);
                        swOne.Stop();
                        LogService.Info($"[合成耗时] s{id} · {swOne.Elapsed.TotalSeconds:0.0} 秒（{_poolDone}/{_poolTotal}）");

                        if (qc.Ok)
                        {
                            string finalPath = CommitQcAudio(qc.Path, id, audioDir);
                            SaveAudioPath(id, finalPath);
                            RecordTake(id, finalPath, role, true);
                            // Results flagged SpeedOnly are committed but left out of the batch
                            // comparison.
                            if (!qc.SpeedOnly) TtsQuality.AddToBatch(qcSession, BatchItemOf(id, $"s{id}", text, qc.SpokenText, spk, qc));
                        }
                        else
                        {
                            ClearAudioPath(id);
                            LogService.Warn($"[语音质检] s{id} 不合格，本条不推送：{qc.Detail}");
                        }
                        _poolDone++;
                    }

                    // Runs after the loop even if a cancel broke it early.
                    await EnforceQcBatchAsync(qcSession, "clone", spk, role, audioDir);
                }
                catch (Exception ex) { LogService.Error($"版本池合成异常：{ex.Message}"); }
                finally
                {
                    ReleaseSlot(slot); EndTask();
                    lock (Locker) { _running = false; }
                    LogService.Info($"版本池合成结束：{_poolDone}/{_poolTotal}");
                }
            });
            return new { ok = true, taskId = tid };
        }

        // 与后台批量合成队列共用 Locker/_running（同一把「合成锁」），绝不两路并发打克隆服务。
        // 成功后把音频写进 audio/s{新话术ID}.*，永久缓存。
        private static async Task SynthRunAsync(long categoryId, List<string> texts, string product)
        {
            // Waits for the shared permit so drafts never reach the clone service alongside
            // another batch.
            bool slot = await TakeSlotAsync("草稿合成");
            try
            {
                string catName = GetCategoryName(categoryId);
                int exist = 0;
                using (var conn = AppDb.Open())
                using (var cmd = conn.CreateCommand())
                {
                    // Takes the highest integer after the first '-' in this category's names, so
                    // names ending in 07 and 12 give 12 and new drafts start at 13; a suffix with
                    // no leading digits casts to 0 in SQLite.
                    cmd.CommandText = "SELECT COALESCE(MAX(CAST(substr(name, instr(name,'-')+1) AS INTEGER)),0) FROM scripts WHERE category_id=$id";
                    cmd.Parameters.AddWithValue("$id", categoryId);
                    exist = Convert.ToInt32(cmd.ExecuteScalar());
                }

                string voice = "clone";
                string spk = CloneService.ResolveSpkForRole(_role);
                string audioDir = Path.Combine(AppDb.DataDir, "audio");
                Directory.CreateDirectory(audioDir);

                var qcSession = TtsQuality.BeginBatch("draft-" + catName);
                foreach (var text in texts)
                {
                    if (!await GateAsync()) break;
                    exist++;
                    // With a product, names are prefixed with it and the tags become a
                    // comma-separated "TTS,product" form instead of the '|' fields used by pool
                    // rows.
                    bool isProd = !string.IsNullOrWhiteSpace(product);
                    string name = isProd ? $"{product} · {catName}-{exist:00}" : $"{catName}-{exist:00}";
                    string tag = isProd ? "TTS,商品:" + product : "TTS";
                    _currentName = name;

                    long scriptId;
                    // Each draft row is inserted just before its own synthesis, so a cancel leaves
                    // the later drafts uninserted.
                    using (var conn = AppDb.Open())
                    using (var cmd = conn.CreateCommand())
                    {
                        cmd.CommandText = "INSERT INTO scripts(category_id,name,text,tags,duration,source) VALUES($c,$n,$t,$tag,0,'tts'); SELECT last_insert_rowid();";
                        cmd.Parameters.AddWithValue("$c", categoryId);
                        cmd.Parameters.AddWithValue("$n", name);
                        cmd.Parameters.AddWithValue("$t", text);
                        cmd.Parameters.AddWithValue("$tag", tag);
                        scriptId = Convert.ToInt64(cmd.ExecuteScalar());
                    }

                    string qcPath = Path.Combine(audioDir, $"s{scriptId}.qc.mp3");
                    var swOne = Stopwatch.StartNew();
                    var qc = await SynthQcAsync(scriptId, name, text, qcPath, voice, spk, _role);
                    swOne.Stop();
                    LogService.Info($"[合成耗时] {name} · {swOne.Elapsed.TotalSeconds:0.0} 秒");

                    if (qc.Ok)
                    {
                        string finalPath = CommitQcAudio(qc.Path, scriptId, audioDir);
                        SaveAudioPath(scriptId, finalPath);
                        RecordTake(scriptId, finalPath, _role, true);
                        // As in pool runs, results flagged SpeedOnly are committed but kept out of
                        // the batch comparison.
                        if (!qc.SpeedOnly) TtsQuality.AddToBatch(qcSession, BatchItemOf(scriptId, name, text, qc.SpokenText, spk, qc));
                    }
                    else
                    {
                        // A failed draft keeps its row with an empty audio path, so fill and
                        // repair runs can pick it up later.
                        ClearAudioPath(scriptId);
                        LogService.Warn($"[语音质检] {name} 不合格，本条不推送：{qc.Detail}");
                    }
                    _done++;
                }

                // Batch-level enforcement runs over the drafts that passed, using the same speaker
                // and role.
                await EnforceQcBatchAsync(qcSession, voice, spk, _role, audioDir);
            }
            catch { }
            finally { ReleaseSlot(slot); EndTask(); lock (Locker) { _running = false; } }
        }

        // ============================================================
        // 合成任务会话：任务号 + 暂停/继续/取消；每条成音留一版（草稿），可切换、可重合成
        // ============================================================

        private static readonly AsyncLocal<long> TaskLocal = new AsyncLocal<long>();
        /// <summary>
        /// In-memory state per task id; it does not survive a restart, which Status reports as
        /// interrupted.
        /// </summary>
        private static readonly ConcurrentDictionary<long, string> TaskStates = new ConcurrentDictionary<long, string>(); // running | paused | cancelled | done
        /// <summary>
        /// Id of the most recently started task; a taskId of 0 in Status and the state setters
        /// refers to it.
        /// </summary>
        private static long _taskId;
        /// <summary>
        /// Folder for kept takes, separate from the live audio folder; takes are copies, so
        /// deleting them does not touch live audio.
        /// </summary>
        private static string TakeDir => Path.Combine(AppDb.DataDir, "tts_takes");

        // 新开一个任务（启动处已拿到合成锁），记进 tts_tasks
        private static long BeginTask(string kind, long categoryId, string role = null)
        {
            // No error handling here: a failed insert throws to the starter that called it.
            using var conn = AppDb.Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "INSERT INTO tts_tasks(kind,category_id,role,state) VALUES($k,$c,$r,'running'); SELECT last_insert_rowid();";
            cmd.Parameters.AddWithValue("$k", kind);
            cmd.Parameters.AddWithValue("$c", categoryId);
            // Role order: the explicit argument, then the current _role, then empty.
            cmd.Parameters.AddWithValue("$r", role ?? _role ?? "");
            long tid = Convert.ToInt64(cmd.ExecuteScalar());
            // The task is registered as running in memory before the id is returned, so GateAsync
            // passes at once for a fresh task.
            TaskStates[tid] = "running";
            _taskId = tid;
            return tid;
        }

        /// <summary>
        /// The finished flag also stamps finished_at in local time; database failures are only
        /// logged, and the in-memory state stays what GateAsync uses.
        /// </summary>
        private static void SaveTaskState(long tid, string state, bool finished = false)
        {
            try
            {
                using var conn = AppDb.Open();
                using var cmd = conn.CreateCommand();
                cmd.CommandText = "UPDATE tts_tasks SET state=$s" + (finished ? ", finished_at=datetime('now','localtime')" : "") + " WHERE id=$id";
                cmd.Parameters.AddWithValue("$s", state);
                cmd.Parameters.AddWithValue("$id", tid);
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex) { LogService.Warn($"[合成任务] 状态落库失败：{ex.Message}"); }
        }

        // 跑完（或被取消）：取消的保持 cancelled，其余记 done
        private static void EndTask()
        {
            // A flow with no task id in TaskLocal, such as draft re-synthesis, records nothing
            // here.
            long tid = TaskLocal.Value;
            if (tid <= 0) return;
            // A cancelled task stays cancelled; running or paused ones are recorded as done.
            string st = TaskStates.TryGetValue(tid, out var s) && s == "cancelled" ? "cancelled" : "done";
            TaskStates[tid] = st;
            SaveTaskState(tid, st, true);
        }

        // 每条开做前过闸：暂停就原地等，取消返回 false
        private static async Task<bool> GateAsync()
        {
            // Polls every 200 ms while paused and re-reads the state each time; an unknown or zero
            // id lets work through.
            long tid = TaskLocal.Value;
            while (tid > 0 && TaskStates.TryGetValue(tid, out var st))
            {
                if (st == "cancelled") return false;
                if (st != "paused") return true;
                await Task.Delay(200);
            }
            return true;
        }

        /// <summary>当前任务：任务号、状态与进度（内存里没有就读库里最近一次）。</summary>
        public static object Status()
        {
            long tid = _taskId;
            string state = "idle", kind = "";
            try
            {
                using var conn = AppDb.Open();
                using var cmd = conn.CreateCommand();
                // Uses the in-memory current task when there is one, otherwise the newest row in
                // tts_tasks.
                cmd.CommandText = tid > 0 ? "SELECT id,kind,state FROM tts_tasks WHERE id=$id" : "SELECT id,kind,state FROM tts_tasks ORDER BY id DESC LIMIT 1";
                cmd.Parameters.AddWithValue("$id", tid);
                using var r = cmd.ExecuteReader();
                if (r.Read())
                {
                    tid = r.GetInt64(0); kind = r.IsDBNull(1) ? "" : r.GetString(1); state = r.IsDBNull(2) ? "" : r.GetString(2);
                    // 上次程序退出时没跑完的任务
                    if (!TaskStates.TryGetValue(tid, out var live)) { if (state == "running" || state == "paused") state = "interrupted"; }
                    else state = live;
                }
            }
            catch { }
            // The progress snapshot is attached so one call gives both the task state and the
            // counters.
            return new { ok = true, taskId = tid, kind, state, paused = state == "paused", progress = GetProgress() };
        }

        /// <summary>
        /// Pause only from running, resume only from paused, cancel from either; a cancel takes
        /// effect at the next gate, so the item in progress still finishes.
        /// </summary>
        public static object Pause(long taskId) => SetTaskState(taskId, "paused", "running");
        public static object Resume(long taskId) => SetTaskState(taskId, "running", "paused");
        public static object Cancel(long taskId) => SetTaskState(taskId, "cancelled", "running", "paused");

        // taskId=0 指当前任务；只允许从 from 里的状态切过去
        private static object SetTaskState(long taskId, string to, params string[] from)
        {
            // Tasks absent from memory, including those from before a restart, cannot be changed.
            long tid = taskId > 0 ? taskId : _taskId;
            if (tid <= 0 || !TaskStates.TryGetValue(tid, out var cur)) return new { ok = false, error = "没有这个合成任务（或已随程序退出结束）", taskId = tid };
            // A transition not listed in from is refused and the current state is returned.
            if (!from.Contains(cur)) return new { ok = false, error = $"任务当前是 {cur}，不能改成 {to}", taskId = tid, state = cur };
            TaskStates[tid] = to;
            SaveTaskState(tid, to);
            LogService.Info($"[合成任务] #{tid} {cur} → {to}");
            return new { ok = true, taskId = tid, state = to };
        }

        // 成音另存一版进 tts_takes/，记一条草稿；current=true 时设为该话术的当前版
        private static long RecordTake(long scriptId, string audioPath, string role, bool current, long taskId = -1)
        {
            // The take is named from the script id and a millisecond timestamp with the source
            // extension, and copied so the live file stays in place.
            try
            {
                Directory.CreateDirectory(TakeDir);
                string take = Path.Combine(TakeDir, $"s{scriptId}_{DateTime.Now:yyyyMMddHHmmssfff}{Path.GetExtension(audioPath)}");
                File.Copy(audioPath, take, true);
                using var conn = AppDb.Open();
                // When the new take is current, every earlier take of the script is unmarked
                // first, since draft id 0 matches none, and the new row is then inserted with
                // is_current 1.
                if (current) MarkCurrent(conn, scriptId, 0);
                using var cmd = conn.CreateCommand();
                cmd.CommandText = "INSERT INTO tts_drafts(task_id,script_id,role,path,is_current) VALUES($t,$s,$r,$p,$c); SELECT last_insert_rowid();";
                // A taskId of -1 means use this flow's TaskLocal; draft re-synthesis passes the
                // original task id instead. Any failure is logged and returns 0.
                cmd.Parameters.AddWithValue("$t", taskId >= 0 ? taskId : TaskLocal.Value);
                cmd.Parameters.AddWithValue("$s", scriptId);
                cmd.Parameters.AddWithValue("$r", role ?? "");
                cmd.Parameters.AddWithValue("$p", Path.GetFileName(take));
                cmd.Parameters.AddWithValue("$c", current ? 1 : 0);
                return Convert.ToInt64(cmd.ExecuteScalar());
            }
            catch (Exception ex) { LogService.Warn($"[合成草稿] s{scriptId} 留版失败：{ex.Message}"); return 0; }
        }

        /// <summary>
        /// Sets is_current to 1 for exactly the given draft and 0 for every other take of the
        /// script; passing 0 clears them all.
        /// </summary>
        private static void MarkCurrent(SqliteConnection conn, long scriptId, long draftId)
        {
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "UPDATE tts_drafts SET is_current=CASE WHEN id=$d THEN 1 ELSE 0 END WHERE script_id=$s";
            cmd.Parameters.AddWithValue("$d", draftId);
            cmd.Parameters.AddWithValue("$s", scriptId);
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Returns null when no row exists; the stored file name is turned into a full path under
        /// TakeDir.
        /// </summary>
        private static (long taskId, long scriptId, string role, string path)? LoadDraft(long draftId)
        {
            using var conn = AppDb.Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT task_id,script_id,role,path FROM tts_drafts WHERE id=$id";
            cmd.Parameters.AddWithValue("$id", draftId);
            using var r = cmd.ExecuteReader();
            if (!r.Read()) return null;
            return (r.GetInt64(0), r.GetInt64(1), r.IsDBNull(2) ? "" : r.GetString(2), Path.Combine(TakeDir, r.IsDBNull(3) ? "" : r.GetString(3)));
        }

        /// <summary>某分类的话术及其各版成音（role 为空 = 全部角色）。</summary>
        public static object Drafts(long categoryId, string role)
        {
            // Takes are read first and grouped by script, then attached to each script row, so
            // scripts without takes get an empty list.
            if (categoryId <= 0) return new { ok = false, error = "缺分类" };
            var items = new List<object>();
            var byScript = new Dictionary<long, List<object>>();
            using var conn = AppDb.Open();
            using (var cmd = conn.CreateCommand())
            {
                // An empty role matches every take; otherwise only takes recorded with that exact
                // role are returned.
                cmd.CommandText = "SELECT d.id,d.task_id,d.script_id,d.role,d.path,d.is_current,d.created_at FROM tts_drafts d JOIN scripts s ON s.id=d.script_id " +
                                  "WHERE s.category_id=$c AND ($r='' OR d.role=$r) ORDER BY d.id";
                cmd.Parameters.AddWithValue("$c", categoryId);
                cmd.Parameters.AddWithValue("$r", role ?? "");
                using var r = cmd.ExecuteReader();
                while (r.Read())
                {
                    long sid = r.GetInt64(2);
                    if (!byScript.TryGetValue(sid, out var list)) byScript[sid] = list = new List<object>();
                    string file = r.IsDBNull(4) ? "" : r.GetString(4);
                    list.Add(new { id = r.GetInt64(0), taskId = r.GetInt64(1), role = r.IsDBNull(3) ? "" : r.GetString(3), file,
                        exists = File.Exists(Path.Combine(TakeDir, file)), current = r.GetInt64(5) == 1, at = r.IsDBNull(6) ? "" : r.GetString(6) });
                }
            }
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = "SELECT id,name,text,audio_path FROM scripts WHERE category_id=$c ORDER BY id";
                cmd.Parameters.AddWithValue("$c", categoryId);
                using var r = cmd.ExecuteReader();
                while (r.Read())
                {
                    long sid = r.GetInt64(0);
                    items.Add(new { scriptId = sid, name = r.GetString(1), text = r.IsDBNull(2) ? "" : r.GetString(2), audio = r.IsDBNull(3) ? "" : r.GetString(3),
                        drafts = byScript.TryGetValue(sid, out var ds) ? ds : new List<object>() });
                }
            }
            return new { ok = true, categoryId, role = role ?? "", count = items.Count, items };
        }

        // 草稿要属于该任务（taskId=0 不校验）
        private static string CheckDraft((long taskId, long scriptId, string role, string path)? d, long taskId)
        {
            // An empty string means the draft exists and, when a task id is given, belongs to that
            // task.
            if (d == null) return "没有这条草稿";
            if (taskId > 0 && d.Value.taskId != taskId) return "草稿不属于这个任务";
            return "";
        }

        /// <summary>把某一版设为话术当前音频（写回 audio/s{id}.* 和 scripts.audio_path）。</summary>
        public static object SetCurrent(long taskId, long draftId)
        {
            // Switches a script to a kept take without re-synthesis or QC and without waiting for
            // BatchSlot.
            var d = LoadDraft(draftId);
            string err = CheckDraft(d, taskId);
            if (err.Length > 0) return new { ok = false, error = err };
            var (tid, sid, _, path) = d!.Value;
            if (!File.Exists(path)) return new { ok = false, error = "这一版的音频文件已不在" };
            string audioDir = Path.Combine(AppDb.DataDir, "audio");
            Directory.CreateDirectory(audioDir);
            // The take is copied to a .qc name in the audio folder so CommitQcAudio can align and
            // rename the copy while the take file itself stays in tts_takes.
            string tmp = Path.Combine(audioDir, $"s{sid}.qc{Path.GetExtension(path)}");
            File.Copy(path, tmp, true);
            string finalPath = CommitQcAudio(tmp, sid, audioDir);
            SaveAudioPath(sid, finalPath);
            // Marks this take as current and clears the flag on every other take of the script.
            using (var conn = AppDb.Open()) MarkCurrent(conn, sid, draftId);
            LogService.Info($"[合成草稿] s{sid} 改用第 {draftId} 版");
            return new { ok = true, taskId = tid, draftId, scriptId = sid, audio = Path.GetFileName(finalPath) };
        }

        /// <summary>按这一版的话术和角色重合成一版（后台排队，不改当前版）。</summary>
        public static object RegenDraft(long taskId, long draftId)
        {
            // Validates the draft and reads the script text before queuing, so a deleted script is
            // reported at once rather than in the background.
            var d = LoadDraft(draftId);
            string err = CheckDraft(d, taskId);
            if (err.Length > 0) return new { ok = false, error = err };
            var (tid, sid, role, _) = d!.Value;
            string text = "", name = "";
            using (var conn = AppDb.Open())
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = "SELECT name,text FROM scripts WHERE id=$id";
                cmd.Parameters.AddWithValue("$id", sid);
                using var r = cmd.ExecuteReader();
                if (r.Read()) { name = r.GetString(0); text = r.IsDBNull(1) ? "" : r.GetString(1); }
            }
            if (string.IsNullOrWhiteSpace(text)) return new { ok = false, error = "话术已删除或没有文字" };
            // Runs in the background behind BatchSlot; no TaskLocal is set, so pause and cancel do
            // not apply and EndTask is not called.
            Task.Run(async () =>
            {
                bool slot = await TakeSlotAsync("草稿重合成");
                try
                {
                    string audioDir = Path.Combine(AppDb.DataDir, "audio");
                    Directory.CreateDirectory(audioDir);
                    var qc = await SynthQcAsync(sid, name, text, Path.Combine(audioDir, $"s{sid}.qc.mp3"), "clone", CloneService.ResolveSpkForRole(role), role);
                    // A rejected re-synthesis is only logged; nothing is recorded and the current
                    // audio is untouched.
                    if (!qc.Ok) { LogService.Warn($"[合成草稿] {name} 重合成未过质检：{qc.Detail}"); return; }
                    // The aligned file is stored as a non-current take under the original task id
                    // and then deleted, so the live audio and audio_path stay as they were.
                    var fix = AudioProbe.Align(qc.Path);
                    long nid = RecordTake(sid, fix.Path, role, false, tid);
                    try { File.Delete(fix.Path); } catch { }
                    LogService.Info($"[合成草稿] {name} 重合成一版：#{nid}");
                }
                catch (Exception ex) { LogService.Error($"[合成草稿] 重合成异常：{ex.Message}"); }
                finally { ReleaseSlot(slot); }
            });
            return new { ok = true, queued = true, taskId = tid, draftId, scriptId = sid };
        }

        // ============================================================
        // 语音质检（TtsQuality）：每条成音先质检，不过就不推送，绝不崩。
        // ============================================================

        // 只需接一次：质检结果写进话术库（SqliteQcStore），日志写到现有 LogService。
        private static void EnsureQcWired()
        {
            // Checks the store's type so repeated calls do nothing once wired; any store of
            // another type is replaced.
            if (TtsQuality.Store is SqliteQcStore) return;
            TtsQuality.Store = new SqliteQcStore();
            TtsQuality.Log = m => LogService.Info(m);
        }

        // 一条话术的「合成 + 质检」总流程。
        // 返回 Path（候选音频）、Ok（是否过质检）、Detail（日志用的说明）。
        private static async Task<TtsQuality.QcResult> SynthQcAsync(long scriptId, string name, string text, string qcPath, string voice, string spk, string role)
        {
            EnsureQcWired();
            // The seed is read once so the text gate and synthesis use the same value.
            int seedPin = TtsEngine.CloneSeed;

            // 文本闸门：送合成之前先把文本核对一遍
            var plan = SpeechProsody.Prepare(text, seedPin);
            // Text that fails the gate is marked fail in the QC store and returned without any
            // synthesis, so no candidate file is written.
            if (!plan.Ok) { var det = plan.Reasons.Count == 0 ? "文本闸门未通过" : string.Join("；", plan.Reasons); LogService.Warn($"[韵律] {name} 文本闸门拦下：{det}"); TtsQuality.Store.MarkScript(scriptId, "fail", "文本闸门：" + det); return new TtsQuality.QcResult { Ok = false, Detail = "文本闸门：" + det }; }

            // The speaker is bound from role and requested speaker, and that bound speaker is used
            // for both synthesis and the voice key.
            string bound = SpeechProsody.VoiceBinding.Resolve(role, spk);
            // Number conversion runs on the gate's prepared text, and the result is what gets
            // spoken.
            string spoken = SpeechNumbers.Apply(plan.Spoken);
            // TtsQuality calls the Synth delegate with its own options, and ProsodyOptions fills
            // in the fixed prosody settings before each call.
            var qc = await TtsQuality.SynthesizeCheckedAsync(new TtsQuality.QcRequest
            {
                ScriptId = scriptId,
                Label = name,
                Text = text,
                SpokenText = spoken,
                OutputPath = qcPath,
                Spk = bound,
                VoiceKey = TtsQuality.VoiceKey(bound, null),
                Synth = opt => TtsEngine.SynthesizeOneFileAsync(spoken, qcPath, voice, bound, BuiltinVoiceForRole(role), null, ProsodyOptions(opt))
            });
            // The spoken text is copied onto the result so BatchItemOf and later re-synthesis use
            // exactly what was spoken.
            qc.SpokenText = spoken;
            if (!qc.Ok) LogService.Warn($"[韵律] {name} 质检未过：{qc.Detail}");
            return qc;
        }

        // 统一韵律参数：固定声线、自然语流，未指定的停顿率/种子/润色取默认值
        private static TtsQuality.TtsSynthOptions ProsodyOptions(TtsQuality.TtsSynthOptions opt)
        {
            // Modifies and returns the same object; speaker pinning and natural flow are forced
            // on, while hesitation rate, seed and polish are filled only when null, so values set
            // by the caller are kept.
            if (opt == null) opt = new TtsQuality.TtsSynthOptions();
            opt.PinSpk = true;
            opt.NaturalFlow = true;
            opt.HesitationRate = opt.HesitationRate ?? 0;
            opt.Seed = opt.Seed ?? TtsEngine.CloneSeed;
            opt.Polish = opt.Polish ?? SpeechProsody.PolishEnabled;
            return opt;
        }

        // 把质检通过的候选音频对齐后改名为 s{id}.扩展名（无扩展名则 .wav），并删掉同 id 其它扩展名的旧文件
        private static string CommitQcAudio(string qcPath, long scriptId, string audioDir)
        {
            // Align may return a different path or extension, so the final name is taken from its
            // output; an aligned s5.qc.wav, for example, becomes s5.wav.
            var fix = AudioProbe.Align(qcPath);
            string ext = Path.GetExtension(fix.Path);
            if (string.IsNullOrEmpty(ext)) ext = ".wav";
            string final = Path.Combine(audioDir, "s" + scriptId + ext);
            // The move overwrites any existing final file; it is skipped when the aligned file
            // already has the final name.
            if (!string.Equals(fix.Path, final, StringComparison.OrdinalIgnoreCase))
                File.Move(fix.Path, final, true);
            // Every other known extension for the same id is deleted, so each script keeps a
            // single audio file; delete errors are ignored.
            foreach (string x in AudioProbe.KnownExts)
            {
                string old = Path.Combine(audioDir, "s" + scriptId + x);
                if (string.Equals(old, final, StringComparison.OrdinalIgnoreCase) || !File.Exists(old)) continue;
                try { File.Delete(old); } catch { }
            }
            return final;
        }

        // 落库：audio_path 存文件名，音频可用条数统计 audio_path 非空即可
        private static void SaveAudioPath(long scriptId, string finalPath)
        {
            // Only the file name is stored, and the duration is measured from the committed file.
            using var conn = AppDb.Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "UPDATE scripts SET audio_path=$a, duration=$d WHERE id=$id";
            cmd.Parameters.AddWithValue("$a", Path.GetFileName(finalPath));
            cmd.Parameters.AddWithValue("$d", EstimateSeconds(finalPath));
            cmd.Parameters.AddWithValue("$id", scriptId);
            cmd.ExecuteNonQuery();
        }

        // 质检不通过：把音频路径从库里摘掉（绝不保留坏音频冒充可用）
        private static void ClearAudioPath(long scriptId)
        {
            // Non-positive ids are ignored and errors are swallowed; only the database row
            // changes, and the file on disk is left in place.
            if (scriptId <= 0) return;
            try
            {
                using var conn = AppDb.Open();
                using var cmd = conn.CreateCommand();
                cmd.CommandText = "UPDATE scripts SET audio_path='', duration=0 WHERE id=$id";
                cmd.Parameters.AddWithValue("$id", scriptId);
                cmd.ExecuteNonQuery();
            }
            catch { }
        }

        // 批次条目
        private static TtsQuality.BatchItem BatchItemOf(long scriptId, string name, string text, string spoken, string spk, TtsQuality.QcResult qc)
            => new TtsQuality.BatchItem
            {
                ScriptId = scriptId,
                Label = name,
                Text = text,
                SpokenText = spoken,
                Spk = spk ?? "",
                VoiceKey = TtsQuality.VoiceKey(spk, null),
                Base = qc.Baseline,
                Path = qc.Path,
                Metrics = qc.Metrics,
                Ok = qc.Ok
            };

        // 批次级统一指标（同批同声线）：不达标的条目走批量重合成纠正，重合成同样带统一韵律参数
        private static async Task EnforceQcBatchAsync(TtsQuality.BatchSession session, string voice, string spk, string role, string audioDir)
        {
            // An empty or null session needs no batch comparison; otherwise the bound speaker is
            // resolved the same way as for single items.
            if (session == null || session.Items.Count == 0) return;
            string bound = SpeechProsody.VoiceBinding.Resolve(role, spk);
            await TtsQuality.EnforceBatchAsync(session, new TtsQuality.BatchReSynth
            {
                Synth = async (it, opt) =>
                {
                    // Re-synthesis writes to a separate qc2 name so it cannot collide with the
                    // first candidate, then Commit aligns it, stores it, keeps a current take and
                    // marks the script pass.
                    string tmp = Path.Combine(audioDir, $"s{it.ScriptId}.qc2.mp3");
                    return await TtsEngine.SynthesizeOneFileAsync(it.SpokenText, tmp, voice, bound, BuiltinVoiceForRole(role), null, ProsodyOptions(opt));
                },
                Commit = (it, tmp) =>
                {
                    string finalPath = CommitQcAudio(tmp, it.ScriptId, audioDir);
                    SaveAudioPath(it.ScriptId, finalPath);
                    RecordTake(it.ScriptId, finalPath, role, true);
                    TtsQuality.Store.MarkScript(it.ScriptId, "pass", "batch-resynth");
                    return Task.CompletedTask;
                }
            }, 2);
        }

        /// <summary>估算音频时长（秒）：优先解析 WAV 文件头，再用 NAudio 读取，失败则按体积估。</summary>
        private static double EstimateSeconds(string mp3Path)
        {
            // Tries three ways in turn: parse a WAV header, open the file with NAudio, then
            // estimate from file size; it returns 0 only if all three fail.
            try
            {
                using var fs = File.OpenRead(mp3Path);
                byte[] head = new byte[12];
                // Only files starting with RIFF and carrying WAVE at offset 8 take the header
                // path.
                if (fs.Read(head, 0, 12) == 12 && head[0] == 'R' && head[1] == 'I' && head[2] == 'F' && head[3] == 'F'
                    && head[8] == 'W' && head[9] == 'A' && head[10] == 'V' && head[11] == 'E')
                {
                    uint sampleRate = 0, dataSize = 0;
                    ushort channels = 0, bits = 0;
                    var chunkHead = new byte[8];
                    // Each chunk has a 4-byte id and a little-endian 4-byte size, and odd sizes
                    // carry one pad byte, which is why (size & 1) is added when skipping.
                    while (fs.Position + 8 <= fs.Length)
                    {
                        if (fs.Read(chunkHead, 0, 8) < 8) break;
                        string id = Encoding.ASCII.GetString(chunkHead, 0, 4);
                        uint size = BitConverter.ToUInt32(chunkHead, 4);
                        if (id == "fmt " && size >= 16)
                        {
                            byte[] fmt = new byte[16];
                            if (fs.Read(fmt, 0, 16) < 16) break;
                            channels = BitConverter.ToUInt16(fmt, 2);
                            sampleRate = BitConverter.ToUInt32(fmt, 4);
                            bits = BitConverter.ToUInt16(fmt, 14);
                            // Skips any fmt bytes beyond the 16 that were read, plus the pad byte.
                            fs.Position += (long)size - 16 + (size & 1);
                        }
                        else if (id == "data")
                        {
                            // The walk stops at the data chunk, using its declared size without
                            // reading the samples.
                            dataSize = size;
                            break;
                        }
                        else fs.Position += (long)size + (size & 1);
                    }
                    // Bytes per second are sample rate times channels times bytes per sample:
                    // 16000 Hz mono 16-bit gives 32000, so a 320000-byte data chunk gives 10.0 s.
                    long bps = (long)sampleRate * channels * (bits / 8);
                    if (dataSize > 0 && bps > 0) return Math.Round((double)dataSize / bps, 1);
                }
            }
            catch { }
            try
            {
                // Used for non-WAV files or when the header walk found no usable format and data
                // chunks.
                using var reader = new NAudio.Wave.AudioFileReader(mp3Path);
                double len = reader.TotalTime.TotalSeconds;
                if (len > 0) return Math.Round(len, 1);
            }
            catch { }
            // Last resort at 6000 bytes per second, rounded to whole seconds: a 60000-byte file
            // gives 10.
            try { return Math.Round(new FileInfo(mp3Path).Length / 6000.0, 0); } catch { }
            return 0;
        }

        // 口播话术模板
        private static readonly string[] Templates =
        {
            "哎，家人们，货都在这儿摆着，先听我说两句，今天这批我挑得仔细。",
            "这批货是我自己去产地挑的，好就是好，我不跟你绕。",
            "想要的家人点开链接看看今天的活动价，觉得合适就拍。",
            "售后你放心，我这儿给你兜着，到店取货有啥问题直接找我。",
            "觉得划算的家人们扣个1，我看看有多少人要。",
            "想要的家人点开链接看看，今天的活动价就摆在那儿。",
            "已经拍了的家人记得点个关注，后面有啥事直接找我。",
            "咱家不搞套路，价格就摆在这儿，每一分钱都花在货上。",
            "取货有啥问题，直接找我，我给你办妥。",
            "拍下就给你留货，到店报手机号就能提，货在店里给你备好。",
            "老粉都知道我家的品质，新来的家人可以先拍一单试试。",
            "这个价只有直播间有，链接里就是今天的活动价。",
            "想要的家人别犹豫，这批货不多，卖完就得等下一批。",
            "品质这块你放心，我敢拍胸脯，规格我一条一条给你说清楚。",
            "谢谢家人们，接下来我继续给大家上福利。",
        };

        // 当前任务模式与一键灌满的进度
        private static string _mode = "one"; // "one" | "all" | "repair"
        /// <summary>
        /// All-mode progress: 1-based index of the category being filled, the category count, and
        /// the total made across categories.
        /// </summary>
        private static int _allIndex, _allCount, _allDone;
        private static string _allCatName = "";

        // 草稿模式（新开话术页）：AI 一次性写好的话术草稿——回显给用户看，用户觉得合适再合成。
        private static readonly object DraftLocker = new();
        /// <summary>
        /// Latest draft texts, replaced by each GenDraftsAsync call and read by 1-based index in
        /// SynthDrafts; access is under DraftLocker.
        /// </summary>
        private static List<string> _drafts = new();
        private static long _draftCategoryId;
        private static string _draftRole = "";
        private static string _draftProduct = "";
    }
}
