using System.Net.Http;

namespace DallaTec.Data;

/// <summary>
/// 算力中转的 HttpClient：每个请求自动带上中转凭据（设置 relay_key）。
/// 节点自己的 X-Node-Key（voice_pool_key）由各调用方自己加，这里不碰。
/// </summary>
public static class RelayHttp
{
    /// <summary>中转凭据请求头名。</summary>
    public const string Header = "X-Relay-Key";

    /// <summary>建一个带中转凭据的 HttpClient；handler 由调用方给时，释放仍归调用方。</summary>
    public static HttpClient Create(TimeSpan timeout, HttpMessageHandler? handler = null)
    {
        // 调用方自带的 handler 不随 client 释放（由调用方自己管）
        var keyHandler = new KeyHandler(handler ?? new HttpClientHandler());
        return new HttpClient(keyHandler, disposeHandler: handler == null) { Timeout = timeout };
    }

    /// <summary>给单个请求补上中转凭据（已带就不覆盖；没配 relay_key 就不加）。</summary>
    public static void Apply(HttpRequestMessage req)
    {
        if (req == null || req.Headers.Contains(Header)) return;
        var key = "";
        try { key = ComputePeers.RelayKey; } catch { }
        if (!string.IsNullOrWhiteSpace(key)) req.Headers.TryAddWithoutValidation(Header, key.Trim());
    }

    // 每个请求发出前调用 Apply
    private sealed class KeyHandler : DelegatingHandler
    {
        public KeyHandler(HttpMessageHandler inner) : base(inner) { }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            Apply(request);
            return base.SendAsync(request, ct);
        }

        protected override HttpResponseMessage Send(HttpRequestMessage request, CancellationToken ct)
        {
            Apply(request);
            return base.Send(request, ct);
        }
    }
}
