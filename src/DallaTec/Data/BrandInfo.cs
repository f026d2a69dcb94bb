/*
 * Holds the install package's brand and channel identity with built-in defaults, which
 * BrandProvider overrides from brand.json; init-only properties keep it fixed once built.
 */
namespace DallaTec.Data;

/// <summary>本安装包的品牌 / 渠道身份（与店铺设置 brand_name 等无关）。</summary>
public sealed class BrandInfo
{
    /// <summary>渠道代理编号：单实例锁按它区分。</summary>
    public string AgentId { get; init; } = "dallatec";
    public string BrandName { get; init; } = "DallaTec";
    public string AppName { get; init; } = "DallaTec 工作台";
    public string Product { get; init; } = "workbench";
    public string Company { get; init; } = "";
    public string PrimaryColor { get; init; } = "#2f6bff";
    /// <summary>签证渠道绑定；空 = 不绑渠道。</summary>
    public string Channel { get; init; } = "";
    /// <summary>授权验签公钥：恒为空，WbVisa 用它内置的公钥。任何品牌文件都不能改它。</summary>
    public string LicensePublicKey => "";
}
