/*
 * Builds the sentence a text-to-speech voice reads for a chat reply. The answer is trimmed, passed
 * through CertainGuard.Fix, and a leading copy of the cleaned nickname is stripped from it. The
 * result is then framed with who spoke and whether they asked or said something. LooksLikeQuestion
 * picks the verb by ordinal substring search over a fixed marker list, and every non-empty result
 * goes through CertainGuard.Speech.
 */
using System;

namespace DallaTec.Data;

/// <summary>
/// TTS 朗读文本构造。**和车间气泡区别**：气泡是 UI 纯粹展示的"群友画风"文本；
/// 朗读必须像真人说话——带称呼、有问有答。例：
///   气泡="好果冻·560元·含12个独家赠送"
///   朗读="有朋友问好果冻多少钱，好果冻五百六十元含十二个独家赠送"
/// </summary>
public static class SpokenText
{
    /// <summary>
    /// 问号/疑问词——整句扫描，出现任意一个即视为提问。
    /// </summary>
    static readonly string[] AskMarkers = new[]
    {
        // 高频疑问词（问号本人结尾本来就带，这些是补充）
        "吗", "嘛", "呢", "吧",
        // 疑问词 / 数量词
        "?", "？", "几", "多少", "哪", "什么", "怎么", "咋",
        "能不能", "可不可以", "是不是", "有没有", "好不好", "行不行", "要不要",
        "多久", "多远", "多长", "多重", "多多",
        // 场景疑问（你说的那种"在哪买的""怎么卖的"）
        "在哪", "怎么买", "怎么卖", "包不包",
    };

    public static string Build(string nick, string question, string answer)
    {
        answer = (answer ?? "").Trim();
        // A null or blank answer returns an empty string before any guard runs, so nothing is
        // spoken.
        if (answer.Length == 0) return "";

        // ★ 出戏短语护栏——掐回物理词，避免听见"没啥实锤"这种人机声
        answer = CertainGuard.Fix(answer, question);

        question = (question ?? "").Trim();
        // 昵称先经 NicknameGuard 清洗，再用于朗读。
        string spokenName = NicknameGuard.ForPrompt(nick, null);

        // 答句开头也常自带昵称（模型抄了 src 里"xxx："）——朗读时再剥一次，避免"对方问…，(nick) xxx，(callName) xxx"
        if (spokenName.Length > 0)
            answer = StripLeadingCall(answer, spokenName);

        // With no question, the reply is the name, a full-width comma, then the answer, or just
        // the answer when the name is empty.
        if (question.Length == 0)
            return CertainGuard.Speech(spokenName.Length > 0 ? spokenName + "，" + answer : answer);

        // Example: the question "多少钱" contains "多少", so the verb is 问, and with an empty name the
        // result is "有朋友问多少钱，" followed by the answer.
        string verb = LooksLikeQuestion(question) ? "问" : "说";
        string who = spokenName.Length > 0 ? spokenName : "有朋友";
        return CertainGuard.Speech($"{who}{verb}{question}，{answer}");
    }

    public static bool LooksLikeQuestion(string q)
    {
        if (string.IsNullOrWhiteSpace(q)) return false;
        foreach (var m in AskMarkers)
            if (q.IndexOf(m, StringComparison.Ordinal) >= 0) return true;
        return false;
    }

    /// <summary>
    /// 剥掉朗读消息开头残留的群昵称（"1668903840: xxx" / "(nick) xxx"）。
    /// </summary>
    static readonly char[] CallTailChars = "，,、。.！!？?…~～ \u3000啊呀哈呢吧哦诶哎唉咯啦嘛".ToCharArray();
    static readonly char[] AllTrim = "，,、。.！!？?…~～ \u3000".ToCharArray();

    static string StripLeadingCall(string answer, string callName)
    {
        var a = answer.TrimStart();
        int cut = 0;
        // An exact prefix match is tried first; the space-free name is the fallback, so the name
        // "A B" also matches an answer starting "AB".
        if (a.StartsWith(callName, StringComparison.Ordinal)) cut = callName.Length;
        else
        {
            var bare = callName.Replace(" ", "");
            if (bare.Length > 0 && a.StartsWith(bare, StringComparison.Ordinal)) cut = bare.Length;
        }
        if (cut == 0) return answer;
        var rest = a.Substring(cut).TrimStart(CallTailChars);
        // If stripping leaves nothing, or only punctuation, the original untrimmed answer is
        // returned unchanged.
        if (rest.Length == 0) return answer;
        // 剥完只剩标点——算没剥到，留原句
        if (rest.Trim(AllTrim).Length == 0) return answer;
        return rest;
    }
}
