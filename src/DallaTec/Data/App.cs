/*
 * Runs the workbench startup. A named mutex keyed by the brand AgentId, plus an optional
 * environment tag, stops a second instance. Global exception handlers write crash.log. Settings,
 * auto-start, directories, knowledge base repair and the background services start next, each
 * wrapped so that a failure is only logged. The result of WbLicense.Startup decides whether
 * ActivationWindow must be passed first, and ShutdownMode stays at explicit shutdown until
 * MainWindow exists. GateLog and LogCrash write under AppDb.DataDir, or under the executable
 * folder when that is empty.
 */
using System;
using System.IO;
using System.Windows;
using DallaTec.Data;

namespace DallaTec
{
    public partial class App : Application
    {
        // 单实例：同一渠道只允许一份工作台在跑（多份会让几套合成队列抢同一份算力）。
        // 先占先得：占锁失败就当场退出，不做兜底（绝不启动两个实例）。
        private static System.Threading.Mutex _single;

        /// <summary>
        /// A static constructor runs before any instance member, so brand data is ready before
        /// OnStartup reads BrandProvider.Current.
        /// </summary>
        static App()
        {
            BrandProvider.BootstrapForApp();
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            bool first;
            var name = @"DallaTec_SingleInstance_" + DallaTec.Data.BrandProvider.Current.AgentId;
            // 只给自动回归跑用的隔离入口（可选，不设环境变量时行为与之前完全一致）
            var inTag = System.Environment.GetEnvironmentVariable("ZALMETIX_INSTANCE_TAG");
            // For example, a tag of " a1 " makes the name end in "_a1", so a tagged run does not
            // collide with an untagged instance.
            if (!string.IsNullOrWhiteSpace(inTag)) { name = name + "_" + inTag.Trim(); }
            // With initiallyOwned true, the creator holds the mutex; first comes back false when a
            // mutex with this name already exists.
            _single = new System.Threading.Mutex(true, name, out first);
            if (!first)
            {
                GateLog("已有同渠道的工作台实例在运行 → 本次启动直接退出（防止两套合成队列抢同一个算力）；渠道=" + DallaTec.Data.BrandProvider.Current.AgentId);
                // Returning before base.OnStartup means the losing instance sets up no handlers
                // and starts no services.
                Shutdown(0);
                return;
            }
            base.OnStartup(e);

            // 防黑屏：任何没接住的异常都写进 logs/crash.log
            DispatcherUnhandledException += (_, args) =>
            {
                LogCrash("UI线程", args.Exception);
                // Handled = true keeps the application running after a UI-thread exception instead
                // of terminating.
                args.Handled = true;
            };
            AppDomain.CurrentDomain.UnhandledException += (_, args) =>
            {
                // ExceptionObject may not be an Exception; the cast then passes null, and the log
                // entry has empty exception text.
                LogCrash("AppDomain", args.ExceptionObject as Exception);
            };
            System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (_, args) =>
            {
                LogCrash("后台任务", args.Exception);
                // SetObserved keeps the unobserved task exception from escalating any further.
                args.SetObserved();
            };

            // 激活窗口关掉时主窗口还没建出来，默认的 OnLastWindowClose 会直接退出程序 → 先改为显式关机
            ShutdownMode = ShutdownMode.OnExplicitShutdown;

            // 设置库初始化（不阻塞启动）
            try { AppDb.Init(DallaTec.MainWindow.ConfigDir); } catch (Exception ex) { GateLog("设置库初始化失败：" + ex.Message); }

            // 开机自启（默认开）
            try
            {
                // Any stored value other than "0", including the default "1" when the setting is
                // missing, turns auto-start on.
                var autoStart = WorkspaceService.GetSetting("auto_start", "1") != "0";
                AutoStart.Apply(autoStart);
            }
            catch { }

            // 启动时创建各模块必需的目录
            try
            {
                var made = WorkspaceService.EnsureDirs();
                GateLog("目录检查完成（" + made.Length + " 个）");
            }
            catch (Exception ex)
            {
                GateLog("目录初始化失败：" + ex.Message);
            }

            // 知识库自愈（不阻塞启动）
            try
            {
                var fixedNum = KnowledgeGuard.Sanitize();
                if (fixedNum > 0)
                    GateLog("知识库自愈完成：" + fixedNum + " 条快捷回复已改写");
            }
            catch (Exception ex)
            {
                GateLog("知识库自愈失败：" + ex.Message);
            }

            try { FrameworkService.Start(); } catch { }

            // 反调试自检
            try { AntiDebug.Start(); } catch { }

            // —— 授权检查：没通过就弹激活窗口 ——
            var gate = WbLicense.Startup(true);
            GateLog($"code={gate.Code} stage={gate.Stage} user={gate.User} plan={gate.Plan} expire={gate.Expire} reason={gate.Reason}");
            // ShowDialog returns a nullable bool, so both null and false count as not activated.
            if (!gate.Ok)
            {
                var act = new ActivationWindow();
                var want = act.ShowDialog();
                if (want != true)
                {
                    GateLog("用户没激活就关了窗口 → 退出（不建主界面）");
                    // The exit code 3 separates this exit from the duplicate-instance exit, which
                    // uses 0.
                    Shutdown(0x0003);
                    return;
                }
                GateLog("激活窗口通过 → 继续启动");
            }

            // 授权看门狗
            try { LicGate.Start(); } catch (Exception ex) { GateLog("授权看门狗没起来：" + ex.Message); }
            // 断网看门狗
            try { NetGate.Start(); } catch (Exception ex) { GateLog("断网看门狗没起来：" + ex.Message); }
            // 中继补传队列
            try { RelayOutbox.Start(); } catch (Exception ex) { GateLog("中继补传队列没起来：" + ex.Message); }
            // 客户端自动升级
            try { UpdateService.Start(); }
            catch (Exception ex) { GateLog("升级服务没起来：" + ex.Message); }

            var win = new MainWindow();
            MainWindow = win;
            // The mode is switched back only after MainWindow is assigned, so closing the main
            // window ends the process.
            ShutdownMode = ShutdownMode.OnMainWindowClose;  // 主窗关才退出
            win.Show();
        }

