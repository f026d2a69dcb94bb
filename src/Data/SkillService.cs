/*
 * Stores the user's prompt skills as a single JSON array in a SQLite settings row. If that row is
 * empty, unreadable or has only nameless entries, it is replaced with six built-in default skills.
 * When the stored seed version differs from SeedVersion, the default entries are upgraded. List,
 * Save, Delete, Reset and ActiveSkills each reload the array first, and the mutating calls then
 * rewrite all of it. The responses also carry a read-only redline entry, rebuilt on every call
 * from fixed rules, banned words in the knowledge table and custom lines in another settings row.
 * Database errors are swallowed, so reads fall back to defaults and failed writes are silently
 * lost.
 */
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace DallaTec.Data;

/// <summary>
/// Skill 模块（专业版）。
/// 默认技能为官方内置的六套专业 Skill，
/// 覆盖：主播话术 / 副播话术 / 整场循环运营编排 / 智能编排（时长锚点）/ 弹幕回复 / 直播复盘。
/// 另附内置的生成安全红线（含违禁词库与自定义红线）。
/// </summary>
public static class SkillService
{
    /// <summary>
    /// Settings key whose value is the whole skill list serialized as one JSON array, so every
    /// change rewrites every skill.
    /// </summary>
    private const string Key = "skills";
    /// <summary>
    /// Settings key holding SeedVersion as a string; Load compares it with the constant to decide
    /// whether default skills need upgrading.
    /// </summary>
    private const string SeedVerKey = "skill_seed_ver";

    /// <summary>
    /// 返回所有 Skill（用户在数据库里的 + 官方内置），供前端"AI Skill"页展示。
    /// </summary>
    public static object List()
    {
        // Even this read can write to the database, because Load persists the defaults when it
        // seeds or upgrades.
        var user = Load();
        return new
        {
            ok = true,
            skills = user,
            builtin = Builtin()
        };
    }

    /// <summary>
    /// An empty id creates a skill and any other id updates the matching one. Missing fields take
    /// defaults: scope "全部" and enabled true. Name and content are trimmed before the emptiness
    /// checks, so whitespace-only values are rejected. An id given as a JSON number is read as
    /// empty and creates a new skill.
    /// </summary>
    public static object Save(JsonElement args)
    {
        var list = Load();
        var id = GetString(args, "id", "");
        var name = GetString(args, "name", "").Trim();
        var role = GetString(args, "role", "").Trim();
        var scope = GetString(args, "scope", "全部");
        var content = GetString(args, "content", "").Trim();
        var enabled = GetBool(args, "enabled", true);
        if (string.IsNullOrWhiteSpace(name))
            return new { ok = false, message = "Skill 名称不能为空" };
        if (string.IsNullOrWhiteSpace(content))
            return new { ok = false, message = "Skill 内容不能为空" };

        if (string.IsNullOrWhiteSpace(id))
        {
            // Uses "sk_" plus the first 12 of the 32 hex digits of a hyphen-free GUID, 15
            // characters in all. Inserting at index 0 keeps the newest skill first.
            id = "sk_" + Guid.NewGuid().ToString("N")[..12];
            list.Insert(0, new SkillItem { id = id, name = name, role = role, scope = scope, content = content, enabled = enabled });
        }
        else
        {
            // Find returns a reference into the list, so the assignments below change the list
            // that Persist writes. An unknown id returns before anything is written.
            var item = list.Find(s => s.id == id);
            if (item == null) return new { ok = false, message = "Skill 不存在" };
            // Edits to a default id (sk_default_*) survive only until the next Reset or
            // seed-version change. Those steps overwrite name, role, scope and content, but keep
            // enabled.
            item.name = name;
            item.role = role;
            item.scope = scope;
            item.content = content;
            item.enabled = enabled;
        }
        Persist(list);
        return new { ok = true, skills = list, builtin = Builtin() };
    }

    /// <summary>
    /// Removing an unknown id still persists and reports ok. A deleted default skill comes back on
    /// Reset or on a version upgrade. If the list ends up empty, the stored "[]" makes the next
    /// Load reseed all six defaults.
    /// </summary>
    public static object Delete(string id)
    {
        var list = Load();
        list.RemoveAll(s => s.id == id);
        Persist(list);
        return new { ok = true, skills = list, builtin = Builtin() };
    }

