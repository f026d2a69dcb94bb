// 替身：授权云 /api/wb/*（注册、登录、激活、续签）和机构后台 /api/org/*（机构账号登录、产品、话术包）。
// 一律拒绝：替身没有签发授权的私钥，也不放行任何登录 —— 授权检查照常生效。
namespace DallaTec.Stubs;

/// <summary>
/// Answers every license-cloud request with ok=false and code "disabled", and every org-backend
/// request with code 401.
/// </summary>
static class Licence
{
    /// <summary>授权云：每个动作都回 ok=false；code 用字符串，续签时不会被当成 401/402/403 去清本机凭据。</summary>
    public static Resp Wb(Req r)
    {
        var action = r.Path["/api/wb/".Length..].Trim('/');
        var who = r.S("username");
        var what = action switch
        {
            "register" => "注册",
            "login" => "登录",
            "activate" => "激活",
            "refresh" => "续签",
            _ => action.Length == 0 ? "请求" : action
        };
        return Resp.Json(new
        {
            ok = false,
            code = "disabled",
            error = "授权服务替身不签发授权：" + what + "被拒绝" + (who.Length > 0 ? "（账号 " + who + "）" : ""),
            action
        });
    }

    /// <summary>机构后台：登录回 401；没有登录就拿不到产品和话术包。</summary>
    public static Resp Org(Req r)
    {
        var action = r.Path["/api/org/".Length..].Trim('/');
        if (action == "login")
        {
            var acc = r.S("account");
            return Resp.Json(new { code = 401, msg = "机构后台替身不开放登录" + (acc.Length > 0 ? "：" + acc : ""), data = (object?)null });
        }
        var bearer = r.H("Authorization");
        return Resp.Json(new
        {
            code = 401,
            msg = bearer.Length > 0 ? "令牌无效（替身没有签发过任何令牌）" : "未登录",
            data = (object?)null
        });
    }
}
