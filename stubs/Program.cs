// 替身启动入口：
//   dotnet run --project stubs -- --port 18080 [--data DIR]           起全部外部服务替身（只绑 127.0.0.1）
//   dotnet run --project stubs -- --player-port 7101 [--c-state-url URL] [--channel C1]  起原生播放器替身
namespace DallaTec.Stubs;

static class Program
{
    static int Main(string[] args)
    {
        string Arg(string name, string def)
        {
            var i = Array.IndexOf(args, name);
            return i >= 0 && i + 1 < args.Length ? args[i + 1] : def;
        }

        var playerPort = Arg("--player-port", "");
        if (playerPort.Length > 0)
        {
            if (!int.TryParse(playerPort, out var pp) || pp <= 0) { Console.Error.WriteLine("--player-port 要一个端口号"); return 2; }
            var ch = Arg("--channel", "");
            PlayerStandIn.Start(pp, Arg("--c-state-url", ""), ch.Length > 0 ? ch : null);
            Console.WriteLine("播放器替身：http://127.0.0.1:" + pp + "/status");
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }

        if (!int.TryParse(Arg("--port", "18080"), out var port) || port <= 0) { Console.Error.WriteLine("--port 要一个端口号"); return 2; }
        var data = Arg("--data", Path.Combine(Path.GetTempPath(), "dallatec-stubs"));
        using var h = StandIns.Start(port, data);
        Console.WriteLine("替身已启动：http://127.0.0.1:" + port + "  数据目录：" + Path.GetFullPath(data));
        Thread.Sleep(Timeout.Infinite);
        return 0;
    }
}
