/*
 * Runs text-to-speech output through a measure-and-judge loop. A caller-supplied synthesis
 * delegate writes a WAV. Measure decodes it to mono, downsamples it toward 8 kHz and derives
 * speaking rate, pitch, loudness, edge silence and prosody figures. Judge compares those figures
 * with fixed tolerances and with a per-voice baseline kept in the Store. SynthesizeCheckedAsync
 * retries with options from Tune until a take passes or retries run out, marks the script, and
 * feeds passing figures back into the baseline; a batch path then checks the spread of rate and
 * pitch across passed items and re-synthesizes the worst outliers. The methods read the shared
 * static Tol, Store, Log and Enabled settings, so these apply to every call made after they are
 * set.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace DallaTec.Data
{
    public static class TtsQuality
    {
        /// <summary>
        /// Returns a QcResult whose Ok and Path say whether a usable file exists. Synthesis
        /// failures do not throw here, because SafeSynth turns them into an empty path. With the
        /// default MaxRetry of 2 there are at most three synthesis attempts.
        /// </summary>
        public static async Task<QcResult> SynthesizeCheckedAsync(QcRequest req)
        {
            QcResult res = new QcResult();
            // Without an output path nothing is synthesized: the result is Ok=false with Attempts
            // left at 0 and no script marking.
            if (req == null || string.IsNullOrWhiteSpace(req.OutputPath))
            {
                res.Detail = "没有输出路径";
                res.Reasons.Add(res.Detail);
                return res;
            }
            // Rate is measured against SpokenText when it is given, falling back to Text, so
            // characters per minute count what is actually read aloud. The voice key likewise
            // prefers an explicit VoiceKey over one hashed from Spk.
            string spoken = !string.IsNullOrWhiteSpace(req.SpokenText) ? req.SpokenText : req.Text;
            string key = !string.IsNullOrWhiteSpace(req.VoiceKey) ? req.VoiceKey : VoiceKey(req.Spk, null);
            Baseline baseline = Store.GetBaseline(key);
            res.Baseline = baseline;

            // With checking switched off the audio is produced once with no options and accepted
            // if a path came back, with no measuring, baseline update or script marking.
            if (!Enabled)
            {
                string raw = await SafeSynth(req, null).ConfigureAwait(false);
                res.Attempts = 1;
                res.Ok = !string.IsNullOrEmpty(raw);
                res.Path = raw ?? "";
                res.Detail = res.Ok ? "质检已关闭（仅合成）" : "合成失败";
                if (!res.Ok) res.Reasons.Add(res.Detail);
                return res;
            }

            // A negative MaxRetry is treated as zero, which still allows the first attempt.
            int maxTry = Math.Max(0, Tol.MaxRetry);
            // targetCpm only steers Tune; Judge itself uses Tol.CpmTarget and the baseline rate.
            double targetCpm = TargetCpmFor(baseline);
            // attemptDf tracks the duration factor actually sent with the latest attempt. The
            // baseline then records the factor that produced the passing take, and Tune scales
            // from it.
            double attemptDf = baseline != null && baseline.DurationFactor > 0 ? baseline.DurationFactor : 1.0;
            string lastPath = "";
            string falseReason = "";
            TtsSynthOptions next = null;

            for (int attempt = 0; attempt <= maxTry; attempt++)
            {
                // The first attempt reuses the baseline's stored duration factor, or sends no
                // options at all when there is no usable baseline. Later attempts use the options
                // Tune prepared at the end of the previous failed attempt.
                TtsSynthOptions opt = attempt == 0
                    ? (baseline != null && baseline.DurationFactor > 0
                        ? new TtsSynthOptions { DurationFactor = baseline.DurationFactor }
                        : null)
                    : (next ?? Tune(attempt, spoken, null, res.Metrics, targetCpm, attemptDf));

                if (opt?.DurationFactor is double df) attemptDf = df;
                string path = await SafeSynth(req, opt).ConfigureAwait(false);
                res.Attempts = attempt + 1;

                // A missing file ends the loop at once instead of retrying. Its reason mentions
                // synthesis, so the speed-only rescue below cannot apply to it.
                if (string.IsNullOrEmpty(path))
                {
                    falseReason = "合成没出文件";
                    res.Reasons.Add(falseReason);
                    Log($"[语音质检] {LabelOf(req)}：第 {attempt + 1} 次合成没出文件");
                    break;
                }

                lastPath = path;
                // res.Metrics always holds the most recent measurement, which the fail path and
                // the next Tune call rely on.
                AudioMetrics m = Measure(path, spoken);
                Verdict v = Judge(m, baseline);
                res.Metrics = m;

                // 语速落在基准区间外、且偏离目标超过 2% 时，还有重试机会就再拉一次
                bool cpmNeedsPull = m.Ok && (m.Cpm < Tol.CpmHardLo || m.Cpm > Tol.CpmHardHi)
                                    && Math.Abs(m.Cpm - Tol.CpmTarget) / Tol.CpmTarget > 0.02;

                // A pass is accepted at once unless the rate lies outside CpmHardLo..CpmHardHi and
                // retries remain. Example with defaults: 330 chars/min passes Judge (limit 341.6)
                // but is above 320 and 8.2% off 305, so attempts 1 and 2 retry it and only the
                // final attempt accepts it. With default tolerances every rate outside 290–320 is
                // already more than 2% from 305.
                if (v.Pass && (!cpmNeedsPull || attempt >= maxTry))
                {
                    res.Ok = true;
                    res.Path = path;
                    res.Detail = m.Summary();
                    // Only a passing take feeds the baseline. AdoptBaseline may replace the local
                    // baseline reference when it creates one, which is why it takes a ref argument
                    // and res.Baseline is assigned again afterwards.
                    res.BaselineCreated = AdoptBaseline(key, req, m, attemptDf, ref baseline);
                    res.Baseline = baseline;
                    // Reasons left over from earlier failed attempts are cleared, so a passing
                    // result carries none.
                    res.Reasons.Clear();
                    Store.MarkScript(req.ScriptId, "pass", m.Detail());
                    Log($"[语音质检] {LabelOf(req)} 通过（第 {attempt + 1} 次）· {m.Summary()}{(v.Warnings.Count > 0 ? " · " + string.Join("；", v.Warnings) : "")}");
                    NoteCeiling(m);
                    return res;
                }

                // There are two failure kinds. A Judge pass held back only for rate gets a single
                // rate-mismatch reason; otherwise all of Judge's reasons are copied. Each attempt
                // replaces the previous reasons, so after the loop they describe the last attempt
                // only.
                falseReason = v.Pass
                    ? "语速未对齐基准：" + m.Cpm.ToString("0", CultureInfo.InvariantCulture) + " 字/分"
                    : v.Text;
                res.Reasons.Clear();
                if (v.Pass) res.Reasons.Add(falseReason);
                else res.Reasons.AddRange(v.Reasons);

                Log($"[语音质检] {LabelOf(req)} {(v.Pass ? "语速未对齐基准" : "不达标")}（第 {attempt + 1} 次）· {m.Summary()} · {falseReason}");

                // On the last attempt the loop exits before deleting, so the final file stays on
                // disk for the speed-only rescue or the fail-path cleanup.
                if (attempt >= maxTry) break;
                res.Retries++;
                // Tune is fed this attempt's metrics and the factor it used, so corrections
                // compound: a take measured at 340 with factor 1.0 against target 305 yields about
                // 1.115 for the next try.
                next = Tune(attempt + 1, spoken, null, m, targetCpm, attemptDf);
                attemptDf = next.DurationFactor ?? attemptDf;
                Log($"[语音质检] {LabelOf(req)} -> 用确定参数重合成：{next}");
                // The failed take's file is removed before the next synthesis.
                TryDelete(path);
            }

            // 只有语速超差、其余指标都对时：保留最后一次音频，标记语速偏快后推送，不丢句。
            bool speedOnly = res.Reasons.Count > 0
                             && res.Reasons.All(r => (r ?? "").Contains("语速"))
                             && !res.Reasons.Any(r => (r ?? "").Contains("基频") || (r ?? "").Contains("响度") || (r ?? "").Contains("测量") || (r ?? "").Contains("合成"));
            // The rescue applies only when every last-attempt reason mentions speaking rate, none
            // mentions pitch, loudness, measurement or synthesis, and the final file still exists.
            // The take is then returned as Ok with SpeedOnly set, and the script is marked warn
            // instead of fail.
            if (speedOnly && !string.IsNullOrEmpty(lastPath) && File.Exists(lastPath))
            {
                res.Ok = true;
                res.SpeedOnly = true;
                res.Path = lastPath;
                res.Detail = "语速偏快·保留推送：" + falseReason;
                Store.MarkScript(req.ScriptId, "warn", res.Detail);
                Log($"[语音质检] {LabelOf(req)} 只有语速超差 -> 保留本条并推送（不丢句）· {falseReason}");
                return res;
            }

            // Everything else is a hard failure. Path is emptied, and the script is marked fail
            // with the last metrics' detail when measuring succeeded, or metrics=none otherwise.
            // The last file is deleted, so no failing audio remains at lastPath.
            res.Ok = false;
            res.Path = "";
            res.Detail = falseReason;
            if (res.Reasons.Count == 0) res.Reasons.Add(falseReason);
            Store.MarkScript(req.ScriptId, "fail", falseReason + " | " + (res.Metrics != null && res.Metrics.Ok ? res.Metrics.Detail() : "metrics=none"));
            if (!string.IsNullOrEmpty(lastPath))
            {
                TryDelete(lastPath);
            }
            Log($"[语音质检] {LabelOf(req)} 不通过，标记 qc=fail，本条不推送 · {falseReason}");
            return res;
        }

        /// <summary>
        /// Wraps the caller's delegate so that a null delegate, a null result or any exception all
        /// become an empty string, which callers read as no file. Exceptions are only logged.
        /// </summary>
        private static async Task<string> SafeSynth(QcRequest req, TtsSynthOptions opt)
        {
            try
            {
                if (req.Synth == null) return "";
                return await req.Synth.Invoke(opt).ConfigureAwait(false) ?? "";
            }
            catch (Exception ex)
            {
                Log("[语音质检] 合成异常：" + ex.GetType().Name + ": " + ex.Message);
                return "";
            }
        }

        /// <summary>
        /// Builds a short log label from the trimmed Label, or from s plus the script id when Label
        /// is empty, cut to 24 characters plus an ellipsis. Example: script 42 with no label gives
        /// s42.
        /// </summary>
        private static string LabelOf(QcRequest req)
        {
            string s = (req.Label ?? "").Trim();
            if (s.Length == 0) s = "s" + req.ScriptId;
            return s.Length <= 24 ? s : s.Substring(0, 24) + "…";
        }

        // =========================================================
        //  determinism: seed & tune
        // =========================================================
        public static TtsSynthOptions Tune(int retryIndex, string text, TtsSynthOptions prev,
            AudioMetrics metrics, double targetCpm, double baseDf = 1.0)
        {
            // Builds fully specified options so re-synthesis is repeatable. Retry 1 uses
            // temperature 0.45 and DefaultSeed; later retries use 0.35 and DefaultSeed plus
            // retryIndex-1. Every retry asks for a single candidate and a single internal rate
            // try. Without usable metrics the duration factor is just baseDf and the pause scale
            // is 0.80.
            TtsSynthOptions o = new TtsSynthOptions
            {
                Temperature = retryIndex <= 1 ? 0.45 : 0.35,
                Seed = DefaultSeed + Math.Max(0, retryIndex - 1),
                BestOf = 1,
                CpmMaxTry = 1,
                TargetCpm = targetCpm > 0 ? targetCpm : Tol.CpmTarget,
                CpmTol = 0.05,
                DurationFactor = baseDf > 0 ? baseDf : 1.0,
                PauseScale = 0.80,
            };
            // Rate correction needs a successful measurement and a positive target. The factor
            // scales with measured over target and is clamped to 0.80–1.25. Example: baseDf 1.05,
            // measured 280, target 305 gives 1.05×280/305 ≈ 0.964. The pause scale tightens to
            // 0.72 above 112% of target and loosens to 0.95 below 88%.
            if (metrics != null && metrics.Ok && metrics.Cpm > 0 && targetCpm > 0)
            {
                // duration_factor 是绝对速度倍率（>1 变慢）。上一次偏快 -> 倍率要变大。
                // 按「测量速度 / 目标速度」的比值推算。
                double df = (baseDf > 0 ? baseDf : 1.0) * metrics.Cpm / targetCpm;
                o.DurationFactor = Clamp(df, 0.80, 1.25);
                if (metrics.Cpm > targetCpm * 1.12) o.PauseScale = 0.72;
                else if (metrics.Cpm < targetCpm * 0.88) o.PauseScale = 0.95;
            }
            return o;
        }

        /// <summary>
        /// Falls back to Tol.CpmTarget when there is no baseline rate. The clamp bounds are widened
        /// to include b.Cpm itself, so a positive baseline rate comes back unchanged; for example
        /// 330 stays 330.
        /// </summary>
        private static double TargetCpmFor(Baseline b)
        {
            return b == null || b.Cpm <= 0
                ? Tol.CpmTarget
                : Clamp(b.Cpm, Math.Min(Tol.CpmHardLo, b.Cpm), Math.Max(Tol.CpmHardHi, b.Cpm));
        }

        // =========================================================
        //  verdict
        // =========================================================
        public static Verdict Judge(AudioMetrics m, Baseline baseline)
        {
            // Every category is checked in turn and all failing reasons are collected instead of
            // stopping at the first. Missing metrics and too-short audio are the exceptions and
            // return immediately. Pass is decided only at the end, as "no reasons".
            Verdict v = new Verdict();
            // A failed measurement fails the verdict with the measurement's own error text. Audio
            // under MinSeconds (0.4 s by default) fails before any other check.
            if (m == null || !m.Ok) { v.Pass = false; v.Reasons.Add(m == null ? "没有测量结果" : m.Error); return v; }
            if (m.Seconds < Tol.MinSeconds) { v.Pass = false; v.Reasons.Add("音频太短（" + m.Seconds.ToString("0.00", CultureInfo.InvariantCulture) + "s）"); return v; }

            // 语速
            double lo = Tol.CpmTarget * (1 - Tol.CpmTolPct), hi = Tol.CpmTarget * (1 + Tol.CpmTolPct);
            // The absolute rate band is target ±CpmTolPct, which with defaults runs from 305×0.88
            // = 268.4 to 305×1.12 = 341.6. Inside that band, leaving the narrower 290–320 band
            // only adds a warning.
            if (m.Cpm < lo || m.Cpm > hi)
            {
                v.CpmOk = false;
                v.Reasons.Add(string.Format(CultureInfo.InvariantCulture, "语速 {0:0} 字/分，超出硬容差 {1:0}~{2:0}", m.Cpm, lo, hi));
            }
            else
            {
                v.CpmOk = true;
                if (m.Cpm < Tol.CpmHardLo || m.Cpm > Tol.CpmHardHi)
                    v.Warnings.Add(string.Format(CultureInfo.InvariantCulture, "语速 {0:0} 字/分，偏离基准 {1:0}~{2:0}", m.Cpm, Tol.CpmHardLo, Tol.CpmHardHi));
            }
            // With a baseline, the rate must also stay within CpmTolPct of the baseline rate. The
            // 1e-9 slack keeps a value exactly on the limit from failing through rounding.
            // Example: baseline 300 and measured 340 differ by 13.3%, which fails at 12%.
            if (baseline != null && baseline.Cpm > 0 && m.Cpm > 0)
            {
                double rel = Math.Abs(m.Cpm / baseline.Cpm - 1);
                if (rel > Tol.CpmTolPct + 1e-9)
                {
                    v.CpmOk = false;
                    v.Reasons.Add(string.Format(CultureInfo.InvariantCulture, "语速 {0:0} 与基线 {1:0} 相差 {2:0.0}%（容差 ±{3:0}%）", m.Cpm, baseline.Cpm, rel * 100, Tol.CpmTolPct * 100));
                }
            }

            // 基频：测不出 = 不像人声，这是可靠信号，不是「拿不准」
            if (m.F0 <= 0)
            {
                v.F0Ok = false;
                v.Reasons.Add("测不出基频（不像人声 / 全静音 / 超出可测区间）");
            }
            else if (baseline != null && baseline.F0 > 0)
            {
                // With a baseline pitch, a relative deviation above F0TolPct fails and one above
                // F0WarnPct only warns. Example: baseline 200 Hz and measured 218 Hz differ by 9%,
                // so the take passes with a warning; 226 Hz (13%) fails.
                double rel = Math.Abs(m.F0 / baseline.F0 - 1);
                v.F0Ok = rel <= Tol.F0TolPct + 1e-9;
                if (!v.F0Ok)
                    v.Reasons.Add(string.Format(CultureInfo.InvariantCulture, "基频 {0:0.0}Hz 与基线 {1:0.0}Hz 相差 {2:0.0}%（容差 ±{3:0}%）", m.F0, baseline.F0, rel * 100, Tol.F0TolPct * 100));
                else if (rel > Tol.F0WarnPct + 1e-9)
                    v.Warnings.Add(string.Format(CultureInfo.InvariantCulture, "基频 {0:0.0}Hz 偏离基线 {1:0.0}Hz {2:0.0}%（报警线 ±{3:0}%，未丢句）", m.F0, baseline.F0, rel * 100, Tol.F0WarnPct * 100));
            }
            else
            {
                // Without a baseline pitch the value only has to fall in the plausible range,
                // 70–400 Hz by default.
                v.F0Ok = m.F0 >= Tol.F0PlausibleLo && m.F0 <= Tol.F0PlausibleHi;
                if (!v.F0Ok) v.Reasons.Add(string.Format(CultureInfo.InvariantCulture, "基频 {0:0.0}Hz 不在人声区间 {1:0}~{2:0}Hz", m.F0, Tol.F0PlausibleLo, Tol.F0PlausibleHi));
            }

            // 响度
            if (baseline != null && baseline.RmsDb > -90)
            {
                // A baseline loudness above -90 dBFS counts as usable, and the measured voiced RMS
                // must then be within RmsTolDb (3 dB) of it. Otherwise the fixed RmsLo..RmsHi
                // window applies.
                double rel = Math.Abs(m.RmsDb - baseline.RmsDb);
                v.RmsOk = rel <= Tol.RmsTolDb + 1e-9;
                if (!v.RmsOk)
                    v.Reasons.Add(string.Format(CultureInfo.InvariantCulture, "响度 {0:0.0}dBFS 与基线 {1:0.0}dBFS 相差 {2:0.0}dB（容差 ±{3:0.0}dB）", m.RmsDb, baseline.RmsDb, rel, Tol.RmsTolDb));
            }
            else
            {
                v.RmsOk = m.RmsDb >= Tol.RmsLo && m.RmsDb <= Tol.RmsHi;
                if (!v.RmsOk) v.Reasons.Add(string.Format(CultureInfo.InvariantCulture, "响度 {0:0.0}dBFS 不在合理区间 {1:0}~{2:0}dBFS", m.RmsDb, Tol.RmsLo, Tol.RmsHi));
            }

            // 静音 / 削句
            v.SilenceOk = m.LeadSilence <= Tol.SilenceMaxSec + 1e-9 && m.TailSilence <= Tol.SilenceMaxSec + 1e-9;
            // Leading and trailing silence are each limited to SilenceMaxSec (0.6 s by default),
            // and either one over the limit fails the take.
            if (!v.SilenceOk) v.Reasons.Add(string.Format(CultureInfo.InvariantCulture, "首尾静音超限（头 {0:0.00}s / 尾 {1:0.00}s，上限 {2:0.0}s）", m.LeadSilence, m.TailSilence, Tol.SilenceMaxSec));

            // 韵律：句间气口的数量、长短变化与上限
            if (!m.ProsodyOk) v.Reasons.Add("韵律测不出来：" + (string.IsNullOrWhiteSpace(m.ProsodyError) ? "未知" : m.ProsodyError));
            else if (m.Seconds >= Tol.PauseJudgeMinSec)
            {
                // Pause checks run only when prosody was measured and the clip is at least
                // PauseJudgeMinSec long. The required pause count is one per six seconds, scaled
                // by PauseMinPer6Sec and never below one: a 14 s clip needs floor(14/6) = 2
                // pauses.
                int breaths = Math.Max(1, (int)Math.Floor(m.Seconds / 6.0 * Tol.PauseMinPer6Sec));
                if (m.PauseCount < breaths)
                    v.Reasons.Add(string.Format(CultureInfo.InvariantCulture, "句间气口只有 {0} 个（{1:0.0}s 至少 {2} 个），像一口气念到底", m.PauseCount, m.Seconds, breaths));
                // The evenness test applies only from three pauses up.
                if (m.PauseCount >= 3 && m.PauseStdMs < Tol.PauseStdMinMs)
                    v.Reasons.Add(string.Format(CultureInfo.InvariantCulture, "句间静音几乎等长（标准差 {0:0}ms < {1:0}ms），机器味", m.PauseStdMs, Tol.PauseStdMinMs));
                if (m.PauseMaxMs > Tol.PauseMaxMs)
                    v.Reasons.Add(string.Format(CultureInfo.InvariantCulture, "单个气口 {0:0}ms 超上限 {1:0}ms，明显顿挫", m.PauseMaxMs, Tol.PauseMaxMs));
                // A zero mean pause is skipped here, so a clip with no pauses is judged only by
                // the count check above.
                if (m.PauseMeanMs > 0 && (m.PauseMeanMs < Tol.PauseMeanMinMs || m.PauseMeanMs > Tol.PauseMeanMaxMs))
                    v.Reasons.Add(string.Format(CultureInfo.InvariantCulture, "气口均值 {0:0}ms 不在 {1:0}~{2:0}ms", m.PauseMeanMs, Tol.PauseMeanMinMs, Tol.PauseMeanMaxMs));
            }
            // The edge checks and the DigitalZeroMs check need prosody data but no minimum length.
            // An abrupt tail fails, an abrupt head only warns, and a DigitalZeroMs above
            // DigitalZeroMaxMs (60 by default) fails.
            if (m.ProsodyOk)
            {
                if (m.TailDecayMs < Tol.EdgeDecayMinMs) v.Reasons.Add(string.Format(CultureInfo.InvariantCulture, "结尾一刀切（能量衰减 {0:0}ms < {1:0}ms）", m.TailDecayMs, Tol.EdgeDecayMinMs));
                if (m.HeadDecayMs < Tol.EdgeDecayMinMs) v.Warnings.Add(string.Format(CultureInfo.InvariantCulture, "开头起音偏硬（能量爬升 {0:0}ms）", m.HeadDecayMs));
                if (m.DigitalZeroMs > Tol.DigitalZeroMaxMs) v.Reasons.Add(string.Format(CultureInfo.InvariantCulture, "气口里有 {0}ms 纯数字 0（真人最低 -41dBFS，这里是真空洞）", m.DigitalZeroMs));
            }

            v.Pass = v.Reasons.Count == 0;
            return v;
        }

        // =========================================================
        //  baseline voice key & baseline maintenance
        // =========================================================
        public static string VoiceKey(string spk, string voiceId)
        {
            // The key hashes voiceId and the trimmed speaker string; a null voiceId adds nothing
            // before the separator. When the speaker string names an existing file, its size and
            // last-write time are added, so replacing or editing that file yields a new key and
            // therefore a fresh baseline. Errors while reading the file are ignored, and the key
            // falls back to the text-only basis.
            string basis = voiceId + "|" + (spk ?? "").Trim();
            try
            {
                if (!string.IsNullOrWhiteSpace(spk) && File.Exists(spk))
                {
                    FileInfo fi = new FileInfo(spk);
                    basis += "|" + fi.Length.ToString(CultureInfo.InvariantCulture) + "|" + fi.LastWriteTimeUtc.Ticks.ToString(CultureInfo.InvariantCulture);
                }
            }
            catch { }
            // Keys are "v" followed by the 16 hex characters from Sha16.
            return "v" + Sha16(basis);
        }

        /// <summary>
        /// Returns true only when it creates a new baseline. Each sample is stored as
        /// "cpm|f0|rms|df" text in a semicolon-separated list, and the baseline figures are medians
        /// over that list.
        /// </summary>
        private static bool AdoptBaseline(string key, QcRequest req, AudioMetrics m, double durationFactor, ref Baseline current)
        {
            string now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            string sample = string.Format(CultureInfo.InvariantCulture, "{0:0.0}|{1:0.0}|{2:0.0}|{3:0.000}", m.Cpm, m.F0, m.RmsDb, durationFactor);
            // The first passing take becomes the baseline on its own, so a single take sets the
            // reference for later Judge calls.
            if (current == null)
            {
                Baseline b = new Baseline { VoiceKey = key, Spk = req.Spk ?? "", Samples = sample, DurationFactor = durationFactor, SamplePath = req.OutputPath ?? "", CreatedAt = now, UpdatedAt = now };
                Recompute(b);
                Store.SaveBaseline(b);
                current = b;
                Log($"[语音质检] 建立音色基线 {key} · {b.Cpm:0}字/分 · {b.F0:0.0}Hz · {b.RmsDb:0.0}dBFS（{req.Spk}）");
                return true;
            }
            // Once BaselineSampleCap samples are stored (3 by default, at least 1), the baseline
            // is frozen and further passes leave it unchanged. Below the cap the new sample is
            // appended and the medians are recomputed; for example, rates 300 then 310 give 305.
            List<string> keep = (current.Samples ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            if (keep.Count >= Math.Max(1, BaselineSampleCap)) return false;
            keep.Add(sample);
            current.Samples = string.Join(";", keep);
            current.SamplePath = req.OutputPath ?? current.SamplePath;
            current.UpdatedAt = now;
            Recompute(current);
            Store.SaveBaseline(current);
            return false;
        }

        /// <summary>
        /// Parses each sample, skipping entries with fewer than three fields and numbers that do
        /// not parse. Pitch and duration factor count only when positive, and only a four-field
        /// sample can supply a factor. A figure with no valid samples keeps its previous value.
        /// </summary>
        private static void Recompute(Baseline b)
        {
            List<double> cpms = new List<double>();
            List<double> f0s = new List<double>();
            List<double> rmss = new List<double>();
            List<double> dfs = new List<double>();
            foreach (string part in (b.Samples ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] parts = part.Split('|');
                if (parts.Length < 3) continue;
                if (double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double cpm)) cpms.Add(cpm);
                if (double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double f0) && f0 > 0) f0s.Add(f0);
                if (double.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out double rms)) rmss.Add(rms);
                if (parts.Length >= 4 && double.TryParse(parts[3], NumberStyles.Float, CultureInfo.InvariantCulture, out double df) && df > 0) dfs.Add(df);
            }
            if (cpms.Count > 0) b.Cpm = Median(cpms);
            if (f0s.Count > 0) b.F0 = Median(f0s);
            if (rmss.Count > 0) b.RmsDb = Median(rmss);
            if (dfs.Count > 0) b.DurationFactor = Median(dfs);
        }

        /// <summary>
        /// Keeps the highest passing rate seen in state key tts_qc_cpm_max, written with one
        /// decimal. A stored value that does not parse counts as 0, and store errors are swallowed.
        /// </summary>
        private static void NoteCeiling(AudioMetrics m)
        {
            try
            {
                string prev = Store.GetState("tts_qc_cpm_max") ?? "";
                double old = 0;
                if (!string.IsNullOrWhiteSpace(prev)) double.TryParse(prev, NumberStyles.Float, CultureInfo.InvariantCulture, out old);
                if (m.Cpm > old) Store.SetState("tts_qc_cpm_max", m.Cpm.ToString("0.0", CultureInfo.InvariantCulture));
            }
            catch { }
        }

        // =========================================================
        //  批次方差 · 竖着看：逐条过 ≠ 听感统一
        // =========================================================
        public static BatchSession BeginBatch(string label) { return new BatchSession { Label = label ?? "" }; }

        /// <summary>
        /// Null sessions or items are ignored. Nothing is measured here: CheckBatch uses the
        /// Metrics and Ok already set on the item.
        /// </summary>
        public static void AddToBatch(BatchSession s, BatchItem item)
        {
            if (s == null || item == null) return;
            s.Items.Add(item);
        }

        /// <summary>
        /// Only items marked Ok with a successful measurement are counted; Count reports all items
        /// and Passed the counted ones. A null session, or one with no counted items, is reported
        /// Ok. Spread is the population standard deviation relative to the mean, and pitch spread
        /// uses only items with a positive pitch.
        /// </summary>
        public static BatchReport CheckBatch(BatchSession s)
        {
            BatchReport rep = new BatchReport();
            if (s == null) { rep.Ok = true; return rep; }
            List<BatchItem> items = s.Items.Where(x => x.Ok && x.Metrics != null && x.Metrics.Ok).ToList();
            rep.Count = s.Items.Count;
            rep.Passed = items.Count;
            if (items.Count == 0) { rep.Ok = true; return rep; }

            List<double> cpms = items.Select(x => x.Metrics.Cpm).ToList();
            List<double> f0s = items.Where(x => x.Metrics.F0 > 0).Select(x => x.Metrics.F0).ToList();
            List<double> rms = items.Select(x => x.Metrics.RmsDb).ToList();
            rep.CpmMean = cpms.Average();
            double cpmStd = Std(cpms);
            rep.CpmStdPct = rep.CpmMean > 0 ? cpmStd / rep.CpmMean : 0;
            rep.RmsMean = rms.Average();
            if (f0s.Count > 0)
            {
                rep.F0Mean = f0s.Average();
                double f0Std = Std(f0s);
                rep.F0StdPct = rep.F0Mean > 0 ? f0Std / rep.F0Mean : 0;
            }

            // The statistics are still filled in, but fewer than BatchMinCount counted items (3 by
            // default) never fail the batch.
            if (items.Count < Tol.BatchMinCount) { rep.Ok = true; return rep; } // 样本太少不下结论
            // Example: rates 290, 305 and 340 have a mean of 311.7 and a population deviation of
            // about 20.9, which is 6.7% and under the 8% limit.
            rep.Ok = rep.CpmStdPct <= Tol.BatchCpmStdPct + 1e-9 && rep.F0StdPct <= Tol.BatchF0StdPct + 1e-9;
            if (rep.Ok) return rep;

            // 离群排序：归一化后的最大偏离
            List<(BatchItem I, double Score)> scored = new List<(BatchItem, double)>();
            // Each item's outlier score is its largest deviation measured in units of the allowed
            // spread, and only scores above 1 qualify. Example: a mean of 300 and an 8% limit give
            // a unit of 24, so an item at 340 scores 1.67.
            foreach (BatchItem it in items)
            {
                AudioMetrics m = it.Metrics;
                double score = 0;
                if (rep.CpmMean > 0) score = Math.Max(score, Math.Abs(m.Cpm - rep.CpmMean) / Math.Max(1e-6, rep.CpmMean * Tol.BatchCpmStdPct));
                if (rep.F0Mean > 0 && m.F0 > 0) score = Math.Max(score, Math.Abs(m.F0 - rep.F0Mean) / Math.Max(1e-6, rep.F0Mean * Tol.BatchF0StdPct));
                if (score > 1.0) scored.Add((it, score));
            }
            scored.Sort((a, b) => b.Score.CompareTo(a.Score));
            // At most half the counted items, and at least one, are marked as outliers, highest
            // scores first.
            int take = Math.Max(1, items.Count / 2);
            foreach ((BatchItem it, double _) in scored.Take(take)) rep.Outliers.Add(it);
            return rep;
        }

        /// <summary>
        /// Re-synthesizes outliers for up to maxRounds rounds and re-checks the whole batch after
        /// each round. It stops early when the batch passes or no outliers remain. An item changes
        /// only when its new file passes Judge and Commit succeeds; otherwise its original audio
        /// stays.
        /// </summary>
        public static async Task<BatchReport> EnforceBatchAsync(BatchSession s, BatchReSynth r, int maxRounds = 2)
        {
            BatchReport rep = CheckBatch(s);
            if (s == null || rep.Ok) return rep;
            Log("[语音质检] " + rep.Text());
            for (int round = 1; round <= Math.Max(0, maxRounds) && !rep.Ok; round++)
            {
                List<BatchItem> outliers = rep.Outliers.ToList();
                if (outliers.Count == 0) break;
                Log($"[语音质检] 批次「{s.Label}」第 {round} 轮整改：{outliers.Count} 条");
                foreach (BatchItem it in outliers)
                {
                    double cpm;
                    // Outliers are pulled toward the batch mean rate clamped to 200–360, or toward
                    // the item's baseline rate when the mean is zero. Tune gets retry index
                    // round+1, so round 1 uses temperature 0.35 and DefaultSeed+1, always with a
                    // base factor of 1.0.
                    if (rep.CpmMean > 0) cpm = Clamp(rep.CpmMean, 200.0, 360.0);
                    else { Baseline b = it.Base; cpm = b == null ? Tol.CpmTarget : b.Cpm; }
                    TtsSynthOptions opt = Tune(round + 1, it.SpokenText, null, it.Metrics, cpm, 1.0);
                    string path = "";
                    try
                    {
                        path = r?.Synth == null ? "" : await r.Synth(it, opt).ConfigureAwait(false) ?? "";
                    }
                    catch (Exception ex) { Log("[语音质检] 批次重合成异常：" + ex.Message); }
                    // A missing file or a synthesis exception leaves the item as it was, and the
                    // loop moves on to the next outlier.
                    if (string.IsNullOrEmpty(path)) { Log("[语音质检] 批次重合成没出文件，保留原音频：" + it.Label); continue; }
                    AudioMetrics m = Measure(path, it.SpokenText);
                    Verdict v = Judge(m, it.Base);
                    // A new file that fails Judge against the item's baseline is deleted, and the
                    // item keeps its earlier audio and metrics.
                    if (!v.Pass) { TryDelete(path); Log($"[语音质检] 批次重合成仍不达标，保留原音频：{it.Label} · {v.Text}"); continue; }
                    try
                    {
                        // Commit runs before the item is updated. If it throws, the item keeps its
                        // old path and metrics and the new file is deleted.
                        if (r?.Commit != null) await r.Commit(it, path).ConfigureAwait(false);
                        it.Path = path;
                        it.Metrics = m;
                        it.Ok = true;
                        Log($"[语音质检] 批次重合成通过：{it.Label} · {m.Summary()}");
                    }
                    catch (Exception ex)
                    {
                        Log("[语音质检] 批次提交失败：" + ex.Message);
                        TryDelete(path);
                    }
                }
                rep = CheckBatch(s);
                Log("[语音质检] " + rep.Text());
            }
            // Reached only when the first check failed. The final spread figures, mean rate and a
            // local timestamp are stored whether or not the rounds succeeded, and store errors are
            // swallowed.
            try
            {
                Store.SetState("tts_qc_batch_cpm_std", rep.CpmStdPct.ToString("0.0000", CultureInfo.InvariantCulture));
                Store.SetState("tts_qc_batch_f0_std", rep.F0StdPct.ToString("0.0000", CultureInfo.InvariantCulture));
                Store.SetState("tts_qc_batch_cpm_mean", rep.CpmMean.ToString("0.0", CultureInfo.InvariantCulture));
                Store.SetState("tts_qc_batch_at", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
            }
            catch { }
            if (!rep.Ok) Log("[语音质检] 批次标准差仍超标（" + rep.Text() + "）—— 已尽力重合成，余下如实记录");
            return rep;
        }

        // =========================================================
        //  WAV 解析：严格 RIFF/WAVE，坏 WAV 一律判失败
        // =========================================================
        private sealed class WavInfo
        {
            public bool Ok;
            public int SampleRate;
            public int Channels;
            public int Bits;
            public int FormatTag;
            public bool Float;
            public int DataOffset;
            public int DataLength;
            public string Error = "";
        }

        /// <summary>
        /// Accepts only a RIFF file whose form type is WAVE, then walks the chunks from offset 12.
        /// Each chunk has a four-character id and a 32-bit size. Parsing ends successfully at the
        /// first data chunk, which must come after a fmt chunk; anything under 44 bytes is rejected
        /// up front.
        /// </summary>
        private static WavInfo ParseWav(byte[] b)
        {
            WavInfo w = new WavInfo();
            if (b == null || b.Length < 44) { w.Error = "空文件 / 不足 44 字节"; return w; }
            if (b[0] != 'R' || b[1] != 'I' || b[2] != 'F' || b[3] != 'F' || b[8] != 'W' || b[9] != 'A' || b[10] != 'V' || b[11] != 'E')
            {
                w.Error = "不是 RIFF/WAVE（坏 WAV 或不支持的容器）";
                return w;
            }
            int pos = 12;
            bool gotFmt = false;
            while (pos + 8 <= b.Length)
            {
                string id = Encoding.ASCII.GetString(b, pos, 4);
                long size = BitConverter.ToUInt32(b, pos + 4);
                int body = pos + 8;
                if (size < 0 || size > int.MaxValue) { w.Error = "chunk 长度非法"; return w; }
                if (id == "fmt ")
                {
                    // The fmt body must hold at least 16 bytes: format tag, channel count, sample
                    // rate and, at offset 14, bits per sample.
                    if (size < 16 || body + 16 > b.Length) { w.Error = "fmt 段不完整"; return w; }
                    w.FormatTag = BitConverter.ToUInt16(b, body);
                    w.Channels = BitConverter.ToUInt16(b, body + 2);
                    w.SampleRate = BitConverter.ToInt32(b, body + 4);
                    w.Bits = BitConverter.ToUInt16(b, body + 14);
                    // For WAVE_FORMAT_EXTENSIBLE the real format tag is read from the first two
                    // bytes of the sub-format GUID at body offset 24. Tag 3 marks IEEE float
                    // samples.
                    if (w.FormatTag == 0xFFFE && size >= 40 && body + 26 <= b.Length)
                        w.FormatTag = BitConverter.ToUInt16(b, body + 24);
                    w.Float = w.FormatTag == 3;
                    gotFmt = true;
                }
                else if (id == "data")
                {
                    w.DataOffset = body;
                    int avail = b.Length - body;
                    // The data length is capped at the bytes actually present, so a header that
                    // claims more than the file holds still yields the readable part.
                    w.DataLength = (int)Math.Min(size, avail);
                    if (w.DataLength <= 0) { w.Error = "data 段是空的"; return w; }
                    // data chunk 先于 fmt chunk（段序颠倒）= 坏容器。
                    if (!gotFmt) { w.Error = "data 在 fmt 之前 / 缺 fmt"; return w; }
                    if (w.Channels <= 0 || w.SampleRate <= 0 || w.Bits <= 0) { w.Error = "fmt 参数非法"; return w; }
                    int sampleBytes = w.Bits / 8;
                    if (sampleBytes <= 0) { w.Error = "位深非法（" + w.Bits + "）"; return w; }
                    int blockAlign = w.Channels * sampleBytes;
                    if (blockAlign <= 0) { w.Error = "blockAlign 非法"; return w; }
                    // The data is trimmed to whole frames. Example: 16-bit stereo has a 4-byte
                    // frame, so 10 002 bytes become 10 000.
                    w.DataLength -= w.DataLength % blockAlign;
                    if (w.DataLength <= 0) { w.Error = "data 长度不足一帧"; return w; }
                    w.Ok = true;
                    return w;
                }
                // Moves to the next chunk, adding one pad byte when the size is odd.
                pos = body + (int)size + (int)(size & 1);
            }
            // Running out of chunks without a data chunk fails, and the error names fmt if even
            // that chunk was never found.
            w.Error = gotFmt ? "找不到 data 段" : "找不到 fmt 段";
            return w;
        }

        // =========================================================
        //  解码 + 测量（只读 WAV，不调外部工具）
        // =========================================================
        private static float[] DecodeMono(byte[] b, WavInfo w)
        {
            // Mixes all channels into one float track by averaging, scaling each format to about
            // -1..1. Unsigned 8-bit samples are centred on 128, signed 16-, 24- and 32-bit samples
            // are divided by their full-scale value, and floats are used as stored. A sample size
            // outside 1–4 bytes that is not an 8-byte float decodes as zero.
            int sampleBytes = w.Bits / 8;
            int frame = w.Channels * sampleBytes;
            int n = w.DataLength / frame;
            float[] xs = new float[n];
            int base0 = w.DataOffset;
            for (int i = 0; i < n; i++)
            {
                double acc = 0;
                for (int c = 0; c < w.Channels; c++)
                {
                    int o = base0 + i * frame + c * sampleBytes;
                    double s;
                    // The 24-bit branch assembles three little-endian bytes, then shifts left and
                    // right by 8 to sign-extend: the bytes 00 00 80 become -8388608, which is
                    // -1.0.
                    if (w.Float && sampleBytes == 4) s = BitConverter.ToSingle(b, o);
                    else if (w.Float && sampleBytes == 8) s = BitConverter.ToDouble(b, o);
                    else if (sampleBytes == 1) s = (b[o] - 128) / 128.0;
                    else if (sampleBytes == 2) s = BitConverter.ToInt16(b, o) / 32768.0;
                    else if (sampleBytes == 3) s = (((b[o] | (b[o + 1] << 8) | (b[o + 2] << 16)) << 8) >> 8) / 8388608.0;
                    else if (sampleBytes == 4) s = BitConverter.ToInt32(b, o) / 2147483648.0;
                    else s = 0;
                    acc += s;
                }
                float v = (float)(acc / w.Channels);
                // The averaged value is clamped because float input can exceed full scale.
                if (v > 1f) v = 1f;
                else if (v < -1f) v = -1f;
                xs[i] = v;
            }
            return xs;
        }

        /// <summary>
        /// Reduces the rate toward target by averaging consecutive runs of about sr/target samples;
        /// input already at or below target is returned as is. Example: 24 kHz gives a ratio of 3,
        /// so each output is the mean of three inputs. At 44.1 kHz the ratio is 5.5125, and the
        /// window lengths vary between five and six samples.
        /// </summary>
        private static float[] Decimate(float[] x, int sr, int target = 8000)
        {
            if (x == null || x.Length == 0 || sr <= target) return x ?? Array.Empty<float>();
            double ratio = (double)sr / target;
            int n = x.Length;
            List<float> outv = new List<float>((int)(n / ratio) + 1);
            double pos = 0;
            while (pos < n)
            {
                int s0 = (int)pos, s1 = (int)(pos + ratio);
                if (s1 <= s0) s1 = s0 + 1;
                if (s1 > n) s1 = n;
                if (s1 > s0)
                {
                    double sum = 0;
                    for (int i = s0; i < s1; i++) sum += x[i];
                    outv.Add((float)(sum / (s1 - s0)));
                }
                pos += ratio;
            }
            return outv.ToArray();
        }

        /// <summary>
        /// Always returns a non-null AudioMetrics. Ok is true only when the file parsed and Analyze
        /// set no error, and every failure is reported through Error rather than thrown.
        /// </summary>
        public static AudioMetrics Measure(string path, string spokenText)
        {
            AudioMetrics m = new AudioMetrics { Path = path ?? "", Chars = CountChars(spokenText) };
            try
            {
                if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) { m.Error = "文件不在"; return m; }
                FileInfo fi = new FileInfo(path);
                if (fi.Length < 44) { m.Error = "空文件（" + fi.Length + " 字节）"; return m; }
                byte[] data = File.ReadAllBytes(path);
                WavInfo w = ParseWav(data);
                if (!w.Ok) { m.Error = w.Error; return m; }
                m.SampleRate = w.SampleRate; m.Channels = w.Channels; m.Bits = w.Bits;
                int sampleBytes = w.Bits / 8;
                // Duration comes from the data size: 480 000 bytes of 16-bit mono at 24 kHz is
                // 480000/(24000×1×2) = 10 s.
                m.Seconds = (double)w.DataLength / (w.SampleRate * w.Channels * sampleBytes);
                if (m.Seconds <= 0) { m.Error = "时长算不出来"; return m; }

                float[] raw = DecodeMono(data, w);
                float[] x = Decimate(raw, w.SampleRate, 8000);
                // Analysis runs on the downsampled track, whose rate is 8000 when the source was
                // faster and the source rate otherwise.
                int sr = w.SampleRate > 8000 ? 8000 : w.SampleRate;

                // Analyze 可能把 Error 置位（整段没声音 / 没有有声段 / 切不出窗）——
                // 这些是「测不出来」，Ok 保持 false。
                Analyze(x, sr, m);

                // Rate is characters per minute over the whole clip, so 50 characters in 10 s give
                // 300. CpmVoiced leaves out the leading and trailing silence, and it is zero when
                // less than 0.05 s remains.
                m.Cpm = m.Seconds > 0 ? m.Chars * 60.0 / m.Seconds : 0;
                double voiced = m.Seconds - m.LeadSilence - m.TailSilence;
                m.CpmVoiced = voiced > 0.05 ? m.Chars * 60.0 / voiced : 0;
                if (string.IsNullOrEmpty(m.Error)) m.Ok = true;

                // 韵律（气口 / 能量边角 / 数字 0）。失败不能吞掉整份量测。
                try
                {
                    // Prosody is measured separately from the file. Its failure only sets
                    // ProsodyOk and ProsodyError and does not clear Ok, but Judge then fails the
                    // take for the missing prosody.
                    var pr = SpeechProsody.Measure(path);
                    m.ProsodyOk = pr.Ok;
                    m.ProsodyError = pr.Error;
                    if (pr.Ok)
                    {
                        m.PauseCount = pr.PauseCount;
                        m.PauseMeanMs = pr.PauseMeanMs;
                        m.PauseStdMs = pr.PauseStdMs;
                        m.PauseMinMs = pr.PauseMinMs;
                        m.PauseMaxMs = pr.PauseMaxMs;
                        m.PausePerMin = pr.PausePerMin;
                        m.HeadDecayMs = pr.HeadDecayMs;
                        m.TailDecayMs = pr.TailDecayMs;
                        m.DigitalZeroMs = pr.DigitalZeroMs;
                    }
                }
                catch (Exception ex)
                {
                    m.ProsodyError = ex.GetType().Name + ": " + ex.Message;
                }
                return m;
            }
            catch (Exception ex)
            {
                m.Error = ex.GetType().Name + ": " + ex.Message;
                return m;
            }
        }

        /// <summary>
        /// Fills loudness, peak, edge silence and pitch on m. It sets Error and returns early when
        /// the audio is under a quarter second, too short for one window, silent, or has no frame
        /// above the voicing threshold. Frame energy uses 40 ms windows every 20 ms, which is 320
        /// and 160 samples at 8 kHz.
        /// </summary>
        private static void Analyze(float[] x, int sr, AudioMetrics m)
        {
            int n = x.Length;
            if (n < sr / 4) { m.Error = "音频太短"; m.Ok = false; return; }

            // 帧级能量（40ms 窗 / 20ms 帧）
            int win = Math.Max(16, (int)(sr * 0.040));
            int hop = Math.Max(8, (int)(sr * 0.020));
            // Only the first 60 seconds are framed. At 8 kHz a 2 s clip (16 000 samples) gives
            // (16000-320)/160+1 = 99 frames.
            int limit = Math.Min(n, sr * 60);
            int frames = limit >= win ? (limit - win) / hop + 1 : 0;
            if (frames <= 0) { m.Error = "切不出分析窗"; m.Ok = false; return; }

            double[] energy = new double[frames];
            // maxRms holds the largest absolute sample, so PeakDb is that peak in dBFS, or -120
            // for pure silence.
            double maxRms = 0;
            for (int i = 0; i < n; i++)
            {
                float a = Math.Abs(x[i]);
                if (a > maxRms) maxRms = a;
            }
            m.PeakDb = maxRms > 1e-9 ? 20 * Math.Log10(maxRms) : -120;

            // Each frame's energy is its standard deviation after the frame mean is removed, so a
            // DC offset does not count as sound.
            for (int k = 0; k < frames; k++)
            {
                int s = k * hop;
                double mean = 0;
                for (int i = 0; i < win; i++) mean += x[s + i];
                mean /= win;
                double acc = 0;
                for (int i = 0; i < win; i++)
                {
                    double d = x[s + i] - mean;
                    acc += d * d;
                }
                energy[k] = Math.Sqrt(acc / win);
            }
            double maxE = 0;
            for (int k = 0; k < frames; k++) if (energy[k] > maxE) maxE = energy[k];
            if (maxE <= 1e-5) { m.Error = "整段没声音（全静音）"; m.Ok = false; m.RmsDb = -120; m.F0 = 0; return; }

            // Frames at or above a quarter of the loudest frame, and never below 0.004, count as
            // voiced. RmsDb is the plain RMS of those frames' raw samples, so quiet gaps do not
            // pull the loudness down.
            double thr = Math.Max(maxE * 0.25, 0.004);
            List<int> voiced = new List<int>();
            for (int k = 0; k < frames; k++) if (energy[k] >= thr) voiced.Add(k);
            if (voiced.Count == 0) { m.Error = "没找到确定的有声段"; m.Ok = false; m.RmsDb = -120; return; }

            double acc2 = 0;
            foreach (int k in voiced)
            {
                int s = k * hop;
                for (int i = 0; i < win; i++) { float v = x[s + i]; acc2 += v * v; }
            }
            double voicedRms = Math.Sqrt(acc2 / Math.Max(1, voiced.Count * win));
            m.RmsDb = voicedRms > 1e-9 ? 20 * Math.Log10(voicedRms) : -120;

            // Edge silence is found on 10 ms blocks (80 samples at 8 kHz) against a threshold
            // scaled from the peak, with a floor of 0.001. Example: a first active block of 12
            // gives 12×80/8000 = 0.12 s of leading silence. Samples after the last whole block are
            // not counted in the tail.
            int minBlock = Math.Max(8, sr / 100);
            int nBlocks = n / minBlock;
            double activeThr = Math.Max(maxRms * 0.0178, 0.001);
            int firstActive = -1, lastActive = -1;
            for (int b = 0; b < nBlocks; b++)
            {
                double a2 = 0;
                int s = b * minBlock;
                for (int i = 0; i < minBlock; i++) a2 += x[s + i] * x[s + i];
                double rms = Math.Sqrt(a2 / minBlock);
                if (rms >= activeThr)
                {
                    if (firstActive < 0) firstActive = b;
                    lastActive = b;
                }
            }
            // With no active block the whole clip counts as leading silence.
            if (firstActive < 0) { m.LeadSilence = (double)n / sr; m.TailSilence = 0; }
            else
            {
                m.LeadSilence = (double)firstActive * minBlock / sr;
                m.TailSilence = (double)(nBlocks - 1 - lastActive) * minBlock / sr;
            }

            // 基频
            (double f0, int votes) = PitchAutocorr(x, sr, frames, win, hop, energy, voiced, m);
            m.F0 = f0;
            m.F0Votes = votes;
        }

        /// <summary>
        /// Estimates pitch by normalized autocorrelation on up to 80 voiced frames spread evenly
        /// over the clip. It returns the median of the per-frame estimates, rounded to 0.1 Hz,
        /// together with the number of frames that contributed. At 8 kHz the lag range runs from 16
        /// (500 Hz) to 145 (55 Hz).
        /// </summary>
        private static (double, int) PitchAutocorr(float[] x, int sr, int frames, int win, int hop, double[] energy, List<int> voiced, AudioMetrics m)
        {
            int minLag = Math.Max(2, (int)(sr / Tol.F0Max));
            int maxLag = Math.Min((int)(sr / Tol.F0Min), win - 2);
            if (maxLag <= minLag) return (0, 0);
            List<int> subset = voiced;
            if (subset.Count > 80)
            {
                List<int> sampled = new List<int>(80);
                double step = subset.Count / 80.0;
                for (int i = 0; i < 80; i++) sampled.Add(subset[(int)(i * step)]);
                subset = sampled;
            }
            List<double> f0s = new List<double>();
            int tooHigh = 0;
            // cum holds running sums of squared mean-removed samples, so the energies of the two
            // overlapping segments for each lag come from two lookups instead of a loop.
            double[] cum = new double[win + 1];
            double[] r = new double[maxLag + 1];
            foreach (int k in subset)
            {
                int s0 = k * hop;
                double mean = 0;
                for (int i = 0; i < win; i++) mean += x[s0 + i];
                mean /= win;
                cum[0] = 0;
                for (int i = 0; i < win; i++)
                {
                    double d = x[s0 + i] - mean;
                    cum[i + 1] = cum[i] + d * d;
                }
                double denom = cum[win];
                if (denom <= 1e-12) continue;

                double rmax = 0;
                for (int lag = minLag; lag <= maxLag; lag++)
                {
                    double num = 0;
                    int len = win - lag;
                    for (int i = 0; i < len; i++) num += (x[s0 + i] - mean) * (x[s0 + i + lag] - mean);
                    double eA = cum[win - lag];
                    double eB = denom - cum[lag];
                    double den = (eA > 0 && eB > 0) ? Math.Sqrt(eA * eB) : 0;
                    double rv = den > 0 ? num / den : 0;
                    r[lag] = rv;
                    if (rv > rmax) rmax = rv;
                }
                // Frames whose best correlation is under 0.30 are treated as unpitched and
                // skipped.
                if (rmax < 0.30) continue;
                int chosen = -1;
                // Picks the shortest-lag local peak that reaches both 0.5 and 92% of the frame's
                // maximum, rather than the global maximum. A slightly stronger peak at a multiple
                // of the period is therefore not taken.
                for (int lag = minLag; lag <= maxLag; lag++)
                {
                    double rv = r[lag];
                    bool isPeak = (lag == minLag || rv >= r[lag - 1]) && (lag == maxLag || rv > r[lag + 1]);
                    if (isPeak && rv >= 0.5 && rv >= rmax * 0.92) { chosen = lag; break; }
                }
                if (chosen < 0) continue;
                double rPeak = r[chosen];
                bool aboveRange = chosen <= minLag;
                if (!aboveRange)
                {
                    for (int lag = Math.Max(2, minLag / 2); lag < minLag; lag++)
                    {
                        if (lag > maxLag) break;
                        if (r[lag] >= Math.Max(0.92 * rPeak, 0.5)) { aboveRange = true; break; }
                    }
                }
                // A pick at the shortest allowed lag counts as pitch above the measurable range,
                // and such frames are only tallied.
                if (aboveRange) { tooHigh++; continue; }

                double lag2 = chosen;
                // Parabolic interpolation refines the lag between its neighbours. Example: r
                // values of 0.80, 0.90 and 0.85 around lag 40 give an offset of 0.167, so the lag
                // becomes 40.167, about 199.2 Hz at 8 kHz.
                if (chosen > minLag && chosen < maxLag)
                {
                    double ra = r[chosen - 1], rb = r[chosen], rc = r[chosen + 1];
                    double denom2 = ra - 2 * rb + rc;
                    if (Math.Abs(denom2) > 1e-12)
                    {
                        double delta = 0.5 * (ra - rc) / denom2;
                        if (delta > -1.0 && delta < 1.0) lag2 = chosen + delta;
                    }
                }
                f0s.Add(sr / lag2);
            }
            if (f0s.Count == 0)
            {
                // When no frame produced a pitch but some were above range, Error is set, which
                // keeps Measure from marking the metrics Ok.
                if (tooHigh > 0) m.Error = "基频高于可测上限的帧有 " + tooHigh + " 个";
                return (0, 0);
            }
            f0s.Sort();
            double f0 = Math.Round(Median(f0s), 1);
            return (f0, f0s.Count);
        }

        // =========================================================
        //  helpers
        // =========================================================
        public static int CountChars(string s)
        {
            // Counts only letters and digits, so spaces and punctuation do not inflate the rate.
            // Each CJK character counts once, and "hi, 42" counts four.
            if (string.IsNullOrEmpty(s)) return 0;
            int n = 0;
            foreach (char ch in s) if (!char.IsWhiteSpace(ch) && char.IsLetterOrDigit(ch)) n++;
            return n;
        }

        private static double Median(List<double> xs)
        {
            // Works on a sorted copy and averages the two middle values for an even count; empty
            // input returns 0.
            if (xs == null || xs.Count == 0) return 0;
            var a = xs.OrderBy(x => x).ToList();
            int mid = a.Count / 2;
            return a.Count % 2 == 1 ? a[mid] : (a[mid - 1] + a[mid]) / 2.0;
        }

        private static double Std(List<double> xs)
        {
            // Population deviation (divided by n); fewer than two values give 0.
            if (xs == null || xs.Count < 2) return 0;
            double mean = xs.Average();
            double acc = 0;
            foreach (double x in xs) { double d = x - mean; acc += d * d; }
            return Math.Sqrt(acc / xs.Count);
        }

        private static double Clamp(double v, double lo, double hi) { return v < lo ? lo : (v > hi ? hi : v); }

        /// <summary>
        /// Hashes text by xoring each UTF-16 code unit into the state and then multiplying, with
        /// unchecked wrap-around. The sign bit is masked off, so the result is never negative; null
        /// is treated as empty text.
        /// </summary>
        private static int StableSeed(string text)
        {
            unchecked
            {
                uint h = 2166136261u;
                foreach (char c in text ?? "")
                {
                    h ^= c;
                    h *= 16777619u;
                }
                return (int)(h & 0x7fffffff);
            }
        }

        private static string Sha16(string s)
        {
            // Computes the SHA-256 digest of the UTF-8 text and keeps its first 8 bytes, written
            // as 16 lowercase hex characters.
            using var sha = System.Security.Cryptography.SHA256.Create();
            byte[] bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(s ?? ""));
            StringBuilder sb = new StringBuilder(16);
            for (int i = 0; i < 8; i++) sb.Append(bytes[i].ToString("x2", CultureInfo.InvariantCulture));
            return sb.ToString();
        }

        private static void TryDelete(string path)
        {
            // Deletion errors are swallowed, so cleanup does not interrupt the quality flow.
            try { if (!string.IsNullOrWhiteSpace(path) && File.Exists(path)) File.Delete(path); } catch { }
        }
        // =========================================================
        //  options & results
        // =========================================================
        public sealed class Tolerances
        {
            /// <summary>
            /// Defaults used by Judge, Tune and the batch check. Rates are in characters per
            /// minute, pitch in Hz and loudness in dBFS, with percentages given as fractions (0.12
            /// means 12%). CpmTarget with CpmTolPct sets the hard pass band, while
            /// CpmHardLo..CpmHardHi is the narrower band that only warns or triggers a retry.
            /// </summary>
            public double CpmTarget { get; set; } = 305;
            public double CpmHardLo { get; set; } = 290;
            public double CpmHardHi { get; set; } = 320;
            public double CpmTolPct { get; set; } = 0.12;
            public double F0TolPct { get; set; } = 0.12;
            public double F0WarnPct { get; set; } = 0.08;
            public double RmsTolDb { get; set; } = 3.0;
            public double SilenceMaxSec { get; set; } = 0.6;
            public double BatchCpmStdPct { get; set; } = 0.08;
            public double BatchF0StdPct { get; set; } = 0.06;
            /// <summary>
            /// F0Min and F0Max set the autocorrelation lag range in PitchAutocorr. They are
            /// separate from F0PlausibleLo..Hi, the range Judge applies when there is no baseline.
            /// </summary>
            public double F0Min { get; set; } = 55;
            public double F0Max { get; set; } = 500;
            public double RmsLo { get; set; } = -45;
            public double RmsHi { get; set; } = -6;
            public double F0PlausibleLo { get; set; } = 70;
            public double F0PlausibleHi { get; set; } = 400;
            public double MinSeconds { get; set; } = 0.4;
            public int BatchMinCount { get; set; } = 3;
            /// <summary>
            /// MaxRetry counts retries after the first attempt, so 2 allows three syntheses.
            /// </summary>
            public int MaxRetry { get; set; } = 2;
            // 句间气口均值/SD/上限
            public double PauseStdMinMs { get; set; } = 25;     // 扁平（机器味）线
            public double PauseMaxMs { get; set; } = 650;       // 单气口过长上界
            public double PauseMeanMinMs { get; set; } = 100;   // 均值偏低线
            public double PauseMeanMaxMs { get; set; } = 420;   // 均值偏高线
            public double PauseMinPer6Sec { get; set; } = 1.0;
            public double EdgeDecayMinMs { get; set; } = 10;
            public int DigitalZeroMaxMs { get; set; } = 60;
            public double PauseJudgeMinSec { get; set; } = 3.0;
        }

        /// <summary>
        /// Process-wide settings read by every call, so changing them affects all callers. Log
        /// discards messages by default. Store defaults to NullQcStore, which keeps nothing, so
        /// each passing take then creates a baseline that is never kept and BaselineCreated is
        /// reported true.
        /// </summary>
        public static bool Enabled { get; set; } = true;
        public static Action<string> Log { get; set; } = _ => { };
        public static IQcStore Store { get; set; } = new NullQcStore();
        public static Tolerances Tol { get; set; } = new Tolerances();
        /// <summary>
        /// Base seed for Tune; each retry adds its index minus one.
        /// </summary>
        public static int DefaultSeed { get; set; } = 20261020;
        /// <summary>
        /// Number of samples after which a voice baseline stops changing.
        /// </summary>
        public static int BaselineSampleCap { get; set; } = 3;

        public sealed class TtsSynthOptions
        {
            public double? Temperature { get; set; }
            public int? Seed { get; set; }
            public int? BestOf { get; set; }
            public int? CpmMaxTry { get; set; }
            public double? DurationFactor { get; set; }
            public double? PauseScale { get; set; }
            public double? TargetCpm { get; set; }
            public double? CpmTol { get; set; }
            public bool? PinSpk { get; set; }
            public double? HesitationRate { get; set; }
            public bool? NaturalFlow { get; set; }
            public bool? Polish { get; set; }

            /// <summary>
            /// Prints only the fields that are set among temperature, seed, best-of, rate tries,
            /// duration factor, pause and hesitation, plus pinspk when PinSpk is true. TargetCpm,
            /// CpmTol, NaturalFlow and Polish are not printed.
            /// </summary>
            public override string ToString()
            {
                StringBuilder sb = new StringBuilder();
                if (Temperature != null) sb.Append("temp=").Append(Temperature.Value.ToString("0.00", CultureInfo.InvariantCulture));
                if (Seed != null) sb.Append(sb.Length > 0 ? " " : "").Append("seed=").Append(Seed.Value);
                if (BestOf != null) sb.Append(sb.Length > 0 ? " " : "").Append("best_of=").Append(BestOf.Value);
                if (CpmMaxTry != null) sb.Append(sb.Length > 0 ? " " : "").Append("cpm_try=").Append(CpmMaxTry.Value);
                if (DurationFactor != null) sb.Append(sb.Length > 0 ? " " : "").Append("df=").Append(DurationFactor.Value.ToString("0.000", CultureInfo.InvariantCulture));
                if (PauseScale != null) sb.Append(sb.Length > 0 ? " " : "").Append("pause=").Append(PauseScale.Value.ToString("0.00", CultureInfo.InvariantCulture));
                if (HesitationRate != null) sb.Append(sb.Length > 0 ? " " : "").Append("hes=").Append(HesitationRate.Value.ToString("0.00", CultureInfo.InvariantCulture));
                if (PinSpk == true) sb.Append(sb.Length > 0 ? " " : "").Append("pinspk");
                return sb.ToString();
            }
        }

        /// <summary>
        /// Measurement of one file. Ok means the file parsed and the level and pitch analysis
        /// succeeded, and the prosody fields are valid only when ProsodyOk is true. Seconds and the
        /// silence fields are in seconds, while the pause and edge fields are in milliseconds.
        /// </summary>
        public sealed class AudioMetrics
        {
            public bool Ok { get; set; }
            public string Path { get; set; } = "";
            public string Error { get; set; } = "";
            public int SampleRate { get; set; }
            public int Channels { get; set; }
            public int Bits { get; set; }
            public double Seconds { get; set; }
            public int Chars { get; set; }
            public double Cpm { get; set; }
            public double CpmVoiced { get; set; }
            public double F0 { get; set; }
            public int F0Votes { get; set; }
            public double RmsDb { get; set; }
            public double PeakDb { get; set; }
            public double LeadSilence { get; set; }
            public double TailSilence { get; set; }
            public bool ProsodyOk { get; set; }
            public string ProsodyError { get; set; } = "";
            public int PauseCount { get; set; }
            public double PauseMeanMs { get; set; }
            public double PauseStdMs { get; set; }
            public double PauseMinMs { get; set; }
            public double PauseMaxMs { get; set; }
            public double PausePerMin { get; set; }
            public double HeadDecayMs { get; set; }
            public double TailDecayMs { get; set; }
            public int DigitalZeroMs { get; set; }

            public string Summary()
            {
                if (!Ok) return "测量失败：" + Error;
                return string.Format(CultureInfo.InvariantCulture,
                    "{0:0.00}s · {1}字 · {2:0}字/分 · f0 {3:0.0}Hz · RMS {4:0.0}dBFS · 静音 头{5:0.00}/尾{6:0.00}s · 气口 {7}个(均{8:0}ms/σ{9:0}ms) · {10}Hz/{11}ch/{12}bit",
                    Seconds, Chars, Cpm, F0, RmsDb, LeadSilence, TailSilence, PauseCount, PauseMeanMs, PauseStdMs, SampleRate, Channels, Bits);
            }

            /// <summary>
            /// The semicolon-separated key=value form stored through MarkScript. Unlike Summary, it
            /// prints the figures even when Ok is false.
            /// </summary>
            public string Detail()
            {
                return string.Format(CultureInfo.InvariantCulture,
                    "cpm={0:0.0};f0={1:0.0};rms={2:0.0};lead={3:0.00};tail={4:0.00};sec={5:0.00};chars={6};sr={7};ch={8};votes={9};pauses={10};pause_mean={11:0.0};pause_std={12:0.0};pause_max={13:0.0};head_decay={14:0};tail_decay={15:0};zero_ms={16}",
                    Cpm, F0, RmsDb, LeadSilence, TailSilence, Seconds, Chars, SampleRate, Channels, F0Votes, PauseCount, PauseMeanMs, PauseStdMs, PauseMaxMs, HeadDecayMs, TailDecayMs, DigitalZeroMs);
            }
        }

        /// <summary>
        /// Per-voice reference figures. Cpm, F0, RmsDb and DurationFactor are medians over Samples,
        /// and SampleCount is derived from that string rather than stored.
        /// </summary>
        public sealed class Baseline
        {
            public string VoiceKey { get; set; } = "";
            public string Spk { get; set; } = "";
            public double Cpm { get; set; }
            public double F0 { get; set; }
            public double RmsDb { get; set; }
            public double LeadSilence { get; set; }
            public double TailSilence { get; set; }
            public int SampleCount { get { return (Samples ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Length; } }
            public string Samples { get; set; } = "";
            public double DurationFactor { get; set; } = 1.0;
            public string SamplePath { get; set; } = "";
            public string CreatedAt { get; set; } = "";
            public string UpdatedAt { get; set; } = "";
        }

        /// <summary>
        /// Pass means Reasons is empty, and Warnings never affect it. Each per-category flag is set
        /// only when Judge reaches that category, so the flags stay false when it returns early.
        /// </summary>
        public sealed class Verdict
        {
            public bool Pass { get; set; }
            public bool CpmOk { get; set; }
            public bool F0Ok { get; set; }
            public bool RmsOk { get; set; }
            public bool SilenceOk { get; set; }
            public List<string> Reasons { get; } = new List<string>();
            public List<string> Warnings { get; } = new List<string>();

            /// <summary>
            /// Gives the reasons when failing, and otherwise "pass" with any warnings in brackets.
            /// </summary>
            public string Text
            {
                get
                {
                    if (!Pass) return string.Join("；", Reasons);
                    if (Warnings.Count > 0) return "pass（" + string.Join("；", Warnings) + "）";
                    return "pass";
                }
            }
        }

        /// <summary>
        /// Storage for baselines, for per-script status ("pass", "warn" or "fail" from
        /// SynthesizeCheckedAsync) and for string state values such as the rate ceiling and the
        /// batch statistics.
        /// </summary>
        public interface IQcStore
        {
            Baseline GetBaseline(string voiceKey);
            void SaveBaseline(Baseline baseline);
            void MarkScript(long scriptId, string status, string detail);
            string GetState(string key);
            void SetState(string key, string value);
        }

        public sealed class NullQcStore : IQcStore
        {
            public Baseline GetBaseline(string voiceKey) { return null; }
            public void SaveBaseline(Baseline baseline) { }
            public void MarkScript(long scriptId, string status, string detail) { }
            public string GetState(string key) { return null; }
            public void SetState(string key, string value) { }
        }

        /// <summary>内存 store。</summary>
        public sealed class MemoryQcStore : IQcStore
        {
            /// <summary>
            /// Keys are case-insensitive. Baselines are cloned on save and on read, so edits to a
            /// returned object do not reach the store until SaveBaseline is called, which is how
            /// AdoptBaseline publishes its changes.
            /// </summary>
            private readonly Dictionary<string, Baseline> _base = new Dictionary<string, Baseline>(StringComparer.OrdinalIgnoreCase);
            private readonly Dictionary<string, string> _state = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            private readonly Dictionary<long, (string S, string D)> _scripts = new Dictionary<long, (string, string)>();

            public Baseline GetBaseline(string voiceKey) { return _base.TryGetValue(voiceKey ?? "", out Baseline b) ? Clone(b) : null; }
            public void SaveBaseline(Baseline baseline) { if (baseline != null) _base[baseline.VoiceKey ?? ""] = Clone(baseline); }
            /// <summary>
            /// Script ids of zero or below are ignored, and a later status replaces an earlier one.
            /// </summary>
            public void MarkScript(long scriptId, string status, string detail) { if (scriptId > 0) _scripts[scriptId] = (status ?? "", detail ?? ""); }
            public (string Status, string Detail) ScriptState(long id) { return _scripts.TryGetValue(id, out var v) ? v : ("", ""); }
            public string GetState(string key) { return _state.TryGetValue(key ?? "", out string v) ? v : null; }
            public void SetState(string key, string value) { if (key != null) _state[key] = value ?? ""; }

            private static Baseline Clone(Baseline b)
            {
                return new Baseline
                {
                    VoiceKey = b.VoiceKey, Spk = b.Spk, Cpm = b.Cpm, F0 = b.F0, RmsDb = b.RmsDb,
                    LeadSilence = b.LeadSilence, TailSilence = b.TailSilence, Samples = b.Samples,
                    DurationFactor = b.DurationFactor, SamplePath = b.SamplePath, CreatedAt = b.CreatedAt, UpdatedAt = b.UpdatedAt
                };
            }
        }

        /// <summary>
        /// Synth receives the options to use and returns the path of the written file. Its default
        /// returns an empty string, which the flow treats as no file. OutputPath must be non-blank
        /// even though the writing itself is left to Synth.
        /// </summary>
        public sealed class QcRequest
        {
            public long ScriptId { get; set; }
            public string Label { get; set; } = "";
            public string Text { get; set; } = "";
            public string SpokenText { get; set; } = "";
            public string OutputPath { get; set; } = "";
            public string Spk { get; set; } = "";
            public string VoiceKey { get; set; } = "";
            public Func<TtsSynthOptions, Task<string>> Synth { get; set; } = _ => Task.FromResult("");
            public bool Batch { get; set; } = true;
        }

        /// <summary>
        /// Attempts counts the syntheses made and Retries the re-syntheses after failed checks.
        /// Path is non-empty only when Ok is true.
        /// </summary>
        public sealed class QcResult
        {
            public bool Ok { get; set; }
            public string Path { get; set; } = "";
            public string SpokenText { get; set; } = "";
            public AudioMetrics Metrics { get; set; }
            public int Attempts { get; set; }
            public int Retries { get; set; }
            public string Detail { get; set; } = "";
            public List<string> Reasons { get; } = new List<string>();
            public bool BaselineCreated { get; set; }
            public Baseline Baseline { get; set; }
            public bool SpeedOnly { get; set; }
        }

        /// <summary>
        /// Base is the baseline Judge uses for re-synthesized takes. Path, Metrics and Ok are
        /// overwritten when a batch re-synthesis is committed.
        /// </summary>
        public sealed class BatchItem
        {
            public long ScriptId { get; set; }
            public string Label { get; set; } = "";
            public string Text { get; set; } = "";
            public string SpokenText { get; set; } = "";
            public string Spk { get; set; } = "";
            public string VoiceKey { get; set; } = "";
            public string Path { get; set; } = "";
            public Baseline Base { get; set; }
            public AudioMetrics Metrics { get; set; }
            public bool Ok { get; set; }
        }

        public sealed class BatchSession
        {
            public string Label { get; set; } = "";
            public List<BatchItem> Items { get; } = new List<BatchItem>();
        }

        /// <summary>
        /// CpmStdPct and F0StdPct are fractions of the mean. Outliers is filled only when a batch
        /// with enough counted items fails.
        /// </summary>
        public sealed class BatchReport
        {
            public int Count { get; set; }
            public int Passed { get; set; }
            public double CpmMean { get; set; }
            public double CpmStdPct { get; set; }
            public double F0Mean { get; set; }
            public double F0StdPct { get; set; }
            public double RmsMean { get; set; }
            public bool Ok { get; set; }
            public List<BatchItem> Outliers { get; } = new List<BatchItem>();

            public string Text()
            {
                return string.Format(CultureInfo.InvariantCulture,
                    "批次 {0} 条（通过 {1}）：语速均值 {2:0} 字/分 · 标准差 {3:0.0}%（上限 8%）｜基频均值 {4:0.0}Hz · 标准差 {5:0.0}%（上限 6%）｜响度均值 {6:0.0}dBFS{7}",
                    Count, Passed, CpmMean, CpmStdPct * 100, F0Mean, F0StdPct * 100, RmsMean, Ok ? "" : " · 超标");
            }
        }

        /// <summary>
        /// Synth writes a new file for an item with the given options and returns its path. Commit
        /// is awaited before the item switches to that path, and it may throw to reject the new
        /// file.
        /// </summary>
        public sealed class BatchReSynth
        {
            public Func<BatchItem, TtsSynthOptions, Task<string>> Synth { get; set; }
            public Func<BatchItem, string, Task> Commit { get; set; }
        }
    }
}