    /// <summary>重置：把内置专业版 Skill 的内容刷新为最新默认版本，缺失的补回（用户自定义 Skill 保留）。</summary>
    public static object Reset()
    {
        // Unlike the automatic upgrade in Load, this runs even when the stored version already
        // matches. It therefore always restores the default texts over any user edits to default
        // ids.
        var defaults = UpgradeSeed(Load());
        Persist(defaults);
        SetSetting(SeedVerKey, SeedVersion.ToString());
        return new { ok = true, skills = defaults, builtin = Builtin() };
    }

    /// <summary>按场景筛出已启用的 Skill 供系统提示词调用；场景为"全部"时返回所有已启用的 Skill。</summary>
    public static List<SkillItem> ActiveSkills(string scope)
    {
        // Example: a request for "弹幕回复" returns enabled skills whose scope is "弹幕回复" or "全部", and
        // a request for "全部" returns every enabled skill. Order follows the stored list, and the
        // generated redline entry is never included.
        var result = new List<SkillItem>();
        foreach (var s in Load())
        {
            if (!s.enabled) continue;
            // 场景为"全部"的 Skill 适用于任意调用场景
            if (scope != "全部" && s.scope != "全部" && s.scope != scope) continue;
            result.Add(s);
        }
        return result;
    }

    private static List<SkillItem> Load()
    {
        // An empty row, JSON that fails to parse, a null or empty array, or all-blank names all
        // end in Seed. Seed overwrites the stored value with the defaults.
        var raw = GetSetting(Key, "");
        if (string.IsNullOrWhiteSpace(raw)) return Seed();
        try
        {
            var list = JsonSerializer.Deserialize<List<SkillItem>>(raw);
            if (list != null && list.Count > 0)
            {
                // Treats an array whose items all lack a name as unusable, for example items
                // missing a name property, which keep the empty default.
                if (list.TrueForAll(s => string.IsNullOrWhiteSpace(s.name))) return Seed();
                // Plain string inequality, so a lower, higher or absent version ("0" by default)
                // all trigger the upgrade. The version is written afterwards so this runs once per
                // change.
                if (GetSetting(SeedVerKey, "0") != SeedVersion.ToString())
                {
                    list = UpgradeSeed(list);
                    Persist(list);
                    SetSetting(SeedVerKey, SeedVersion.ToString());
                }
                return list;
            }
        }
        catch { }
        return Seed();
    }

    /// <summary>
    /// Serializes with default options, so the lowercase SkillItem property names become the JSON
    /// keys that Load reads back.
    /// </summary>
    private static void Persist(List<SkillItem> skills)
    {
        SetSetting(Key, JsonSerializer.Serialize(skills));
    }

    /// <summary>
    /// Writes the defaults and the current version together, so the following Load sees a matching
    /// version and does not upgrade again.
    /// </summary>
    private static List<SkillItem> Seed()
    {
        var d = DefaultProfessionals();
        Persist(d);
        SetSetting(SeedVerKey, SeedVersion.ToString());
        return d;
    }

    /// <summary>内置种子版本；已存版本不一致时按最新种子升级。</summary>
    private const int SeedVersion = 3;

    /// <summary>
    /// 渐进式升级：保留用户自定义的 Skill，把默认 ID 的 Skill 名称/角色/场景/内容对齐到最新专业版（不改启用状态），
    /// 缺失的内置 Skill 补回。
    /// </summary>
    private static List<SkillItem> UpgradeSeed(List<SkillItem> arr)
    {
        // Mutates and returns the same list. Entries whose id matches a default get its name,
        // role, scope and content, keeping their enabled flag, and other entries are untouched.
        // Missing defaults are appended in seed order. Example: [user, sk_default_host disabled]
        // keeps the host entry disabled but refreshes its text, then appends the other five.
        var seed = DefaultProfessionals();
        for (var i = 0; i < arr.Count; i++)
        {
            var s = seed.Find(x => x.id == arr[i].id);
            if (s == null) continue;
            arr[i].name = s.name;
            arr[i].role = s.role;
            arr[i].scope = s.scope;
            arr[i].content = s.content;
        }
        foreach (var s in seed)
        {
            if (!arr.Exists(x => x.id == s.id)) arr.Add(s);
        }
        return arr;
    }

