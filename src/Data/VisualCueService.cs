/*
 * Picks which product-image slot, if any, a viewer's sentence should pull up on screen, by
 * substring-matching trigger words from three tiers. ForQuestion resolves the current live
 * product, then feeds candidate words to Consider in descending priority: the first configured
 * category that matches that product (30), the built-in spoken phrases (20) and the generic
 * configured entries (10). A shared Hit keeps the best tag across all tiers, so a higher tier
 * always beats a lower one and ties go to the longest word.
 */
using System;
using System.Collections.Generic;

namespace DallaTec.Data
{
    /// <summary>
    /// 自动出画 —— 回答什么时候"同步拉出当前商品图"。
    ///
    /// 对用户这句话，挑出最该触发的那类内容（点位 key）。
    /// 规则来自框架配置（FrameworkService.Visuals），外加这里内置的一组口语触发词。
    /// </summary>
    public static class VisualCueService
    {
        /// <summary>
        /// 对一句用户话，返回应拉出的点位 key；不触发返回空串（交给正常回答流程走纯文字/视频）。
        /// </summary>
        public static string ForQuestion(string question, string channel = "")
        {
            var q = (question ?? "").Trim();
            if (q.Length == 0) return "";

            // 命中一个桶 ≈ 该触发一次拉图。
            // 优先级规则：层级高的先胜（30 > 20 > 10），同层里最长命中词获胜，再平就保留先命中的。
            var vm = FrameworkService.Visuals;
            // 当前直播产品（取不到就当空串）
            var ch = "";
            // If the product lookup throws, ch stays empty and the category tier is matched
            // against an empty product.
            try { ch = LiveProductScope.Get(channel); } catch { /* best-effort */ }

            // Priority -1 lets the first match from any tier win; if nothing matches, the empty
            // Tag is returned.
            var best = new Hit { Tag = "", Priority = -1, KeyLen = 0 };

            // 1) 类别层：只用第一个与当前产品匹配的类别，遍历它的各组点位。
            if (vm != null)
                foreach (var cat in vm.ByCategory.Values)
                    if (cat.Matches(ch))
                    {
                        foreach (var kv in cat.Groups)
                            foreach (var ent in kv.Value)
                                Consider(best, ent.Tag, ent.When, 30, q);
                        // Only the first category accepted by Matches is searched; any later
                        // matching categories are ignored.
                        break;
                    }

            // 2) 内置的口语触发词（优先级高于通用层）
            foreach (var (word, tag) in ExtraGeneric)
                Consider(best, tag, new[] { word }, 20, q);

            // 3) 通用层
            if (vm != null)
                foreach (var ent in vm.Generic)
                    Consider(best, ent.Tag, ent.When, 10, q);

            return best.Tag;
        }

        /// <summary>单条命中候选。Tag=命中词所在 tag；Priority 大为胜；平了按更长命中词胜。</summary>
        private sealed class Hit { public int Priority; public int KeyLen; public string Tag = ""; }

        private static void Consider(Hit best, string tag, IEnumerable<string> words, int priority, string question)
        {
            if (string.IsNullOrWhiteSpace(tag)) return;
            foreach (var word in words)
            {
                var w = (word ?? "").Trim();
                if (w.Length == 0) continue;
                // Ordinal IndexOf is a case-sensitive substring test. For "打开看看怎么吃" in the
                // built-in tier, "打开" (2 chars, detail) matches first, then "怎么吃" (3 chars, usage)
                // replaces it, so usage wins; a later hit of equal length never replaces the
                // earlier one.
                if (question.IndexOf(w, StringComparison.Ordinal) < 0) continue;
                int len = w.Length;
                if (priority > best.Priority || (priority == best.Priority && len > best.KeyLen))
                {
                    best.Tag = tag.Trim();
                    best.Priority = priority;
                    best.KeyLen = len;
                }
            }
        }

        /// <summary>
        /// 内置口语触发词：每行 = 一个命中词直达一个 [key]。
        /// 受众口头命令式的说法（"切开看看""过秤"）和疑问式字面完全不同，这里补上这一半。
        /// </summary>
        private static readonly System.ValueTuple<string, string>[] ExtraGeneric =
        {
            ("重量", "spec"), ("多重", "spec"), ("几斤", "spec"), ("几两", "spec"),
            ("几克", "spec"), ("克重", "spec"), ("分量", "spec"), ("过秤", "spec"),
            ("称一下", "spec"), ("称重", "spec"),

            ("切开", "detail"), ("切一下", "detail"), ("切来看看", "detail"), ("掰开", "detail"),
            ("拆开", "detail"), ("打开", "detail"), ("里面", "detail"), ("果肉", "detail"),
            ("籽", "detail"), ("汁水", "detail"), ("皮薄", "detail"), ("肉厚", "detail"),

            ("怎么吃", "usage"), ("怎么用", "usage"), ("做法", "usage"), ("吃法", "usage"),

            ("到店", "store"), ("核销", "store"), ("自提", "store"), ("门店", "store"),
            ("地址", "store"), ("怎么走", "store"),

            ("产地", "origin"), ("源头", "origin"), ("基地", "origin"), ("工厂", "origin"),

            ("对比", "compare"), ("比一比", "compare"), ("大小", "compare"),
        };
    }
}
