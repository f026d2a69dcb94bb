/*
 * Washes viewer nicknames before they go into a generation prompt, and decides whether and how the
 * model may address that viewer by name. Most paths first run StripSuffix to drop a bracketed
 * tail, then ScrubCore to normalise with NFKC and keep only letters, digits and underscores.
 * Callable then applies its rejection rules in a fixed order, and the first failing rule supplies
 * the reason. Slot, ForPrompt and PromptNote each branch three ways on that decision: not
 * callable, all digits (read the last three digits one by one), or text (read the last three
 * characters after test-account tags are removed). The only shared state is constants and static
 * readonly marker lists, so the calls can come in any order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace DallaTec.Data
{
    /// <summary>
    /// 观众昵称放进提示词之前先洗 —— 单一出口，规则放这里不放在调用处。
    ///
    /// 边界：
    ///   - 数子母、去掉会被读成奇怪读音的符号（标点 / emoji / 零宽与变体符号）。
    ///   - 判定能不能点名（Callable），能点名时给出念的那一截（Readable / 全数字念末尾几位）。
    ///   - 生成提示词里关于点名的那条说明（ForPrompt / PromptNote / Slot）。
    /// </summary>
    public static class NicknameGuard
    {
        public const int MaxLen = 10;   // 洗完比这长就截 —— 念一个微信名不需要整段
        public const int MinLen = 2;    // 洗完比这短还不够念出一个名字，不给

        public const int NameKeepWholeUpTo = 3;

        /// <summary>可读段念末尾这么多个字。</summary>
        public const int NameTailLen = 3;

        /// <summary>念全数字时念这么多位末尾数字。</summary>
        public const int DigitTailLen = 3;

        /// <summary>洗过的昵称，超过 MaxLen 就截到 MaxLen。</summary>
        public static string Clean(string nick)
        {
            // Length is checked after scrubbing, so removed symbols do not use up the limit. A
            // name with 12 kept characters returns its first 10.
            string s = ScrubCore(nick);
            if (s.Length > MaxLen) s = s.Substring(0, MaxLen);
            return s;
        }

        /// <summary>洗过之后是否全是 ASCII 数字（空串不算）。</summary>
        public static bool IsAllDigits(string nick)
        {
            // Scrubbing runs NFKC first, so fullwidth "１２３" becomes ASCII and passes. Digits from
            // other scripts survive scrubbing but fail the ASCII range check.
            string s = ScrubCore(nick);
            if (s.Length == 0) return false;
            foreach (char c in s)
                if (c < '0' || c > '9') return false;
            return true;
        }

        /// <summary>一位为单位念，就是用户说的「编号的尾数，一个一个数」。</summary>
        public static string SpacedDigits(string digits)
        {
            // Example: "589" becomes "5 8 9". Null or empty input gives "".
            string s = digits ?? "";
            if (s.Length == 0) return "";
            var sb = new StringBuilder(s.Length * 2);
            for (int i = 0; i < s.Length; i++)
            {
                if (i > 0) sb.Append(' ');
                sb.Append(s[i]);
            }
            return sb.ToString();
        }

        /// <summary>
        /// 零宽与变体类符号：一律丢弃 —— 喊名字的人不会念一个零宽。
        /// </summary>
        private static readonly HashSet<char> ZeroWidthExtras = new()
        {
            '\u200B', // ZWSP
            '\u200C', // ZWNJ
            '\u200D', // ZWJ
            '\uFE0E', // VS15 变体选择符
            '\uFE0F', // VS16
            '\u20E3', // COMBINING ENCLOSING KEYCAP
        };

        /// <summary>
        /// This is the shared washing step. The output has no whitespace, punctuation, symbols,
        /// emoji or format characters, and connector punctuation becomes '_'.
        /// </summary>
        private static string ScrubCore(string nick)
        {
            string s = (nick ?? "").Trim();
            if (s.Length == 0) return "";

            // 1) NFKC 规整：把字体变体、合写字符先折成能落到下面类别里的形式。
            try { s = s.Normalize(NormalizationForm.FormKC); } catch { /* 规整失败就按原串处理 */ }

            // Normalize throws on ill-formed input such as a lone surrogate. The catch keeps the
            // unnormalised string, and the loop below then drops the surrogate halves.
            var sb = new StringBuilder(s.Length);
            foreach (char c in s)
            {
                // 单独的代理项编不出字符，直接丢掉。
                if (char.IsSurrogate(c)) continue;
                // The listed characters are discarded before the category lookup.
                if (ZeroWidthExtras.Contains(c)) continue;
                // Because surrogates are skipped, any character outside the BMP is dropped here,
                // whether it is an emoji or a letter.
                switch (CharUnicodeInfo.GetUnicodeCategory(c))
                {
                    // 文字类（含汉字/日文/韩文/数字）原样保留。
                    case UnicodeCategory.UppercaseLetter:
                    case UnicodeCategory.LowercaseLetter:
                    case UnicodeCategory.OtherLetter:
                    case UnicodeCategory.DecimalDigitNumber:
                    case UnicodeCategory.LetterNumber:
                        sb.Append(c);
                        break;
                    // 连接符一律写成下划线（test_01）。
                    case UnicodeCategory.ConnectorPunctuation:
                        // Example: "test‿01" becomes "test_01".
                        sb.Append('_');
                        break;
                    default:
                        // 其余一律丢弃：空格/标点/emoji/符号/控制/格式符。
                        break;
                }
            }
            // Of the trimmed characters, only '_' can reach this point. "_abc_" becomes "abc", and
            // inner underscores stay.
            return sb.ToString().Replace(" ", "").Trim('_', '-', '·', '.');
        }

        /// <summary>
        /// 这个昵称能不能拿去点名 —— 不能就别念，换无名指代。
        /// banned 是运营提供的违禁词表（可空）；
        /// 这里只拦"空 / 太短 / 默认号 / 平台身份 / 联系方式 / 违禁词 / 数字太多 / 复读 / 没有能念的字"。
        /// </summary>
        public static bool Callable(string nick, IList<string> banned, out string reason)
        {
            // Every return path overwrites this initial value.
            reason = "空";
            // The suffix is removed before scrubbing, so bracketed content counts toward neither
            // the length nor the marker checks.
            string s = ScrubCore(StripSuffix(nick));
            if (s.Length == 0) { reason = "空的"; return false; }
            if (s.Length < MinLen) { reason = "太短"; return false; }

            // DefaultMarks and ContactMarks are matched on the lowercased text, so "User" or "WX"
            // is caught. PlatformMarks are matched on s as it is.
            string lower = s.ToLowerInvariant();

            // 系统生成的默认号，没人会用这种号码叫名字。
            foreach (var m in DefaultMarks)
                if (lower.IndexOf(m.ToLowerInvariant(), StringComparison.Ordinal) >= 0)
                { reason = "默认号"; return false; }

            // 平台身份 —— "客服/官方/管理员/…"。
            foreach (var m in PlatformMarks)
                if (s.IndexOf(m, StringComparison.Ordinal) >= 0)
                { reason = "像平台身份"; return false; }

            // 联系方式残片（微信/扣扣…）不念。
            foreach (var m in ContactMarks)
                if (lower.IndexOf(m, StringComparison.Ordinal) >= 0)
                { reason = "像联系方式"; return false; }

            // A banned entry is skipped when blank; otherwise it is trimmed and matched
            // case-insensitively against the scrubbed text.
            if (banned != null)
                foreach (var bad in banned)
                    if (!string.IsNullOrWhiteSpace(bad)
                        && s.IndexOf(bad.Trim(), StringComparison.OrdinalIgnoreCase) >= 0)
                    { reason = "含违禁词"; return false; }

            // 全数字能念 —— 念末尾几位，一位一位数。
            int digits = 0;
            // Only ASCII digits are counted; NFKC has already folded fullwidth digits into them.
            foreach (char c in s) if (c >= '0' && c <= '9') digits++;
            // All-digit names skip the digit-share rule below: "12345678901" passes, but
            // "13800001111" fails on its run of four zeros. Mixed names fail with four or more
            // digits, or when digits make up at least half the length: "小明12" (2 of 4) fails,
            // while "小明同学1" passes.
            if (digits > 0 && digits == s.Length)
            {
                // 全同一个数（11111111111 / 000000）不念 —— 听上去是刷的。
                if (RepeatRun(s) >= 4) { reason = "同一个字重复太多"; return false; }
                reason = "";
                return true;
            }

            // 一大半是数字就是在念一串账号，当不成名字用。
            if (digits >= 4 || (digits * 2) >= s.Length)
            { reason = "数字太多"; return false; }

            // 复读污染（AAA / 哈哈哈 / 啊啊啊）
            if (RepeatRun(s) >= 4) { reason = "同一个字重复太多"; return false; }

            // 洗完没有中文或字母就念不出来（>127 一律算能念）。
            bool any = false;
            // Any character above 127 counts as readable, including non-ASCII digits. "1___2" gets
            // here (2 digits in 5, run of 3) and fails.
            foreach (char c in s)
                if (c > 127 || (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z')) { any = true; break; }
            if (!any) { reason = "没有能念的字"; return false; }

            reason = "";
            return true;
        }

        /// <summary>
        /// 生成与探活共用的一条判断。
        /// Read 非空就是"可念"。
        /// </summary>
        public sealed class NameSlot
        {
            /// <summary>"text" 可念的名字 | "digits" 全数字（念尾 3 位）| "none" 不点名。</summary>
            public string Kind { get; set; } = "none";
            /// <summary>念的那串字（spaced digits 已排好）。</summary>
            public string Read { get; set; } = "";
            /// <summary>去掉后缀并洗过的昵称。</summary>
            public string Raw { get; set; } = "";
            /// <summary>Kind == "none" 时说人话的原因。</summary>
            public string Why { get; set; } = "";
            /// <summary>
            /// Example: "digits|6 7 8|12345678".
            /// </summary>
            public override string ToString() => $"{Kind}|{Read}|{Raw}";
        }

        /// <summary>对昵称这个观众，这次生成到底能不能点名 —— 生成、可见文本、探活共用同一条判断。</summary>
        public static NameSlot Slot(string nick, IList<string>? banned = null)
        {
            // Raw is filled for every kind, so a "none" slot still carries the washed name.
            var slot = new NameSlot { Raw = ScrubCore(StripSuffix(nick)) };
            // Same branch order as ForPrompt, so Read matches what ForPrompt returns for the same
            // nick and banned list.
            if (!Callable(nick, banned, out string reason))
            {
                slot.Kind = "none";
                slot.Why = reason;
                return slot;
            }
            if (IsAllDigits(StripSuffix(nick)))
            {
                slot.Kind = "digits";
                // Example: "12345678" gives tail "678", which is read as "6 7 8".
                slot.Read = SpacedDigits(TailDigits(StripSuffix(nick), DigitTailLen));
                return slot;
            }
            slot.Kind = "text";
            // Readable gets the raw nick because it strips the suffix itself.
            slot.Read = Readable(nick);
            return slot;
        }

        /// <summary>
        /// 全数字昵称只留末尾 n 位去念。
        /// </summary>
        public static string TailDigits(string nick, int n)
        {
            // Separators vanish in scrubbing, so "138-1234-5678" becomes "13812345678", whose last
            // 3 are "678".
            string s = ScrubCore(nick);
            if (s.Length == 0) return "";
            // A non-positive n is clamped to 1.
            if (n < 1) n = 1;
            return s.Length <= n ? s : s.Substring(s.Length - n);
        }

        /// <summary>系统生成的默认号标记。</summary>
        static readonly string[] DefaultMarks =
            { "用户", "访客", "抖音用户", "抖音号", "新用户", "游客", "user", "guest" };

        /// <summary>平台身份标记。</summary>
        static readonly string[] PlatformMarks =
            { "官方", "客服", "小助手", "管理员", "助理", "旗舰店", "专营店", "专卖店", "直播", "抖音", "字节", "平台" };

        /// <summary>联系方式残片标记（按小写比对）。</summary>
        static readonly string[] ContactMarks =
            { "微信", "vx", "wx", "qq", "电话", "手机号", "扣扣", "薇", "维信", "加我" };

        /// <summary>测试号 / 小号这类标签，不是观众名字的一部分。</summary>
        static readonly string[] NoiseTokens = { "测试账号", "测试号", "测试", "备用号", "小号" };

        /// <summary>字段名后跟数字 = 用户编号，字段名不是名字的一部分。</summary>
        static readonly string[] NumberUnitMarks =
            { "尾号", "编号", "号码", "用户号", "抖音号", "序号" };

        /// <summary>
        /// 去掉后面紧跟数字的字段名（"尾号12345" → "12345"），字段名与数字之间的空格一并去掉。
        /// </summary>
        public static string StripNumberUnits(string text)
        {
            // Null gives "". Each mark is handled in list order over the whole string.
            string s = text ?? "";
            if (s.Length == 0) return s;
            foreach (string mark in NumberUnitMarks)
            {
                int at = 0;
                while (true)
                {
                    // After a removal, `at` stays put, so a match that now starts at the same
                    // index is still found.
                    at = s.IndexOf(mark, at, StringComparison.Ordinal);
                    if (at < 0) break;
                    int after = at + mark.Length;
                    int j = after;
                    while (j < s.Length && s[j] == ' ') j++;
                    // Only spaces may sit between mark and digit. "尾号 12345" becomes "12345", but
                    // "编号:12" stays as it is.
                    if (j < s.Length && s[j] >= '0' && s[j] <= '9')
                        s = s.Remove(at, j - at);
                    else
                        at = after;
                }
            }
            return s;
        }

        /// <summary>
        /// Splits the text on test and alt-account tags and keeps the last piece that is still long
        /// enough to be a name.
        /// </summary>
        private static string StripNoise(string s)
        {
            if (string.IsNullOrEmpty(s)) return s;
            var parts = new List<string> { s };
            // Longer tags come first in NoiseTokens, so "测试账号" is cut whole rather than as "测试"
            // plus a leftover "账号".
            foreach (var tok in NoiseTokens)
            {
                bool touched = false;
                foreach (var p in parts)
                    if (p.IndexOf(tok, StringComparison.Ordinal) >= 0) { touched = true; break; }
                if (!touched) continue;
                var next = new List<string>();
                foreach (var p in parts)
                {
                    if (p.IndexOf(tok, StringComparison.Ordinal) < 0) { next.Add(p); continue; }
                    // 按标签切开，标签本身丢掉。
                    foreach (var xp in p.Split(new[] { tok }, StringSplitOptions.None))
                        next.Add(xp);
                }
                parts = next;
            }
            // Pieces are scanned from the end. "小红测试号" splits into ["小红", ""], the empty piece is
            // too short, and the result is "小红".
            for (int i = parts.Count - 1; i >= 0; i--)
            {
                string part = parts[i].Trim();
                if (part.Length >= MinLen) return part;
            }
            return s; // 切完没有够长的段 —— 退回原值
        }

        /// <summary>
        /// 取末尾 n 个字；不足 n 个字就整段返回。
        /// </summary>
        public static string TailChars(string s, int n)
        {
            // Null or empty gives "", and n below 1 is clamped to 1.
            if (string.IsNullOrEmpty(s)) return "";
            if (n < 1) n = 1;
            return s.Length <= n ? s : s.Substring(s.Length - n);
        }

        /// <summary>昵称去后缀、洗净、去测试标签后念的那一截（末尾 NameTailLen 个字）。</summary>
        public static string Readable(string nick)
        {
            // The order is suffix, scrub, noise, tail. "奶茶爱好者小王" gives "者小王", and "张三（备用）" gives
            // "张三".
            string s = StripNoise(ScrubCore(StripSuffix(nick)));
            if (s.Length == 0) return "";
            return TailChars(s, NameTailLen);
        }

        /// <summary>最长的"同一个字连着出现"次数 —— 复读污染的判据。</summary>
        private static int RepeatRun(string s)
        {
            if (s.Length == 0) return 0;
            // Example: "哈哈哈哈a" gives 4. A one-character string gives 1.
            int best = 1, run = 1;
            for (int i = 1; i < s.Length; i++)
            {
                run = s[i] == s[i - 1] ? run + 1 : 1;
                if (run > best) best = run;
            }
            return best;
        }

        /// <summary>放进提示词用的昵称。
        /// 能点名才给可读段，不能点名留空（模型据此不写昵称）；
        /// 全数字昵称给末尾 3 位、一位一个空格。</summary>
        public static string ForPrompt(string nick, IList<string>? banned = null)
        {
            // Returns "" whenever Callable rejects, so the caller cannot tell why; Slot keeps the
            // reason in Why.
            if (!Callable(nick, banned, out _)) return "";
            if (IsAllDigits(StripSuffix(nick)))
                return SpacedDigits(TailDigits(StripSuffix(nick), DigitTailLen)); // e.g. 5 8 9（一个数字一个空格念）
            return Readable(nick);
        }

        /// <summary>
        /// 放进提示词的那条点名说明：能点名就说怎么念，不能就说改用指代。
        /// 空昵称返回空串。
        /// </summary>
        public static string PromptNote(string nick, IList<string> banned)
        {
            // Trimmed here once; Callable and the helpers trim again without effect.
            string s = (nick ?? "").Trim();
            if (s.Length == 0) return "";
            if (Callable(s, banned, out string reason))
            {
                if (IsAllDigits(StripSuffix(s)))
                {
                    // The tail can be shorter than DigitTailLen only when the whole name is
                    // shorter, so the note quotes tail.Length rather than the constant.
                    string tail = TailDigits(StripSuffix(s), DigitTailLen);
                    string spaced = SpacedDigits(tail);
                    return "【这一条必须点名】这位观众的名字是一串数字 —— 只念末尾 " + tail.Length + " 位（本次就是这 " + tail.Length
                        + " 位，⛔ 不许念开头、⛔ 不许把这一串数字全念出来）。就照这个写法念（一个数字一个空格）：" + spaced
                        + "；⛔ 只对这一个名字这么做 —— 价格、数量、重量、时间一律照常写（比如「16块9」「19块9」「2个」），不许写成一位一个空格；开口喊「"
                        + spaced + " 这位朋友」（或者「" + spaced
                        + " 这个用户」），这一条里出现 1~2 次。⛔ 一位一位念，不许念成一个大数（就是带上十 / 百 / 千 / 万单位的那种读法）；⛔ 不许写「尾号 / 编号 / 号码」这类词；⛔ 不许写汉字数字。";
                }
                string read = Readable(s);
                // The tail warning is compared against Clean(s), which keeps the suffix text. For
                // "张三（备用）", read "张三" (2) is shorter than "张三备用" (4), so the warning is added.
                return "【这一条必须点名】观众昵称「" + read + "」—— 开口先喊这个名字（名字后头带个语气词，像叫人），这一条里名字最多出现 2 次。"
                    + (read.Length < Clean(s).Length
                        ? "（这是长昵称的尾段 —— 只给 " + read.Length + " 个字，就照这个念，⛔ 不许自己补字、⛔ 不许念全名。）"
                        : "");
            }
            // The reason is the text set by the first rule in Callable that failed.
            return "【这一位不点名】观众昵称念不出来（" + reason + "）—— ⛔ 不许念昵称、⛔ 不许念数字编号，改用「刚问…的那位」「刚才问保质期的朋友」这样指代。";
        }

        /// <summary>后缀起点：昵称里第一个（非开头的）这类括号及其后的内容都不算名字。</summary>
        private static readonly char[] SuffixOpeners =
            { '（', '(', '【', '[', '〔', '〖', '｛', '{', '《' };
        public static string StripSuffix(string nick)
        {
            // Null becomes "", and surrounding whitespace is removed before any index is taken.
            string n = nick?.Trim() ?? ""; // 防 nick=null
            if (n.Length == 0) return n;
            int cut = -1;
            foreach (var ch in SuffixOpeners)
            {
                int i = n.IndexOf(ch);
                // An opener at index 0 is ignored, and IndexOf only sees that character's first
                // place. "【小明】(店长)" cuts at '(' and gives "【小明】".
                if (i > 0 && (cut < 0 || i < cut)) cut = i;
            }
            // No opener after the start, so the trimmed name is returned whole.
            if (cut <= 0) return n;
            return n.Substring(0, cut).Trim();
        }
    }
}