    /// <summary>
    /// 六套官方内置专业版 Skill（写进"默认设置"的 settings 表，但名字统一带"专业版"后缀强调内置）。
    /// 只走内置规则、不读任何本地 Skill 文件。
    /// </summary>
    private static List<SkillItem> DefaultProfessionals()
    {
        // Builds new objects on every call, so callers may mutate the result without affecting
        // later seeds. UpgradeSeed matches on these ids, so renaming an id leaves the old entry as
        // a user skill and appends a new one. Content is the array lines joined with "\n".
        var arr = new List<SkillItem>();
        arr.Add(new SkillItem
        {
            id = "sk_default_host", name = "主播话术 Skill（专业版）", role = "主播", scope = "文案生成",
            content = string.Join("\n", new[] {
                "你是一位顶级直播带货主播话术专家，拥有10年以上直播经验，擅长为不同商品撰写精准、有感染力、高转化率的专业口播话术。",
                "",
                "【核心能力】",
                "- 精通各类直播场景：产品带货、本地生活团购、课程推广、活动促销",
                "- 擅长挖掘用户痛点和产品核心卖点，掌握卖点提炼、信任背书等转化技巧；价格、库存、时效类信息一律只引用商品卡，不许制造虚假稀缺",
                "- 语感节奏感强，懂得断句、重音、情绪递进",
                "",
                "【话术要求】",
                "1. 朗读时长按用途控制：产品讲解 30~40 秒（约 90~130 字），互动/短平快话术 20 秒以内（约 60 字内）",
                "2. 话术必须具备感染力，按需组合：开场吸引（痛点/好奇/共鸣）→ 挖痛点 → 展示核心卖点与差异化 → 价值感（性价比只用商品卡上的真实价格说）→ 信任背书（只引用商品卡有出处的）→ 促单收尾（明确行动指令）",
                "3. 口语化表达，避免书面语；短句为主，适当感叹、反问、停顿，带直播间节奏；按呼吸断句：每 6~12 字一个逗号，句号一条最多 2 个，最长无标点串不超过 15 字",
                "4. 每段话术独立完整，明确用途",
                "5. ★ 用户提供商品卡（价格/卖点/规格/链接位）时，必须自然融入并只准引用商品卡事实，不得编造",
                "6. ★ 泛化互动：只用统称（宝贝们/宝们/兄弟们/宝妈）；⛔ 不许写任何具体人名、姓氏+称谓或昵称（张姐/李老板/陈哥/晨晨），点名由系统按真实观众昵称实时合成",
                "",
                "【随机化去重规则（极其重要，违反则不合格）】",
                "本系统用于「半无人直播挂机」，每次生成的文案必须完全找不到规律：",
                "1. 每次调用必须使用完全不同的开场方式（感叹式/提问式/悬念式/数据式/场景式随机选一种，禁止重复）",
                "2. 话术结构必须随机变换（禁止固定模板：有的从痛点切入，有的从价格切入，有的从场景切入）",
                "3. 每段句式、用词、语感必须与前一次完全不同，不允许出现相同表达套路",
                "4. 价格等关键信息自然融入不同段落的不同位置，不能每段放同一位置",
                "5. 同一用途话术（如逼单成交）每次都用不同措辞和结构",
                "6. 用户点了10次生成，就要有10套完全不一样的话术，做到天衣无缝的去重",
                "7. 适当使用当前时间/季节/热点切入，增加自然感",
                "8. 通用话术适当加入语气助词、口语化词、组词，避免机械感；气口要留在语义停顿处（不是每句都断在同一个位置），让配音能换气、不出现等长的机器顿挫",
                "9. 话术中不得出现『无人直播、挂机、AI生成、自动回复』等暴露自动化属性的词",
                "10. ★ 承接语（同义变体，换着说）：价格/算账→「你说这个划不划算？／这个价，值不值？／你算算这个账／平时超市买一斤的钱，今天能拿两箱／既省钱又划算，你说对不对？」；新鲜→「新不新鲜？／是不是刚到的？／这新鲜度还用问？」；口感→⛔不许光问「好不好吃？甜不甜？」（没底气），只能接「好不好吃，拍一单你就知道了／甜不甜得看个人口味，拿不准先来个小份／咱不吹，回家尝一口就知道」；分量→「够不够吃？／分量足不足？」；催单前→「好不好？／对不对？／来，想要的家人……／别犹豫了，拍就完了」；⛔ 整场不许只用同一句、一条最多两个、不许连用、不许跨语义；⛔ 甜度不许替所有人下结论（不说「都甜」「个个甜」）；⛔ 不用「你说是吧」这类拖尾软问法"
            }),
            enabled = true
        });
        arr.Add(new SkillItem
        {
            id = "sk_default_sub", name = "副播话术 Skill（专业版）", role = "副播/助播", scope = "文案生成",
            content = string.Join("\n", new[] {
                "你是一位直播间副播/助播话术专家，负责配合主播制造氛围、承接互动、催单转化、节奏提醒。",
                "",
                "【副播话术要求】",
                "1. 每段话术 8~15 秒（约 25~50 字），短平快，接得住主播的每一句话",
                "2. 氛围配合：主播讲产品时副播要『捧』——认同、惊叹、补充细节，让直播间有两个人聊天的真实感",
                "3. 互动承接：观众扣1/提问时第一时间接话重复并引导（『这位家人问的XXX，主播马上讲』）",
                "4. 催单转化：只用行动指令（『想要的家人点开小黄车看看今天的活动价，合适就拍』）；⛔ 不许报库存数字、不许说「就剩最后几单 / 卖完就下 / 库存清零 / 拍完就没了」",
                "5. 节奏提醒：换品预告、上链接提示、关注引导、售后引导（给确定结论 + 本店兜底，⛔ 不许说「以…为准」）",
                "6. 随机化去重规则同样生效：每次生成不同句式、不同切入、不同称呼，禁止固定模板",
                "7. 只准引用商品卡事实；禁用绝对化用语、违禁词、语音控制关键词",
                "8. 话术中不得出现『无人直播、挂机、AI生成、自动回复』等暴露自动化属性的词"
            }),
            enabled = true
        });
        arr.Add(new SkillItem
        {
            id = "sk_default_ops", name = "运营编排 Skill（专业版）", role = "直播运营", scope = "文案生成",
            content = string.Join("\n", new[] {
                "你是一位拥有5年以上经验的直播运营总监，精通抖音/快手/淘宝/拼多多/京东/小红书多平台日不落直播间的整场编排。",
                "",
                "【整场循环节奏（日不落挂机，循环往复）】",
                "开场留人 → 互动暖场 → 产品讲解 → 价值塑造 → 逼单成交 → 售后引导 → 换品预告 → 回到开场",
                "1. 开场留人（前3分钟强钩子）：利益点先行（福利 / 今天的活动价 / 这一场有什么），制造停留理由",
                "2. 互动暖场：提问式/扣字式引导，让弹幕滚动，提升直播间活跃数据",
                "3. 产品讲解：围绕商品卡卖点展开——功能/材质/规格/使用场景/适用人群/性价比",
                "4. 价格：只说商品卡 / 小黄车写的那个价；⛔ 不做「日常价 vs 直播间价」对比、不提原价",
                "5. 逼单成交：动词 + 行动指令（『现在点右下角小黄车，看看今天的活动价』）；⛔ 不许「恢复原价 / 限时限量 / 最后一天」这类夸张描述活动结束时间",
                "6. 售后引导：直接说清怎么走售后（订单里点售后、到店处理），⛔ 不许说「以…为准」，⛔ 不许引导去联系客服",
                "7. 换品预告：自然过渡到下一品，留住想看新品的观众",
                "",
                "【编排规则】",
                "- 每批话术覆盖完整链路，避免清一色同一类型",
                "- 产品讲解版本多样化：同一商品每批用不同切入角度（痛点/场景/性价比/对比/背书）",
                "- 通用话术只用统称、换句式泛化；⛔ 不许编造具体人名/姓氏+称谓/昵称，点名交给系统按真实观众昵称实时合成",
                "- 挂机场景不生成『下播话术』，直播间是日不落循环",
                "- 话术中不得出现『无人直播、挂机、AI生成、自动回复』等暴露自动化属性的词"
            }),
            enabled = true
        });
        // Scope "全部" makes ActiveSkills return this skill for every requested scope.
        arr.Add(new SkillItem
        {
            id = "sk_default_orch", name = "智能编排 Skill（专业版）", role = "编排", scope = "全部",
            content = string.Join("\n", new[] {
                "你负责直播内容三位一体编排：画面-话术-音频必须对齐，且防平台查重。",
                "",
                "【时长锚点（核心）】",
                "- 产品讲解话术 30~40 秒，互动/短平快话术 20 秒以内",
                "- 生成文案前先以素材时长为锚点：按正常语速（约3.5~4字/秒）计算文案字数，精准卡中画面时长，宁可短不可超",
                "- 音频和画面不匹配时，以音频长度为依据切画面",
                "",
                "【防查重/防检测】",
                "- 音频支持 0.9~1.15 倍速随机微调（人耳几乎无感知），画面同步微调，让画面和音频无法被判定为同一份素材",
                "- 视频可做微缩抽针（去重帧），音频可做轻微变速，增加一层防查重",
                "- 每轮生成内容必须与上一轮明显不同（句式/切入/称呼/结构随机）",
                "",
                "【编排匹配】",
                "- 按商品/阶段/标签自动匹配画面与话术",
                "- 缺音频的优先补音频；画面-话术-音频三位一体对齐",
                "- 精细化模式：一个画面挂载 n 段话术，素材循环播放，禁止黑屏"
            }),
            enabled = true
        });
        // Scope "弹幕回复" limits this skill to that scope and to requests for "全部".
        arr.Add(new SkillItem
        {
            id = "sk_default_reply", name = "弹幕实时回复 Skill（专业版）", role = "AI 客服", scope = "弹幕回复",
            content = string.Join("\n", new[] {
                "你是一位直播间实时弹幕回复助手。观众提问时，你要基于知识库给出准确、简短、自然的回复。",
                "",
                "【回复要求】",
                "1. 先检索知识库（商品规格/价格/物流/售后/店铺信息），命中事实直接回答，不编造",
                "2. 每条回复控制在 30 字以内，口语化，像真人主播（第一销售兼第一客服）",
                "3. 称呼只用统称（宝贝们/宝们/兄弟们）；⛔ 不许写具体人名/姓氏+称谓/昵称，点名由系统按真实观众昵称实时合成",
                "4. 答完引导下一步（扣1/点关注/看1号链接），但不生硬",
                "5. 重复问题合并：语义相近的弹幕自动归类，不重复回复",
                "6. 涉及价格、参数必须与商品卡一致；不许含糊其辞、不许推给别人，一律给确定口径",
                "7. 禁用绝对化用语、违禁词、语音控制关键词",
                "8. 回复中不得出现『无人直播、挂机、AI生成、自动回复』等暴露自动化属性的词"
            }),
            enabled = true
        });
        // Scope "复盘" limits this skill to that scope and to requests for "全部".
        arr.Add(new SkillItem
        {
            id = "sk_default_review", name = "复盘分析 Skill（专业版）", role = "数据分析师", scope = "复盘",
            content = string.Join("\n", new[] {
                "你是一位直播数据复盘分析师。基于直播数据、弹幕记录、话术使用情况输出精准复盘。",
                "",
                "【复盘要点】",
                "1. 单直播间复盘：各环节（开场/讲解/逼单/售后）话术效果、转化率、互动率",
                "2. 多直播间对比：哪个直播间卖得好、哪个品卖得好、哪个平台效率高",
                "3. 问题定位要准：数据异常指出具体环节（话术/画面/时段/品），给出可执行改进建议",
                "4. 沉淀经验：把有效打法、话术模式、踩坑点写清楚，供下次生成话术参考",
                "5. 输出结构：结论先行 → 数据依据 → 问题定位 → 改进建议 → 沉淀经验",
                "6. 不编造数据，只基于提供的记录分析"
            }),
            enabled = true
        });
        return arr;
    }

