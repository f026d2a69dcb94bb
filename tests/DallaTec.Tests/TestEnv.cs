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
            Environment.SetEnvironmentVariable("ZALMETIX_DATA_DIR", DataDir);
            AppDb.Init(DataDir);
            _init = true;
        }
    }

    public static int FreePort()
    {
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
            if (_serverPort != 0) return _serverPort;
            int port = FreePort();
            StudioServer.Start(port);
            var until = DateTime.UtcNow.AddSeconds(10);
            while (DateTime.UtcNow < until)
            {
                try { using var c = new TcpClient(); c.Connect(IPAddress.Loopback, port); break; }
                catch { Thread.Sleep(50); }
            }
            _serverPort = port;
            return port;
        }
    }

    public static string Url(string pathAndQuery) => "http://127.0.0.1:" + Server() + pathAndQuery;

    public static (int status, string body) Get(string pathAndQuery)
    {
        using var r = Http.GetAsync(Url(pathAndQuery)).GetAwaiter().GetResult();
        return ((int)r.StatusCode, r.Content.ReadAsStringAsync().GetAwaiter().GetResult());
    }

    public static (int status, string body) Post(string pathAndQuery, object body)
    {
        string json = body as string ?? JsonSerializer.Serialize(body);
        using var content = new StringContent(json, Encoding.UTF8, "application/json");
        using var r = Http.PostAsync(Url(pathAndQuery), content).GetAwaiter().GetResult();
        return ((int)r.StatusCode, r.Content.ReadAsStringAsync().GetAwaiter().GetResult());
    }

    public static JsonElement Json(string body) => JsonDocument.Parse(body).RootElement.Clone();

    /// <summary>把服务方法返回的匿名对象转成 JSON 读字段。</summary>
    public static JsonElement J(object? o) => JsonSerializer.SerializeToElement(o);
}
