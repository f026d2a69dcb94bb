/*
 * Holds one process-wide long-form run state behind a lock and hands out copies of it. Start
 * replaces the state with a fresh running run, and Pause and Resume switch between running and
 * paused. SegmentDone advances counters while running or paused, Complete marks the run done, Fail
 * marks any non-idle state failed, and Reset returns to idle. Each call returns a copy, so callers
 * cannot change the shared state through the result.
 */
using System;
using System.Text.Json.Serialization;

namespace DallaTec.Data;

/// <summary>
/// 长稿运行状态的快照。
/// </summary>
public sealed class LongformSnapshot
{
    [JsonPropertyName("ok")]      public bool   Ok { get; set; } = true;
    /// <summary>通道名，默认 slow。</summary>
    [JsonPropertyName("lane")]    public string Lane { get; set; } = "slow";
    [JsonPropertyName("runId")] public string RunId { get; set; } = "";
    /// <summary>idle | running | paused | done | failed</summary>
    [JsonPropertyName("status")] public string Status { get; set; } = "idle";
    [JsonPropertyName("index")]  public int Index { get; set; }      // 当前写到第几段（从 0 起）
    [JsonPropertyName("done")]   public int Done { get; set; }       // 已出的段数
    [JsonPropertyName("total")]  public int Total { get; set; }      // 总段数
    [JsonPropertyName("chars")]  public int Chars { get; set; }      // 已落下的字数
    [JsonPropertyName("error")]  public string Error { get; set; } = "";
    [JsonPropertyName("message")] public string Message { get; set; } = "";
}

/// <summary>
/// 长稿运行状态：集中记录写稿进度（开始、暂停、继续、逐段完成、完成、失败、重置），
/// 每次返回一份快照副本。
/// </summary>
public static class LongformRun
{
    private static readonly object Gate = new();
    /// <summary>
    /// Read and replaced only under Gate and never handed out directly.
    /// </summary>
    private static LongformSnapshot _s = Idle();

    public static LongformSnapshot Get()
    {
        lock (Gate) return Copy(_s);
    }

    public static LongformSnapshot Start(string version, int total = 6)
    {
        // Any earlier run is dropped whatever its status. RunId is current UTC ticks in hex, total
        // is at least 1, and a null version shows as A.
        lock (Gate)
        {
            _s = new LongformSnapshot
            {
                RunId = DateTime.UtcNow.Ticks.ToString("x"),
                Status = "running",
                Index = 0,
                Done = 0,
                Total = Math.Max(1, total),
                Message = $"慢通道已开始 · {version ?? "A"}"
            };
            return Copy(_s);
        }
    }

    public static LongformSnapshot Pause()
    {
        lock (Gate)
        {
            // Pausing only works from running; in any other status an unchanged copy is returned.
            if (_s.Status == "running")
            {
                _s.Status = "paused";
                _s.Message = "已暂停 · 在飞的这一段会收下";
            }
            return Copy(_s);
        }
    }

    public static LongformSnapshot Resume()
    {
        lock (Gate)
        {
            if (_s.Status == "paused")
            {
                _s.Status = "running";
                // Index counts from 0, so the message shows it counting from 1.
                _s.Message = $"继续写第 {_s.Index + 1} 段";
            }
            return Copy(_s);
        }
    }

    public static LongformSnapshot SegmentDone(int index, int chars)
    {
        lock (Gate)
        {
            if (_s.Status == "running" || _s.Status == "paused")
            {
                // Done never goes backwards or past Total, and Index follows it. For example, with
                // Total 6, reports for index 2 and then index 1 leave Done at 3.
                _s.Done = Math.Max(_s.Done, Math.Min(_s.Total, index + 1));
                _s.Index = Math.Min(_s.Total, _s.Done);
                // Negative counts add nothing.
                _s.Chars = Math.Max(0, _s.Chars) + Math.Max(0, chars);
                _s.Message = $"第 {_s.Done}/{_s.Total} 段已出";
            }
            return Copy(_s);
        }
    }

    public static LongformSnapshot Complete()
    {
        lock (Gate)
        {
            if (_s.Status == "running" || _s.Status == "paused")
            {
                _s.Status = "done";
                _s.Index = _s.Total;
                _s.Done = _s.Total;
                _s.Message = $"长稿已出 · {_s.Chars} 字";
            }
            return Copy(_s);
        }
    }

    public static LongformSnapshot Fail(string error)
    {
        lock (Gate)
        {
            // Fail applies to every status except idle, including done; a second failure
            // overwrites the error.
            if (_s.Status is not ("idle"))
            {
                _s.Status = "failed";
                _s.Error = error ?? "";
                _s.Message = $"长稿中断：{_s.Error}";
            }
            return Copy(_s);
        }
    }

    public static LongformSnapshot Reset()
    {
        lock (Gate)
        {
            _s = Idle();
            return Copy(_s);
        }
    }

    /// <summary>
    /// Total 6 matches Start's default.
    /// </summary>
    private static LongformSnapshot Idle() => new()
    {
        Status = "idle",
        Message = "待开始",
        Total = 6
    };

    /// <summary>
    /// Field-by-field copy, so later changes to _s do not reach snapshots already returned.
    /// </summary>
    private static LongformSnapshot Copy(LongformSnapshot s) => new()
    {
        Ok = s.Ok,
        RunId = s.RunId,
        Status = s.Status,
        Lane = s.Lane,
        Index = s.Index,
        Done = s.Done,
        Total = s.Total,
        Chars = s.Chars,
        Error = s.Error,
        Message = s.Message
    };
}