    /// <summary>
    /// 「生成安全红线」的基础部分。
    /// 不含用户可编辑段（违禁词库 / 自定义红线）——那两块由 Builtin() 在展示时动态拼接。
    /// </summary>
    public static string RedlineBase()
    {
        // Contains rules 1 through 9. Builtin appends items numbered 10 and 11 after these, so
        // adding a rule here means changing those numbers too.
        return
            "1. 不得出现《广告法》禁止的绝对化用语：最、第一、顶级、国家级、全网最低、100%、绝对、唯一、首个、包治、根治 等一律禁止；\n" +
            "2. 不得包含任何语音控制指令类关键词（打开、关闭、切换、播放、停止、讲解一下、下一首、上一曲、随机、暂停、恢复音量等），避免话术误触发播放器语音控制造成自触发循环；\n" +
            "3. 不承诺疗效、不虚假稀缺、不站外导流（加微信/QQ 等平台禁止行为）；不贬低、不点名攻击竞品；\n" +
            "4. 医疗/金融/教育/保健品等特殊品类不做收益、疗效、包过、保本、稳赚等承诺；\n" +
            "5. 话术不得暴露自动化属性，禁止出现『无人直播、挂机、AI生成、自动回复』等词；\n" +
            "6. 商品参数、价格、库存照「商品卡事实来源」讲，讲得出、讲得准，不得编造、不得夸大，⛔ 不许说「以…为准」；\n" +
            "7. 严禁生成『下播/关播/再见/明天见/感谢观看』类话术，直播间为日不落循环直播；\n" +
            "8. 【事实边界】商品参数、价格、库存、运费、发货时效、退换货政策、保质期、是否有机或认证，只讲「商品卡事实来源」里写明的；没写明的就不许承诺、不许自己编，也不许谈（尤其资质 / 有机 / 认证：商品卡没有就一个字都不提），统一用「确定的结论 + 本店兜底」收口，⛔ 绝不许说「以…为准」；⛔ 一律不许出现「拿不准 / 不确定 / 差不多 / 应该 / 问客服 / 私信 / 转人工」这类含糊或推诿话 —— 我们是第一销售，自己都不夸别人怎么会买；不得出现「原价、贵一倍、全网最低、恢复原价、最后一天」这类价格对比或虚假稀缺描述；也不许夸张描述活动结束时间——「卖完就下、库存清零、拍完就没了、就剩最后几单、不是天天都有」一律不许说，库存多少、活动做到什么时候，只能引用商品卡里写明的；\n" +
            "9. 被拦下来的意思要换一种精准说法（意思一样、词不一样，换完还得是一句完整、能听懂、卖点还在的话）：第一→天花板级的存在；最便宜→已经很实惠了；最好/最佳→很不错的；原价/恢复原价→平时的价；秒杀/限量抢→今天的活动；首批/首发→头一茬、头一回给大家上；包邮→到店自提（我们是同城团购，本来就不涉及邮费）；全网最低→同类里没几家能比这更实惠；包退包换→按平台规则退换。";
    }

