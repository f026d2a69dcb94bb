using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using DallaTec.Data;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DallaTec.Tests;

// 测试公用：一个进程一份数据目录，一个工作台服务，全部只走 127.0.0.1
public static class TestEnv
{
    /// <summary>
    /// Monitor locks are re-entrant, so Init, Server and Stubs can call each other while holding
    /// Gate.
    /// </summary>
    static readonly object Gate = new();
    static bool _init;
    static int _serverPort;
    public static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    public static string DataDir { get; private set; } = "";

    public static void Init()
    {
        lock (Gate)
        {
            if (_init) return;
            DataDir = Path.Combine(Path.GetTempPath(), "dallatec-test-" + Guid.NewGuid().ToString("N")[..8]);
            Directory.CreateDirectory(DataDir);
            // The environment variable is set before AppDb.Init, so code reading the data
            // directory from the environment finds the same folder.
            Environment.SetEnvironmentVariable("ZALMETIX_DATA_DIR", DataDir);
            AppDb.Init(DataDir);
            // _init is set before Stubs() runs. When Stubs calls Init again inside the lock, it
            // returns at once instead of looping.
            _init = true;
            Stubs();   // 任何测试一开始，对外的地址就都指到本机替身
        }
    }

    public static int FreePort()
    {
        // Port 0 makes the OS pick a free loopback port. The listener is stopped right away, and
        // only the number is returned.
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int p = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return p;
    }

    /// <summary>按程序的方式启动 StudioServer（只启动一次），返回端口。</summary>
    public static int Server()
    {
        Init();
        lock (Gate)
        {
            // Later calls return the port already stored, whichever thread calls.
            if (_serverPort != 0) return _serverPort;
            Stubs();   // 服务起来后连外面的（算力中转探测等）都先指到替身
            int port = FreePort();
            StudioServer.Start(port);
            var until = DateTime.UtcNow.AddSeconds(10);
            // Tries a TCP connect every 50 ms for up to 10 s, until the server accepts
            // connections. The port is stored either way.
            while (DateTime.UtcNow < until)
            {
                try { using var c = new TcpClient(); c.Connect(IPAddress.Loopback, port); break; }
                catch { Thread.Sleep(50); }
            }
            _serverPort = port;
            return port;
        }
    }

    static IDisposable? _stubs;
    static string _stubBase = "";

    /// <summary>替身的数据目录（音色池 voices/、样片 samples/、NAS 包 nas/ …）。</summary>
    public static string StubsDir => Path.Combine(DataDir, "stand-ins");

    /// <summary>
    /// 在 127.0.0.1 的空闲端口上起全部外部服务替身（只起一次），把程序所有对外的设置 / 环境变量指过去，返回替身基址。
    /// 不开总部调试：TTS 走「中转地址」设置，客户版的 ApplyEngine 把引擎指到替身。
    /// </summary>
    public static string Stubs()
    {
        Init();
        lock (Gate)
        {
            if (_stubBase.Length > 0) return _stubBase;
            int port = FreePort();
            _stubs = global::DallaTec.Stubs.StandIns.Start(port, StubsDir);
            var b = "http://127.0.0.1:" + port;
            var relay = b + "/api/compute/relay";
            foreach (var (k, v) in new[]
            {
                ("wb_cloud_server", b), ("wb_fallback_server", b), ("org_base", b),
                ("deepseek_base_url", b), ("deepseek_api_key", "stand-in-key"),
                ("compute_relay_base", relay), ("tts_relay_base", relay), ("voice_pool_relay", relay),
                ("qa_relay_base", relay), ("qa_node_url", relay), ("script_relay_base", relay),
                ("nas_base_url", b), ("framework_url", b + "/framework/live_framework.json"), ("netgate_hub_url", b + "/"),
            })
                WorkspaceService.SetSetting(k, v);
            Environment.SetEnvironmentVariable("ZALMETIX_ORG_BASE", b);
            Environment.SetEnvironmentVariable("ZALMETIX_NAS_BASE", b);
            // 更新源报的就是正在跑的版本 → 没有更新
            var ver = typeof(UpdateService).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";
            // The update URL reports the running assembly's three-part version as current, so the
            // update check finds nothing newer.
            Environment.SetEnvironmentVariable("ZALMETIX_UPDATE_URL", b + "/update/workbench.json?current=" + ver);
            ComputePeers.ApplyEngine();
            _stubBase = b;
            return b;
        }
    }

    /// <summary>
    /// Each call goes through Server(), so the server is started on first use.
    /// </summary>
    public static string Url(string pathAndQuery) => "http://127.0.0.1:" + Server() + pathAndQuery;

    public static (int status, string body) Get(string pathAndQuery)
    {
        using var r = Http.GetAsync(Url(pathAndQuery)).GetAwaiter().GetResult();
        return ((int)r.StatusCode, r.Content.ReadAsStringAsync().GetAwaiter().GetResult());
    }

    public static (int status, string body) Post(string pathAndQuery, object body)
    {
        // A string body is sent as it is. Any other object is serialised to JSON first.
        string json = body as string ?? JsonSerializer.Serialize(body);
        using var content = new StringContent(json, Encoding.UTF8, "application/json");
        using var r = Http.PostAsync(Url(pathAndQuery), content).GetAwaiter().GetResult();
        return ((int)r.StatusCode, r.Content.ReadAsStringAsync().GetAwaiter().GetResult());
    }

    /// <summary>
    /// Clone copies the root out of the JsonDocument, so the element stays readable after the
    /// document is collected.
    /// </summary>
    public static JsonElement Json(string body) => JsonDocument.Parse(body).RootElement.Clone();

    /// <summary>把服务方法返回的匿名对象转成 JSON 读字段。</summary>
    public static JsonElement J(object? o) => JsonSerializer.SerializeToElement(o);
}