        /// <summary>启动日志（logs/gate.log）——窗口/异常都报不出来时的兜底诊断。</summary>
        internal static void GateLog(string text)
        {
            // Every failure here is swallowed, so logging can never throw into startup.
            try
            {
                var root = AppDb.DataDir;
                // GateLog can run before AppDb.Init, for example on the duplicate-instance path,
                // so an empty DataDir falls back to the executable folder.
                if (root.Length == 0) { root = AppContext.BaseDirectory; }
                System.IO.Directory.CreateDirectory(System.IO.Path.Combine(root, "logs"));
                System.IO.File.AppendAllText(
                    System.IO.Path.Combine(root, "logs", "gate.log"),
                    $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {text}{System.Environment.NewLine}");
            }
            catch { }
        }

        /// <summary>异常落盘 logs/crash.log（客户反馈「卡死」时的唯一现场）。超过 8 MB 时转存为 crash.log.1。</summary>
        internal static void LogCrash(string source, Exception ex)
        {
            try
            {
                var root = AppDb.DataDir;
                if (root.Length == 0) { root = AppContext.BaseDirectory; }
                System.IO.Directory.CreateDirectory(System.IO.Path.Combine(root, "logs"));
                var path = System.IO.Path.Combine(root, "logs", "crash.log");
                // A failed rotation is ignored, and the append below is still attempted.
                try
                {
                    var fi = new System.IO.FileInfo(path);
                    // Rotation keeps at most one older file. For example, at 9 MB crash.log
                    // becomes crash.log.1, replacing any earlier .1, and this entry starts a new
                    // crash.log.
                    if (fi.Exists && fi.Length > 8 * 1024 * 1024)
                    {
                        var old = path + ".1";
                        if (System.IO.File.Exists(old)) { System.IO.File.Delete(old); }
                        System.IO.File.Move(path, old);
                    }
                }
                catch { }
                System.IO.File.AppendAllText(
                    path,
                    $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] [{source}] {ex}{System.Environment.NewLine}{System.Environment.NewLine}");
            }
            catch { }
        }

        protected override void OnExit(ExitEventArgs e)
        {
            // 退出时停掉所有本地播放器
            try { StudioServer.StopAllNativePlayers(); } catch { }
            // In an instance that lost the mutex race, the mutex is not owned and ReleaseMutex
            // throws; the catch lets OnExit finish anyway.
            try { _single?.ReleaseMutex(); } catch { }
            try { _single?.Dispose(); } catch { }
            base.OnExit(e);
        }
    }
}