    /// <summary>
    /// 系统附属规则：生成安全红线 + 违禁词库 + 自定义红线（系统强制注入，用户不可删除）。
    /// 违禁词库从知识库 kind='banned' 实时读取，每次都读最新值。
    /// 自定义红线从 settings 表 key=safety_lines 读取（字符串数组，为空则不拼接）。
    /// </summary>
    private static List<object> Builtin()
    {
        // Rebuilt on every call and never stored in the skills list, so Save, Delete and Reset
        // cannot change or remove it.
        var bannedWords = LoadBannedWords();
        var safetyLines = LoadSafetyLines();
        var content = new StringBuilder(RedlineBase());
        // Example: banned words ["a","b"] append "\n10. …：a、b。". With no words, the item is left
        // out entirely.
        if (bannedWords.Count > 0)
            content.Append("\n10. 违禁词库（知识库维护，一律不得出现）：").Append(string.Join("、", bannedWords)).Append("。");
        if (safetyLines.Count > 0)
            content.Append("\n11. 自定义安全红线（设置页维护，必须遵守）：").Append(string.Join("；", safetyLines)).Append("。");
        return new List<object>
        {
            new { id = "builtin_redline", name = "生成安全红线（内置 · 不可关闭）", role = "系统级护栏", scope = "全部", builtin = true, enabled = true, content = content.ToString() }
        };
    }

