/*
 * Decides whether two product names mean the same item, and gates product-pitch speech on that
 * verdict. Match cleans both names with Norm and strips a known prefix with Canon. It then tries
 * layers in a fixed order: exact equality, a digit veto, the alias index, containment, homophone
 * folding, the subsequence rule and Dice. The first layer that fires returns its confidence, score
 * and Via tag. Decide wraps Match for the speech gate, and Same, Score, Confidence and AllowSpeak
 * just project its results. Aliases are shared static state: a provider, from which AliasMap
 * lazily builds a two-way index under a lock.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace DallaTec.Data
{
    /// <summary>
    /// 产品/商品名匹配。
    ///
    /// 规则:
    ///   规范化(去空白/常见标点，全角→半角，小写)
    ///   → 去已知前缀
    ///   → 数字项：双方都有数字且不相容 → 串号
    ///   → 等值 / 别名 / 包含关系
    ///   → 同音字等价(菠萝=波萝)
    ///   → 少字关系(短名是长名的子序列)
    ///   → Dice 相似度兜底
    /// </summary>
    public static class ProductMatch
    {
        /// <summary>Dice 兜底阈值。</summary>
        public const double Threshold = 0.58;
        /// <summary>少字（子序列）命中时给出的分数。</summary>
        public const double StrictScore = 0.80;

        /// <summary>
        /// Guards provider swaps, index clearing and the one-time index rebuild; reading an already
        /// built index takes no lock.
        /// </summary>
        private static readonly object AliasLock = new object();
        /// <summary>
        /// Source of raw (alias, title) pairs; null means no aliases are registered.
        /// </summary>
        private static Func<IEnumerable<KeyValuePair<string, string>>>? _aliasProvider;
        /// <summary>
        /// Volatile so that a reader outside the lock sees either null or a map that AliasMap has
        /// fully built and published.
        /// </summary>
        private static volatile Dictionary<string, List<string>>? _aliasIndex;

        /// <summary>
        /// 已知前缀表，最长的先试。
        /// </summary>
        private static readonly string[] Prefixes = new[] { "产品讲解", "讲解", "产品", "商品" };

        /// <summary>
        /// 对规范化后的名字尝试去掉已知前缀。
        /// 剥后 Length &lt; 2 则整段保留不变，且只认这张表里的前缀。
        /// </summary>
        public static string Canon(string normed)
        {
            // Null is treated as empty, so callers can pass raw values.
            string s = normed ?? "";
            if (s.Length == 0) return "";
            // Order matters: "产品讲解" is tried before "讲解" and "产品", so "产品讲解精灵" becomes "精灵" rather
            // than "讲解精灵".
            foreach (var p in Prefixes)
            {
                // Strict greater-than keeps a name that is exactly a prefix, such as "产品", from
                // being stripped to nothing.
                if (s.Length > p.Length && s.StartsWith(p, StringComparison.Ordinal))
                {
                    var rest = s.Substring(p.Length);
                    // A one-character remainder is refused and the next prefix is tried; "讲解果"
                    // fits no other prefix and comes back whole.
                    if (rest.Length >= 2) return rest;
                }
            }
            return s;
        }

        public static bool Same(string a, string b)
            => Match(a, b).Same;

        /// <summary>裁决分数。</summary>
        public static double Score(string a, string b)
            => Match(a, b).Score;

        /// <summary>把裁决摊开成置信度枚举。</summary>
        public static MatchConfidence Confidence(string a, string b)
            => Match(a, b).Confidence;

        /// <summary>裁决结果：置信度 + 分数 + 触发层。</summary>
        public static ProductMatchResult Match(string a, string b)
        {
            // Both sides go through Norm first, so width, case, spaces and punctuation never
            // decide the verdict.
            var na = Norm(a);
            var nb = Norm(b);
            if (na.Length == 0 || nb.Length == 0)
                return new ProductMatchResult(MatchConfidence.None, 0, "empty");

            var ca = Canon(na);
            var cb = Canon(nb);
            if (ca.Length == 0 || cb.Length == 0)
                return new ProductMatchResult(MatchConfidence.None, 0, "empty");

            // Ordinal comparison of the canonical forms, so "产品精灵" against "精灵 " gives Exact with
            // score 1.
            if (string.Equals(ca, cb, StringComparison.Ordinal))
                return new ProductMatchResult(MatchConfidence.Exact, 1, "exact");

            // 双方都有数字项且不相容 → 串号
            var da = Digits(na);
            var db = Digits(nb);
            // Digits come from the normalized text, and the veto fires only when both sides have
            // numbers that don't fit. "2号袋" against "3号袋" gives None with Via "digit:2!=3", with
            // the Dice value kept as the score. A name with no digits passes on.
            if (da.Count > 0 && db.Count > 0 && !DigitCompatible(da, db))
                return new ProductMatchResult(MatchConfidence.None,
                    Dice(ca, cb), "digit:" + string.Join(",", da) + "!=" + string.Join(",", db));

            // Tried from both sides, because each lookup starts from one name's index entry and
            // follows only that name's chains.
            var aliasHit = AliasHit(ca, cb) ?? AliasHit(cb, ca);
            if (aliasHit != null)
                return new ProductMatchResult(MatchConfidence.Alias, 0.96, "alias:" + aliasHit);

            // Both names need at least two characters, so one shared character never counts as
            // containment.
            if (ca.Length >= 2 && cb.Length >= 2)
            {
                if (ca.Contains(cb) || cb.Contains(ca))
                    return new ProductMatchResult(MatchConfidence.Fuzzy, 0.86, "contains");
            }

            // 同音字等价（Contains 不覆盖：菠萝≠波萝）
            if (ca.Length >= 2 && cb.Length >= 2 &&
                string.Equals(Homophone(ca), Homophone(cb), StringComparison.Ordinal))
                return new ProductMatchResult(MatchConfidence.Fuzzy, 0.92, "homophone");

            // 少字：短名是长名的子序列（精灵 vs 掌上精灵）
            var subHit = SubseqHit(ca, cb);
            // Runs only after containment and homophones fail, so it catches a dropped middle
            // character, as in "红心柚" against "红心蜜柚".
            if (subHit)
                return new ProductMatchResult(MatchConfidence.Fuzzy, StrictScore, "subseq");

            var s = Dice(ca, cb);
            if (s >= Threshold)
                return new ProductMatchResult(MatchConfidence.Fuzzy, s, "dice");

            // Falls through with an empty Via, keeping the Dice value as the score.
            return new ProductMatchResult(MatchConfidence.None, s, "");
        }

        /// <summary>
        /// 话术门裁决：返回放行与否以及原因。
        /// 非「产品话术」组一律放行；卡片没名时按手机侧有无名字决定；
        /// 手机侧没名时按卡放行；两边都有名时对上才放行。
        /// </summary>
        public static SpeakDecision Decide(string phoneSub, string cardName,
                                            string group = "产品话术")
        {
            // A null group counts as empty and, like any group other than "产品话术", is let through
            // without matching.
            if (!string.Equals(group ?? "", "产品话术", StringComparison.Ordinal))
                return new SpeakDecision(true, SpeakGateReason.OtherGroup, MatchConfidence.None, 0, "");

            var spoken = (phoneSub ?? "").Trim();
            var card = (cardName ?? "").Trim();

            // 无材料兜底
            if (card.Length == 0)
            {
                // With no card name, speech is allowed only when the phone side has a name of its
                // own.
                return spoken.Length != 0
                    ? new SpeakDecision(true, SpeakGateReason.SelfOk, MatchConfidence.Exact, 1, "self")
                    : new SpeakDecision(false, SpeakGateReason.NoName, MatchConfidence.None, 0, "empty:both");
            }

            // 按卡直进
            if (spoken.Length == 0)
                return new SpeakDecision(true, SpeakGateReason.CardOnly, MatchConfidence.None, 0, "card-only");

            // The card goes in as the first argument; the layers test both orders, so argument
            // order affects only the Via text.
            var r = Match(card, spoken);
            // Allow follows the result's Same flag, and the confidence, score and Via are copied
            // into the decision either way.
            return r.Same
                ? new SpeakDecision(true, SpeakGateReason.CardOk, r.Confidence, r.Score, r.Via)
                : new SpeakDecision(false, SpeakGateReason.CardMiss, r.Confidence, r.Score, r.Via);
        }

        /// <summary>
        /// Uses the default group, so the name check always applies.
        /// </summary>
        public static bool AllowSpeak(string phoneSub, string cardName)
            => Decide(phoneSub, cardName).Allow;

        /// <summary>注册别名提供者；索引在下次使用时重建。</summary>
        public static void SetAliasProvider(Func<IEnumerable<KeyValuePair<string, string>>>? provider)
        {
            lock (AliasLock)
            {
                _aliasProvider = provider;
                // Clearing the index under the same lock makes the next AliasMap call rebuild it
                // from the new provider.
                _aliasIndex = null;
            }
        }

        /// <summary>
        /// 显式灌入一份别名快照，整版覆盖。
        /// </summary>
        public static void SetAliases(IEnumerable<KeyValuePair<string, string>>? pairs)
        {
            // Pairs are copied into a list now, so later changes to the caller's sequence never
            // reach the index.
            var snap = new List<KeyValuePair<string, string>>();
            if (pairs != null)
            {
                foreach (var kv in pairs)
                {
                    var k = Canon(Norm(kv.Key));
                    var v = Canon(Norm(kv.Value));
                    // Empty names and self-aliases are dropped here; AliasMap applies the same
                    // filter again when it reads the snapshot.
                    if (k.Length > 0 && v.Length > 0 && !string.Equals(k, v, StringComparison.Ordinal))
                        snap.Add(new(k, v));
                }
            }
            SetAliasProvider(() => snap);
        }

        /// <summary>清回无别名状态。</summary>
        public static void ClearAliases() => SetAliasProvider(null);

        /// <summary>丢弃派生索引，下次使用时重建。</summary>
        public static void InvalidateAliases() { lock (AliasLock) _aliasIndex = null; }

        /// <summary>
        /// 把别名字段拆成 (别名, 标题) 对。
        /// </summary>
        public static IEnumerable<KeyValuePair<string, string>> ParseAliasField(string title, string aliases)
        {
            // Iterator method, so nothing runs until the result is enumerated; a blank title or
            // alias field yields nothing.
            var name = (title ?? "").Trim();
            if (name.Length == 0) yield break;
            var raw = aliases ?? "";
            if (raw.Length == 0) yield break;

            // Both ASCII and full-width separators split the field and empty segments are dropped,
            // so "甲|乙、丙" yields three pairs, each pointing at the trimmed title.
            foreach (var p in raw.Split(new[] { '|', '、', '/', '，', ',', ';', '；' },
                StringSplitOptions.RemoveEmptyEntries))
            {
                var al = p.Trim();
                if (al.Length > 0) yield return new(al, name);
            }
        }

        // 双向别名索引，按需从提供者重建。
        private static Dictionary<string, List<string>> AliasMap()
        {
            // Fast path without the lock: a published index is reused until a setter or
            // InvalidateAliases clears it.
            var idx = _aliasIndex;
            if (idx != null) return idx;

            lock (AliasLock)
            {
                // Checked again inside the lock, so two threads that both saw null build the index
                // only once.
                if (_aliasIndex != null) return _aliasIndex;

                var map = new Dictionary<string, List<string>>(StringComparer.Ordinal);
                var pv = _aliasProvider;
                if (pv != null)
                {
                    IEnumerable<KeyValuePair<string, string>> src;
                    // A null result or a throwing provider gives an empty source; the empty map is
                    // then cached like any other until the index is cleared.
                    try { src = pv() ?? Array.Empty<KeyValuePair<string, string>>(); }
                    catch { src = Array.Empty<KeyValuePair<string, string>>(); }

                    foreach (var kv in src)
                    {
                        // Keys and values are canonicalized the same way as the names Match looks
                        // up, so index keys can be hit directly.
                        var k = Canon(Norm(kv.Key));
                        var v = Canon(Norm(kv.Value));
                        if (k.Length == 0 || v.Length == 0 || string.Equals(k, v, StringComparison.Ordinal))
                            continue;
                        // Each pair is stored both ways, so an alias reaches its title and the
                        // title reaches each of its aliases.
                        AddAlias(map, k, v);
                        AddAlias(map, v, k);
                    }
                }
                // Assigned only after the map is complete, which the lock-free read above relies
                // on.
                _aliasIndex = map;
                return map;
            }
        }

        private static void AddAlias(Dictionary<string, List<string>> map, string from, string to)
        {
            // Repeated pairs are skipped, so duplicate input does not grow a list.
            if (!map.TryGetValue(from, out var list)) { list = new(2); map[from] = list; }
            if (!list.Contains(to)) list.Add(to);
        }

        /// <summary>
        /// 两者互含即视为覆盖（双方至少两字）。
        /// </summary>
        private static bool AliasCovers(string cand, string other)
        {
            // The same two-character floor as the containment layer in Match.
            if (cand.Length < 2 || other.Length < 2) return false;
            return cand.Contains(other) || other.Contains(cand);
        }

        /// <summary>
        /// ca 的别名（直链，再至多两层）是否覆盖 cb；命中时返回该别名。
        /// </summary>
        private static string? AliasHit(string ca, string cb)
        {
            var map = AliasMap();
            if (map.Count == 0) return null;

            // A name absent from the index has no alias path.
            if (!map.TryGetValue(ca, out var cands) || cands == null) return null;

            // 一层
            foreach (var c in cands)
            {
                // Direct aliases hit on equality or containment. If "金柚" is registered for "沙田柚",
                // then "沙田柚" against "金柚礼盒" hits through "金柚".
                if (string.Equals(c, cb, StringComparison.Ordinal)) return c;
                if (AliasCovers(c, cb)) return c;
            }

            // Breadth-first walk of at most two more levels; ca starts as visited, so the back
            // edge from each alias to ca is never followed.
            var visited = new HashSet<string>(StringComparer.Ordinal) { ca };
            var frontier = new List<string>(cands);
            for (int depth = 0; frontier.Count > 0 && depth < 2; depth++)
            {
                var next = new List<string>();
                foreach (var m in frontier)
                {
                    // Each name is expanded only once, so cycles and shared aliases cannot loop or
                    // repeat work.
                    if (!visited.Add(m)) continue;
                    if (!map.TryGetValue(m, out var kids) || kids == null) continue;
                    foreach (var k in kids)
                    {
                        if (string.Equals(k, cb, StringComparison.Ordinal)) return k;
                        if (AliasCovers(k, cb)) return k;
                        // Children already visited are not queued again, but they were still
                        // tested against cb above.
                        if (!visited.Contains(k)) next.Add(k);
                    }
                }
                // After two rounds the search stops, so the farthest name checked is three links
                // from ca.
                frontier = next;
            }

            return null;
        }

        /// <summary>
        /// 规范化：去空白、去常见标点，全角数字/字母转半角，转小写。
        /// </summary>
        public static string Norm(string? s)
        {
            // Null or empty gives "", which Match treats as no name.
            if (string.IsNullOrEmpty(s)) return "";
            var sb = new StringBuilder(s.Length);
            foreach (var ch in s)
            {
                if (char.IsWhiteSpace(ch)) continue;
                if (IsPunct(ch)) continue;
                // Width folding comes before lowercasing, so a full-width "Ａ" ends as "a".
                sb.Append(ToHalf(ch));
            }
            return sb.ToString().ToLowerInvariant();
        }

        private static bool IsPunct(char ch)
        {
            // The Unicode punctuation and symbol categories cover most marks; the switch lists
            // common full-width marks and the ideographic space by hand.
            if (char.IsPunctuation(ch) || char.IsSymbol(ch)) return true;
            switch (ch)
            {
                case '·': case '‘': case '’': case '“': case '”':
                case '、': case '。': case '《': case '》': case '「': case '」':
                case '【': case '】': case '！': case '（': case '）': case '，':
                case '：': case '；': case '？': case '　':
                    return true;
                default: return false;
            }
        }

        // full-width digits and letters -> half for numeric/Latin comparison.
        private static char ToHalf(char ch)
        {
            // Offset from the full-width start: '５' minus '０' is 5, which gives '5'.
            if (ch >= '０' && ch <= '９') return (char)('0' + (ch - '０'));
            if (ch >= 'Ａ' && ch <= 'Ｚ') return (char)('A' + (ch - 'Ａ'));
            if (ch >= 'ａ' && ch <= 'ｚ') return (char)('a' + (ch - 'ａ'));
            return ch;
        }

        /// <summary>提取数字项：阿拉伯数字串去前导零，中文数字逐字，排序后返回。</summary>
        public static List<string> Digits(string? s)
        {
            var outList = new List<string>();
            // Null or empty yields an empty list, which never triggers the digit veto.
            if (string.IsNullOrEmpty(s)) return outList;

            int i = 0;
            while (i < s.Length)
            {
                char ch = s[i];
                if (ch >= '0' && ch <= '9')
                {
                    int j = i;
                    while (j < s.Length && s[j] >= '0' && s[j] <= '9') j++;
                    // Leading zeros are dropped so "007" and "7" compare equal; a run of only
                    // zeros stays "0".
                    var run = s.Substring(i, j - i).TrimStart('0');
                    outList.Add(run.Length == 0 ? "0" : run);
                    i = j;
                    continue;
                }
                // Chinese numerals map one character at a time, so "十二" gives "10" and "2", not
                // 12.
                var cn = CnDigit(ch);
                if (cn != null) outList.Add(cn);
                i++;
            }
            // Sorting fixes the order for the Via text in Match; by ordinal order "10" sorts
            // before "2".
            outList.Sort(StringComparer.Ordinal);
            return outList;
        }

        private static string? CnDigit(char ch)
        {
            switch (ch)
            {
                // '二' and '两' both give "2", and '十' gives "10".
                case '零': return "0"; case '一': return "1"; case '二': case '两': return "2";
                case '三': return "3"; case '四': return "4"; case '五': return "5";
                case '六': return "6"; case '七': return "7"; case '八': return "8";
                case '九': return "9"; case '十': return "10";
                default: return null;
            }
        }

        private static bool DigitCompatible(List<string> a, List<string> b)
        {
            if (a.Count == 0 || b.Count == 0) return true;
            // The shorter list must fit inside the longer one as a multiset: ["2"] fits ["2","5"],
            // but ["3"] or ["2","2"] against ["2","5"] fails.
            var smaller = a.Count <= b.Count ? a : b;
            var larger = ReferenceEquals(smaller, a) ? b : a;
            var remaining = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (var d in larger)
                remaining[d] = remaining.TryGetValue(d, out var c) ? c + 1 : 1;
            foreach (var d in smaller)
            {
                if (!remaining.TryGetValue(d, out var c) || c <= 0) return false;
                remaining[d] = c - 1;
            }
            return true;
        }

        private static Dictionary<char, string> BuildPy()
        {
            var m = new Dictionary<char, string>();
            // Maps each listed character to one pinyin key; a character listed twice keeps its
            // last key.
            void Py(string key, params char[] chars) { foreach (var c in chars) m[c] = key; }

            Py("an", '安'); Py("bai", '白'); Py("bei", '贝', '背'); Py("bu", '不', '补', '部');
            Py("cha", '差', '查'); Py("chao", '巢', '朝', '超', '炒'); Py("cheng", '澄', '成', '城', '程');
            Py("chong", '宠', '冲'); Py("da", '大'); Py("dai", '袋', '带'); Py("dang", '砀', '当', '荡', '档');
            Py("er", '儿', '而'); Py("fen", '份', '粉', '分'); Py("feng", '蜂', '丰', '峰', '风');
            Py("fu", '福', '富'); Py("gao", '高'); Py("ge", '格', '各'); Py("guan", '罐', '关');
            Py("guo", '果', '过', '国'); Py("ha", '哈'); Py("hao", '号', '好'); Py("he", '盒', '合', '和');
            Py("hou", '后', '厚'); Py("hu", '湖', '胡', '户'); Py("hua", '华', '花');
            Py("huang", '黄', '皇'); Py("ji", '棘', '吉', '集', '级', '机', '鸡'); Py("jia", '价', '家', '加');
            Py("jiang", '疆', '酱', '将', '姜', '江'); Py("jiao", '椒', '交', '焦'); Py("jie", '接', '节', '街');
            Py("jin", '金', '斤', '进'); Py("jing", '精', '晶', '京', '经'); Py("ju", '橘', '桔', '局');
            Py("la", '辣', '拉'); Py("li", '梨', '李', '里', '利', '礼', '力'); Py("lian", '链', '连', '莲');
            Py("mi", '蜜', '密', '米', '迷'); Py("ming", '名', '明'); Py("nan", '南', '男');
            Py("pa", '杷', '爬'); Py("pi", '枇', '皮'); Py("pin", '品', '瓶'); Py("qi", '器', '其');
            Py("rou", '肉'); Py("sha", '沙', '纱'); Py("shan", '山', '衫'); Py("sheng", '盛', '生', '省');
            Py("shi", '是', '市', '十'); Py("su", '酥', '苏', '素'); Py("tiao", '条', '调');
            Py("wan", '丸', '万'); Py("xiang", '箱', '香', '乡'); Py("xie", '蟹', '谢', '鞋');
            Py("xin", '新', '心'); Py("yang", '阳', '杨', '羊'); Py("you", '柚', '又', '有', '友', '邮', '油');
            Py("yuan", '元', '原', '园', '员'); Py("zao", '早', '枣', '燥'); Py("zha", '闸', '扎', '炸', '渣');
            Py("zhang", '漳', '章', '张'); Py("zhi", '汁', '只', '支'); Py("zhong", '重', '种', '中'); Py("zhou", '州', '周', '洲');
            Py("zhuang", '装', '庄'); Py("zi", '子', '紫', '籽');
            Py("zu", '组', '祖'); Py("zuo", '作', '做'); Py("gua", '瓜', '刮', '挂');

            // Characters missing from the table stay unfolded and must match themselves in
            // Homophone.
            return m;
        }

        private static string FoldChar(char ch)
        {
            // The shape table is applied first, so '爪' is read as '瓜' and then takes the key
            // "gua".
            var canon = Shape.TryGetValue(ch, out var sh) ? sh : ch;
            return PY.TryGetValue(canon, out var py) ? py : canon.ToString();
        }

        // 与 Dice 分离：同音等价必须挡在相似度阈值之前
        private static string Homophone(string s)
        {
            var sb = new StringBuilder(s.Length * 4);
            foreach (var ch in s)
            {
                sb.Append(FoldChar(ch));
                // The separator after each unit keeps unit boundaries, so "蜜柚" and "密柚" both fold
                // to "mi|you|" and count as homophones.
                sb.Append('|');
            }
            return sb.ToString();
        }

        private static bool IsSubseq(string shortStr, string longStr)
        {
            // A longer candidate can never be a subsequence.
            if (shortStr.Length > longStr.Length) return false;
            var si = 0;
            foreach (var ch in longStr)
            {
                // Greedy scan: the pointer advances whenever the long string's character equals
                // the next one needed, which suffices for a subsequence test.
                if (si < shortStr.Length && ch == shortStr[si]) si++;
                if (si == shortStr.Length) return true;
            }
            return false;
        }

        // 少字：短名至少两字、长度不低于长名的 0.66，且是长名的子序列。
        private static bool SubseqHit(string a, string b)
        {
            // The shorter name is the candidate; when lengths tie, a is taken.
            var (shortS, longS) = a.Length <= b.Length ? (a, b) : (b, a);
            if (shortS.Length < 2) return false;
            // A length-ratio floor: "红心柚" against "红心蜜柚" gives 3/4 = 0.75 and passes, while "精灵"
            // against "掌上精灵" gives 0.5 and fails.
            if ((double)shortS.Length / longS.Length < 0.66) return false;
            return IsSubseq(shortS, longS);
        }

        public static double Dice(string a, string b)
        {
            if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b)) return 0;
            var A = Bigrams(a);
            var B = Bigrams(b);
            if (A.Count == 0 || B.Count == 0) return 0;
            int inter = 0;
            // The sets hold distinct bigrams only, so a repeated pair in one name does not inflate
            // the score.
            foreach (var x in A) if (B.Contains(x)) inter++;
            // Example: "精灵果" and "精灵糖" share one of two bigrams each, so 2·1/(2+2) = 0.5, below
            // the 0.58 threshold.
            return (2.0 * inter) / (A.Count + B.Count);
        }

        private static HashSet<string> Bigrams(string s)
        {
            var set = new HashSet<string>(StringComparer.Ordinal);
            // A single character is its own unit, so "果" scores 1 against "果" and 0 against "果汁".
            if (s.Length == 1) { set.Add(s); return set; }
            for (int i = 0; i + 1 < s.Length; i++) set.Add(s.Substring(i, 2));
            return set;
        }

        /// <summary>
        /// Both tables are built once when the type is initialized, and FoldChar reads them on
        /// every call.
        /// </summary>
        private static readonly Dictionary<char, string> PY = BuildPy();
        private static readonly Dictionary<char, char> Shape =
            new() { ['爪'] = '瓜' };
    }
}
