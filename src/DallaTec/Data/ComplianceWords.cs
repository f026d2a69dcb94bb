/*
 * Rewrites Chinese sales text to replace shipping and delivery wording with in-store pickup
 * wording, and detects any banned delivery term still present. Fix applies the ordered replacement
 * table and then strips one leading interjection. Find reports the first banned term found, and
 * can be run on Fix's output.
 */
using System;
using System.Text.RegularExpressions;

namespace DallaTec.Data
{
    public static class ComplianceWords
    {
        public static readonly string[] Banned =
        {
            "直发", "发货", "快递", "包邮", "物流", "运费险", "次日达", "隔日达", "冷链发"
        };

        public static string Fix(string s)
        {
            string cur = s ?? "";
            if (cur.Length == 0) return cur;
            // Order matters because longer phrases precede their substrings: "当日发货" becomes
            // "当日到店", whereas running "发货" first would give "当日到店提货".
            foreach (var (bad, good) in Map)
            {
                if (cur.Contains(bad, StringComparison.Ordinal))
                    cur = cur.Replace(bad, good);
            }
            // Only the start of the text is stripped, along with any following commas or spaces,
            // so "哎呀，好吃" becomes "好吃". "哎哟" and "哎呀" are listed before "哎" so the two-character
            // forms win.
            cur = SighOpener.Replace(cur, "");
            return cur;
        }

        public static string Find(string s)
        {
            string cur = s ?? "";
            foreach (string b in Banned)
                if (cur.Contains(b, StringComparison.Ordinal)) return b;
            // Null is returned when nothing matches, including for null or empty input.
            return null;
        }

        private static readonly (string, string)[] Map =
        {
            ("家人们",       "大家"),
            ("现摘现发",     "现摘现供"),
            ("收到货",       "到店提到货"),
            ("到货时间",     "到店时间"),
            ("今天打包今天走", "今天打包今天到店"),
            ("当日打包",     "当天到店"),
            ("今天走",       "今天到店"),
            ("冷链直发",     "冷链直供"),
            ("冷链发",       "冷链保鲜"),
            ("产地直发",     "产地直供"),
            ("基地直发",     "基地直供"),
            ("源头工厂直发", "源头工厂直供"),
            ("厂家直发",     "厂家直供"),
            ("直发",         "直供"),
            ("现货秒发",     "有货就能拿"),
            ("即拍即发",     "拍下就给你留"),
            ("今天就发",     "今天就到店"),
            ("今天就能发",   "今天就能到店"),
            ("安排发货",     "给你留货"),
            ("当天发货",     "当天到店"),
            ("当日发货",     "当日到店"),
            ("优先发货",     "优先留货"),
            ("加急发货",     "优先留货"),
            ("发货",         "到店提货"),
            ("不包邮",       "到店自提"),
            ("全国包邮",     "到店自提"),
            ("包邮到家",     "到店自提"),
            ("免运费",       "到店自提"),
            ("包邮",         "到店自提"),
            ("快递",         "到店自提"),
            ("物流",         "到店提货"),
            ("运费险",       "到店售后"),
            ("次日达",       "第二天到店"),
            ("隔日达",       "隔天到店"),
        };

        private static readonly Regex SighOpener = new Regex(
            @"^\s*(?:哎哟|哎呀|哎|唉|诶|哟)[，,、\s]*",
            RegexOptions.Compiled);
    }
}