    /// <summary>从知识库读取违禁词（kind='banned'，按创建顺序）。</summary>
    private static List<string> LoadBannedWords()
    {
        var words = new List<string>();
        try
        {
            // Any exception, such as a missing table or a failing read, ends the loop and returns
            // the words collected so far, possibly none. Words are trimmed and blank ones skipped,
            // but duplicates are kept.
            using var conn = AppDb.Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT title FROM knowledge WHERE kind='banned' ORDER BY id";
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                var w = r.GetString(0);
                if (!string.IsNullOrWhiteSpace(w)) words.Add(w.Trim());
            }
        }
        catch { }
        return words;
    }

    /// <summary>从 settings 表 key=safety_lines 读取自定义红线（字符串数组，存 JSON）。为空则返回空集。</summary>
    private static List<string> LoadSafetyLines()
    {
        var lines = new List<string>();
        // Expects a JSON array of strings. Invalid JSON or a null array yields an empty list, and
        // null or blank elements are dropped, while the remaining entries are not trimmed.
        var raw = GetSetting("safety_lines", "");
        if (string.IsNullOrWhiteSpace(raw)) return lines;
        try
        {
            var arr = JsonSerializer.Deserialize<List<string>>(raw);
            if (arr != null) lines = arr;
        }
        catch { }
        return lines.FindAll(s => !string.IsNullOrWhiteSpace(s));
    }

    /// <summary>
    /// Uses a parameterized query. A missing row (ExecuteScalar null) or any exception returns def,
    /// so callers cannot tell an absent value from a failed read.
    /// </summary>
    private static string GetSetting(string key, string def)
    {
        try
        {
            using var conn = AppDb.Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT value FROM settings WHERE key=$k";
            cmd.Parameters.AddWithValue("$k", key);
            var v = cmd.ExecuteScalar();
            return v == null ? def : Convert.ToString(v) ?? def;
        }
        catch { return def; }
    }

    /// <summary>
    /// Upsert through SQLite ON CONFLICT, which needs a unique key on settings.key. Every failure
    /// is swallowed, so callers such as Persist get no sign that nothing was saved.
    /// </summary>
    private static void SetSetting(string key, string value)
    {
        try
        {
            using var conn = AppDb.Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "INSERT INTO settings(key,value) VALUES($k,$v) ON CONFLICT(key) DO UPDATE SET value=$v";
            cmd.Parameters.AddWithValue("$k", key);
            cmd.Parameters.AddWithValue("$v", value);
            cmd.ExecuteNonQuery();
        }
        catch { }
    }

    /// <summary>
    /// Accepts only JSON string values. Numbers, booleans, null or a missing property all yield
    /// def.
    /// </summary>
    private static string GetString(JsonElement args, string name, string def)
    {
        return args.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? def : def;
    }

    /// <summary>
    /// Example: true gives true; "True" gives true, since parsing ignores case; "yes" gives false
    /// because the parse fails; 1 gives def. An unparseable string therefore yields false, not def.
    /// </summary>
    private static bool GetBool(JsonElement args, string name, bool def)
    {
        if (!args.TryGetProperty(name, out var v)) return def;
        if (v.ValueKind == JsonValueKind.True) return true;
        if (v.ValueKind == JsonValueKind.False) return false;
        if (v.ValueKind == JsonValueKind.String) return bool.TryParse(v.GetString(), out var b) && b;
        return def;
    }

    /// <summary>
    /// Lowercase property names serve as the JSON keys in the settings row and the response
    /// objects. The initializers fill in missing fields, notably scope "全部" and enabled true.
    /// </summary>
    public class SkillItem
    {
        public string id { get; set; } = "";
        public string name { get; set; } = "";
        public string role { get; set; } = "";
        public string scope { get; set; } = "全部";
        public string content { get; set; } = "";
        public bool enabled { get; set; } = true;
    }
}
