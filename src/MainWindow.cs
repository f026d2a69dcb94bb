/*
 * Hosts the desktop window. At load it restores the window's geometry, starts the background
 * services and the local studio server, and then builds a WebView2 browser that shows a local web
 * UI served from virtual host names. The page sends JSON messages; "invoke" messages are routed to
 * DataService by method name, some on the thread pool, and each result is posted back tagged with
 * the caller's id. WebView2 failures go through layered recovery: one reset of the browser data
 * folder with login-state backup and restore, an offer to install the runtime, rebuilds triggered
 * by crashes or a 15-second watchdog, and a 10-second retry loop behind a plain text fallback
 * panel. The volatile flags _wv2Healing and _wv2RetryLoop keep these rebuild paths from running
 * twice at once, and a successful init resets the counters that limit them.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Runtime.InteropServices;
using System.Windows.Interop;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using DallaTec.Data;

namespace DallaTec {
    public partial class MainWindow : Window {
        // 界面文件目录：程序目录下的 ui
        private static readonly string UiDir =
            Path.Combine(AppContext.BaseDirectory, "ui");

        // 用户数据目录：默认 %LOCALAPPDATA%\YuanyiWorkbench；
        // 设置 ZALMETIX_DATA_DIR 时改用该目录统一存放数据。
        internal static readonly string ConfigDir = ResolveConfigDir();
        /// <summary>
        /// Holds the last window geometry as JSON. It is declared after ConfigDir because static
        /// initialisers run in textual order, so ConfigDir is already set when this path is built.
        /// </summary>
        private static readonly string ConfigFile = Path.Combine(ConfigDir, "window.json");

        /// <summary>
        /// A non-blank environment variable wins and is made absolute with Path.GetFullPath, so a
        /// relative value resolves against the current directory. A blank or whitespace-only value
        /// counts as unset, and the folder then becomes LocalApplicationData\DallaTec.
        /// </summary>
        private static string ResolveConfigDir() {
            var env = Environment.GetEnvironmentVariable("ZALMETIX_DATA_DIR");
            if (!string.IsNullOrWhiteSpace(env))
                return Path.GetFullPath(env);
            var appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            return Path.Combine(appData, "DallaTec");
        }

        // WebView2 虚拟主机名
        private const string HostName = "appassets";

        /// <summary>
        /// One DataService instance serves every invoke from the page, both the synchronous calls
        /// on the UI thread and the background calls run through Task.Run.
        /// </summary>
        private readonly DataService _dataService = new DataService();

        /// <summary>
        /// This is 0 while the one-time data-folder reset is still unused in the current init
        /// cycle, and 1 once it has been spent. The rebuild paths set it back to 0.
        /// </summary>
        private int _wv2InitRetry;
        /// <summary>
        /// Set while ReinitWebViewAsync runs, so crash events and watchdog ticks that arrive during
        /// a rebuild return at once instead of starting a second one.
        /// </summary>
        private volatile bool _wv2Healing;
        /// <summary>
        /// Created only once, by StartWebViewWatchdog; later successful inits find it non-null and
        /// reuse it.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer? _wv2Watch;
        /// <summary>
        /// Time of the last successful browser init. MinValue means there has been none yet, or the
        /// watchdog has already fired since then.
        /// </summary>
        private DateTime _wv2OkAt = DateTime.MinValue;

        public MainWindow() {
            InitializeComponent();
            // SourceInitialized is the first point where the native window handle exists, so the
            // handle lookup in SetDarkTitleBar returns a non-zero value here.
            SourceInitialized += (_, _) => SetDarkTitleBar();
            // Startup order matters here. Geometry is restored first, AppDb gets the data folder
            // before any setting is read below, and StudioServer starts before the browser,
            // because the injected page script embeds StudioServer.Port.
            Loaded += async (_, _) =>
            {
                RestoreWindowState();
                AppDb.Init(ConfigDir);
                // Auto start is on unless the stored value is exactly "0"; a missing setting
                // defaults to "1". Any exception is ignored.
                try { AutoStart.Apply(WorkspaceService.GetSetting("auto_start", "1") != "0"); } catch { }
                LogService.Info($"工作台启动 · {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
                var envPort = Environment.GetEnvironmentVariable("ZALMETIX_STUDIO_PORT");
                if (string.IsNullOrWhiteSpace(envPort))
                    envPort = WorkspaceService.GetSetting("studio_port", 8899.ToString());
                // The environment variable takes priority over the stored studio_port setting. A
                // non-numeric value falls back to 8899; for example, "abc" gives 8899 and "9000"
                // gives 9000.
                StudioServer.Start(int.TryParse(envPort, out var _sp) ? _sp : 8899);
                try { WarmPackCache.QueuePrewarm(); } catch { }
                // These Init calls are not wrapped in try blocks, so a throw here ends the rest of
                // this handler, including the browser setup at the end.
                CloneService.Init();
                VoiceMix.Init();
                ConsoleService.Init();
                RhythmService.Init();
                PlayerService.Init();
                BackupService.Init();
                AnnounceService.Init();
                ActiveDanmuService.Init();
                // 预启动播放器
                try { WarmStartPlayer(); } catch { }
                // ZALMETIX_AUTOFILL=每分类条数：启动 6 秒后自动批量生成音源，不阻塞 UI
                var autoFill = Environment.GetEnvironmentVariable("ZALMETIX_AUTOFILL");
                if (!string.IsNullOrWhiteSpace(autoFill)) {
                    // TryParse writes 0 when it fails, which then becomes 15. For example, "abc"
                    // gives 0 and then 15, "-3" gives 15, and " 20 " gives 20.
                    int _per = 15; int.TryParse(autoFill.Trim(), out _per); if (_per <= 0) _per = 15;
                    LogService.Info($"ZALMETIX_AUTOFILL={autoFill} ⇒ 开机自动一键灌满（每分类 {_per} 条）");
                    // Runs on the thread pool after 6 seconds, so the window keeps responding.
                    // Start errors are logged rather than thrown.
                    Task.Run(async () => { await Task.Delay(6000); try { TtsBatch.StartAll("主播", _per, false, false); } catch (Exception ex) { LogService.Error("自动灌满启动失败：" + ex.Message); } });
                }
                // The browser is built last. Its failures are handled inside InitWebViewAsync and
                // do not escape to this handler.
                await InitWebViewAsync();
            };
            // Closing is the only place the geometry is saved, so a crash keeps the previous file.
            Closing += (_, _) => SaveWindowState();
        }

        // 开台预热播放器
        private void WarmStartPlayer() {
            // Pre-starting is skipped when the environment flag is exactly "1", when the setting
            // is "0", or when the virtual screen equals the primary screen at origin 0,0. That
            // last case means there is only one screen, and there the warm start would cover the
            // workbench.
            if (Environment.GetEnvironmentVariable("ZALMETIX_NO_WARM_PLAYER") == "1") return;
            if (WorkspaceService.GetSetting("player_auto_start", "1") == "0") return;
            // 单屏机器不预启：只在存在副屏的机器上预热
            if (SystemParameters.VirtualScreenWidth == SystemParameters.PrimaryScreenWidth
                && SystemParameters.VirtualScreenHeight == SystemParameters.PrimaryScreenHeight
                && SystemParameters.VirtualScreenLeft == 0
                && SystemParameters.VirtualScreenTop == 0) {
                LogService.Info("[播放器] 单屏机器不预启（避免盖住工作台）；拖素材只登记、不启动，出画面时人工点「启动播放器」");
                return;
            }
            // Waits 6 seconds off the UI thread, then reads the setting again, because it may have
            // been switched off during the wait.
            Task.Run(async () => {
                await Task.Delay(6000);   // 让出 UI；StudioServer 起来再点火
                try {
                    // 延时期间设置可能已被关闭，再检查一次
                    if (WorkspaceService.GetSetting("player_auto_start", "1") == "0") return;
                    // AutoStartFirstPlayer returns a status text, which is logged. Exceptions are
                    // only logged as warnings.
                    var msg = StudioServer.AutoStartFirstPlayer(); LogService.Info("[播放器] 开台预热：" + msg);
                }
                catch (Exception ex) { LogService.Warn("[播放器] 开台预热失败：" + ex.Message); }
            });
        }

        // ========== WebView2 初始化 ==========
        private async Task InitWebViewAsync() {
            // Builds the environment and the control, wires every handler to this specific core,
            // and then navigates. Any exception lands in the catch below; a failure only partly
            // through setup can leave some handlers already attached.
            try {
                // 设置 ZALMETIX_CDP_PORT 时额外开启 --remote-debugging-port
                string addlArgs = "--allow-running-insecure-content --enable-gpu-rasterization --enable-zero-copy";
                // When a debug port is set it is appended unchecked to the browser arguments, for
                // example " --remote-debugging-port=9222".
                var cdpPort = Environment.GetEnvironmentVariable("ZALMETIX_CDP_PORT");
                if (!string.IsNullOrWhiteSpace(cdpPort))
                    addlArgs += $" --remote-debugging-port={cdpPort}";
                // The profile lives in ConfigDir\WebView2Data. This is the folder that
                // ResetWebView2DataDir renames away and that RestoreWebView2Keep refills.
                var env = await CoreWebView2Environment.CreateAsync(
                    userDataFolder: Path.Combine(ConfigDir, "WebView2Data"),
                    options: new CoreWebView2EnvironmentOptions {
                        AdditionalBrowserArguments = addlArgs
                    });
                // A missing runtime or a locked profile usually throws here, which sends control
                // to the one-time reset in the catch.
                await WebView.EnsureCoreWebView2Async(env);

                var core = WebView.CoreWebView2;

                // 固定缩放为 1.0
                try {
                    // Zoom controls and pinch zoom are off and the factor is pinned at 1.0, so the
                    // page layout is always rendered unscaled.
                    core.Settings.IsZoomControlEnabled = false;
                    core.Settings.IsPinchZoomEnabled = false;
                    WebView.ZoomFactor = 1.0;
                } catch { }

                // WebView2 进程异常时自动重建
                try {
                    // Both branches rebuild the browser and differ only in the logged reason.
                    // ReinitWebViewAsync drops the call if a rebuild is already running.
                    core.ProcessFailed += (s, e) => {
                        try { LogService.Error("WebView2 进程异常：" + e.ProcessFailedKind); } catch { }
                        if (e.ProcessFailedKind == CoreWebView2ProcessFailedKind.BrowserProcessExited) {
                            _ = ReinitWebViewAsync("浏览器进程退出");
                        } else {
                            _ = ReinitWebViewAsync("渲染进程异常（" + e.ProcessFailedKind + "）");
                        }
                    };
                } catch (Exception pfEx) { try { LogService.Warn("挂 ProcessFailed 失败：" + pfEx.Message); } catch { } }
                // 初始化成功：复位重试计数并启动白屏看门狗
                _wv2OkAt = DateTime.Now;
                // Reaching this point counts as success, so the cap on crash rebuilds starts over
                // and the watchdog gets a fresh 40-second grace period measured from _wv2OkAt.
                _wv2RebuildTries = 0;
                StartWebViewWatchdog();

                // 映射页面资源目录
                try {
                    // Each mapping has its own try, so one failed mapping does not stop the
                    // others. Only appaudio uses Allow; the other hosts use DenyCors.
                    core.SetVirtualHostNameToFolderMapping(HostName, UiDir,
                        CoreWebView2HostResourceAccessKind.DenyCors);
                } catch { }

                // 映射音源目录
                Directory.CreateDirectory(Path.Combine(ConfigDir, "audio"));
                // The audio folder is created first and outside any try, so a failure to create it
                // goes to the outer catch and counts as an init failure.
                try {
                    core.SetVirtualHostNameToFolderMapping("appaudio",
                        Path.Combine(ConfigDir, "audio"),
                        CoreWebView2HostResourceAccessKind.Allow);
                } catch { }

                // 映射音色认证音频目录
                try {
                    core.SetVirtualHostNameToFolderMapping("appclone",
                        CloneService.SamplesDir,
                        CoreWebView2HostResourceAccessKind.DenyCors);
                } catch { }
                // 映射播放器素材目录
                try { Directory.CreateDirectory(PlayerService.Root); } catch { }
                try {
                    core.SetVirtualHostNameToFolderMapping("appmedia",
                        PlayerService.Root,
                        CoreWebView2HostResourceAccessKind.DenyCors);
                } catch { }

                // 拦截 appaudio 请求，显式加上 Access-Control-Allow-Origin: *，
                // 让前端能跨域读取音频数据。
                core.AddWebResourceRequestedFilter(
                    "https://appaudio/*", CoreWebView2WebResourceContext.Fetch);
                core.WebResourceRequested += async (s, e) => {
                    var def = e.GetDeferral();
                    try {
                        var reqUri = (e.Request.Uri ?? "").Replace("https://appaudio/", "").Replace('/', '\\');
                        var audioRoot = Path.GetFullPath(Path.Combine(ConfigDir, "audio"));
                        var file = Path.GetFullPath(Path.Combine(audioRoot, Uri.UnescapeDataString(reqUri)));
                        // After GetFullPath, a path containing ".." that climbs out of the audio
                        // root no longer starts with root plus separator. In that case no response
                        // is set and the request is left to the default handling.
                        if (!file.StartsWith(audioRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                            return; // 越界请求放行由虚拟主机映射兜底
                        if (File.Exists(file)) {
                            byte[] bytes = await File.ReadAllBytesAsync(file);
                            // The content type comes from the lowercased extension. Any extension
                            // not listed, including none, is sent as audio/wav.
                            string ct = Path.GetExtension(file).ToLowerInvariant() switch {
                                ".mp3" => "audio/mpeg", ".m4a" => "audio/mp4",
                                ".flac" => "audio/flac", ".ogg" => "audio/ogg", _ => "audio/wav"
                            };
                            var hdrs = "Content-Type: " + ct + "\r\nAccess-Control-Allow-Origin: *\r\n" +
                                       "Access-Control-Allow-Methods: GET\r\n";
                            var resp = core.Environment.CreateWebResourceResponse(
                                new MemoryStream(bytes), 200, "OK", hdrs);
                            e.Response = resp;
                        }
                        else {
                            // Missing files still carry the CORS header, so the page's fetch sees
                            // a 404 status rather than a CORS error.
                            e.Response = core.Environment.CreateWebResourceResponse(null, 404, "Not Found",
                                "Access-Control-Allow-Origin: *\r\n");
                        }
                    } catch { // 任何报错都别让请求 hang 死
                    } finally { def.Complete(); }
                };

                // 素材根目录变更后，刷新 appmedia 虚拟映射
                PlayerService.RootChanged += () => {
                    // Runs on the UI thread, because the core may only be used there. The old
                    // mapping is cleared before the new root is set, so the host name points at
                    // the new folder.
                    Dispatcher.Invoke(() => {
                        try {
                            core.ClearVirtualHostNameToFolderMapping("appmedia");
                            core.SetVirtualHostNameToFolderMapping("appmedia", PlayerService.Root,
                                CoreWebView2HostResourceAccessKind.DenyCors);
                        } catch { }
                    });
                };

                // 禁用默认右键菜单
                core.Settings.AreDefaultContextMenusEnabled = false;
                // The status bar is hidden, and developer tools stay available even though the
                // default context menu is off.
                core.Settings.IsStatusBarEnabled = false;
                core.Settings.AreDevToolsEnabled = true;

                // JS → C# 消息
                core.WebMessageReceived += (s, e) => OnWebMessage(e);

                // 授权通知推送到前端
                LicenseService.Notify = (text, type) => Dispatcher.Invoke(() => {
                    // Notify is assigned, not added to, so after a rebuild only the newest core
                    // receives notices. Dispatcher.Invoke lets the service call it from any
                    // thread.
                    try {
                        core.PostWebMessageAsJson(JsonSerializer.Serialize(
                            new { action = "notify", type, text }));
                    } catch { }
                });

                // 页面加载完成后记录诊断信息
                core.NavigationCompleted += async (_, args) => {
                    // Only successful navigations are logged. Each appends one line to boot.log
                    // with a sortable timestamp and the page title, the count of .nav-item
                    // elements and window.__catState, or "none" if that is unset.
                    if (!args.IsSuccess) return;
                    try {
                        var diag = await core.ExecuteScriptAsync(
                            "(function(){return JSON.stringify({title:document.title,modules:document.querySelectorAll('.nav-item').length,catState:window.__catState||'none'});})()");
                        File.AppendAllText(Path.Combine(ConfigDir, "boot.log"),
                            DateTime.Now.ToString("s") + " " + diag + Environment.NewLine);
                    } catch { }
                };

                // 向前端暴露环境标志
                await core.AddScriptToExecuteOnDocumentCreatedAsync(
                    "window.__ZALMETIX_DESKTOP__=true;" +
                    "window.__ZALMETIX_STUDIO_PORT__=" + StudioServer.Port + ";" +
                    "window.zalmetixPost=function(m){window.chrome.webview.postMessage(JSON.stringify(m));};" +
                    "window.__WEBVIEW_READY__=!!(window.chrome&&window.chrome.webview);");

                // Set only after the document-created script has been registered and awaited, so
                // the flags and zalmetixPost already exist when index.html first runs.
                WebView.Source = new Uri($"https://{HostName}/index.html");
            } catch (Exception ex) {
                // 首次失败：重置浏览器数据目录后重试一次，仍失败再走运行时检查
                if (_wv2InitRetry == 0) {
                    // First failure in this cycle: the profile is moved aside, the saved login
                    // files are copied into a fresh profile, and init runs once more.
                    _wv2InitRetry = 1;
                    try { LogService.Warn("WebView2 初始化失败 0x" + ex.HResult.ToString("X8") +
                        "，重置浏览器数据目录后自动重试…"); } catch {}
                    ResetWebView2DataDir();
                    RestoreWebView2Keep(); // 还原登录态
                    // The nested call handles its own exceptions. Since _wv2InitRetry is now 1, a
                    // second failure goes straight to HandleWebView2FailureAsync inside that call.
                    try { await InitWebViewAsync(); return; }
                    catch (Exception ex2) { await HandleWebView2FailureAsync(ex2); return; }
                }
                await HandleWebView2FailureAsync(ex);
            }
        }

        // WebView2 登录态备份目录
        private static string WebView2KeepDir =>
            Path.Combine(ConfigDir, "WebView2Keep");

        /// <summary>
        /// Copies files recursively with overwrite. A file or subfolder that fails is skipped, and
        /// if the destination cannot be created the call returns without copying anything.
        /// </summary>
        private static void CopyDirDeep(string src, string dst) {
            try { Directory.CreateDirectory(dst); } catch { return; }
            try { foreach (var f in Directory.GetFiles(src)) { try { File.Copy(f, Path.Combine(dst, Path.GetFileName(f)), true); } catch { } } } catch { }
            try { foreach (var d in Directory.GetDirectories(src)) CopyDirDeep(d, Path.Combine(dst, Path.GetFileName(d))); } catch { }
        }

        // 重置数据目录前备份登录态（Local Storage + Cookies）
        private static void KeepWebView2LoginState(string dir) {
            // Deletes the previous backup first, so the backup reflects only the profile being
            // retired. It keeps the Local Storage folder and the Network\Cookies file from the
            // EBWebView\Default profile.
            try {
                var keep = WebView2KeepDir;
                try { if (Directory.Exists(keep)) Directory.Delete(keep, true); } catch { }
                var defDir = Path.Combine(dir, "EBWebView", "Default");
                var ls = Path.Combine(defDir, "Local Storage");
                if (Directory.Exists(ls)) CopyDirDeep(ls, Path.Combine(keep, "Local Storage"));
                var ck = Path.Combine(Path.Combine(defDir, "Network"), "Cookies");
                if (File.Exists(ck)) {
                    Directory.CreateDirectory(Path.Combine(keep, "Network"));
                    File.Copy(ck, Path.Combine(keep, "Network", "Cookies"), true);
                }
                try { LogService.Info("WebView2 登录态已备份 → " + keep); } catch { }
            } catch (Exception ex) { try { LogService.Warn("备份 WebView2 登录态失败：" + ex.Message); } catch { } }
        }

        /// <summary>
        /// Runs before the environment is recreated. This way the new, empty profile already
        /// contains the saved Local Storage and Cookies when WebView2 opens it. Nothing happens if
        /// no backup exists.
        /// </summary>
        private static void RestoreWebView2Keep() {
            try {
                var keep = WebView2KeepDir;
                if (!Directory.Exists(keep)) return;
                var defDir = Path.Combine(ConfigDir, "WebView2Data", "EBWebView", "Default");
                Directory.CreateDirectory(defDir);
                var ls = Path.Combine(keep, "Local Storage");
                if (Directory.Exists(ls)) CopyDirDeep(ls, Path.Combine(defDir, "Local Storage"));
                var ck = Path.Combine(keep, "Network", "Cookies");
                if (File.Exists(ck)) {
                    Directory.CreateDirectory(Path.Combine(defDir, "Network"));
                    File.Copy(ck, Path.Combine(defDir, "Network", "Cookies"), true);
                }
                try { LogService.Info("WebView2 登录态已恢复"); } catch { }
            } catch (Exception ex) { try { LogService.Warn("恢复 WebView2 登录态失败：" + ex.Message); } catch { } }
        }

        // 重置 WebView2 数据目录：先备份登录态，再把旧目录改名移走
        private static void ResetWebView2DataDir() {
            // Returns early if no profile exists. Otherwise the login state is backed up and the
            // folder is renamed with a yyyyMMdd_HHmmss suffix taken from local time, so each reset
            // leaves its own separately named folder.
            try {
                var dir = Path.Combine(ConfigDir, "WebView2Data");
                if (!Directory.Exists(dir)) return;
                KeepWebView2LoginState(dir); // 先保留登录态再移走
                var bad = dir + "_bad_" + DateTime.Now.ToString("yyyyMMdd_HHmmss");
                // A failed rename, such as one blocked by a file still held open, is retried once
                // after a 2-second sleep. A second failure reaches the outer catch and is only
                // logged.
                try { Directory.Move(dir, bad); }
                catch { System.Threading.Thread.Sleep(2000); Directory.Move(dir, bad); }
                try { LogService.Info("已重置 WebView2 数据目录 → " + bad); } catch { }
            } catch (Exception ex) {
                try { LogService.Warn("重置 WebView2 数据目录失败：" + ex.Message); } catch { }
            }
        }

        /// <summary>
        /// If the runtime is registered, the failure is treated as UI-only and the fallback is
        /// shown. If it is not, the user is asked to install it. Declining, failing to get an
        /// installer, failing to start it, or a runtime still missing afterwards each shows a
        /// message and closes the window.
        /// </summary>
        private async Task HandleWebView2FailureAsync(Exception ex) {
            // WebView2 运行时缺失 → 提示安装而不是直接崩溃
            try { LogService.Error("WebView2初始化失败 0x" + ex.HResult.ToString("X8") + " " + ex.Message); } catch { }
            if (!IsWebView2RuntimeInstalled()) {
                var setupExe = Path.Combine(System.AppContext.BaseDirectory, "WebView2Setup.exe");
                var r = MessageBox.Show(
                    "未检测到 WebView2 运行时（界面渲染必需组件，正常系统自带）。\r\n\r\n" +
                    (File.Exists(setupExe)
                        ? "是否立即安装随包携带的 WebView2 运行时？安装完成后会自动重试启动。"
                        : "是否立即联网下载并安装 WebView2 运行时？安装完成后会自动重试启动。"),
                    "示例直播助手", MessageBoxButton.YesNo, MessageBoxImage.Warning);
                if (r != MessageBoxResult.Yes) { Close(); return; }
                string? installer = null;
                try {
                    // 优先用随包携带的安装器，缺失时联网下载
                    installer = File.Exists(setupExe) ? setupExe : await DownloadWebView2SetupAsync();
                } catch { installer = null; }
                if (installer == null) {
                    MessageBox.Show("获取 WebView2 运行时失败，请联网后重试，或手动安装：\r\nhttps://developer.microsoft.com/microsoft-edge/webview2/",
                        "示例直播助手", MessageBoxButton.OK, MessageBoxImage.Error);
                    Close(); return;
                }
                try {
                    // runas：WebView2 运行时需要提权安装
                    var psi = new System.Diagnostics.ProcessStartInfo(installer)
                    { UseShellExecute = true, Verb = "runas" };
                    // Runs the installer with elevation through the shell and blocks until it
                    // exits. If the elevation prompt is declined, Process.Start throws and the
                    // catch closes the window.
                    var p = System.Diagnostics.Process.Start(psi);
                    if (p != null) p.WaitForExit();
                } catch (Exception ie) {
                    MessageBox.Show("启动 WebView2 安装程序失败：" + ie.Message,
                        "示例直播助手", MessageBoxButton.OK, MessageBoxImage.Error);
                    Close(); return;
                }
                if (!IsWebView2RuntimeInstalled()) {
                    MessageBox.Show("安装似乎未完成，请检查网络后重新打开软件，或手动安装：\r\nhttps://developer.microsoft.com/microsoft-edge/webview2/",
                        "示例直播助手", MessageBoxButton.OK, MessageBoxImage.Warning);
                    Close(); return;
                }
                // 安装后重试启动一次
                try { await InitWebViewAsync(); }
                catch (Exception ie2) {
                    // InitWebViewAsync catches its own errors, so this catch is reached only by
                    // exceptions that escape its failure handling.
                    try { LogService.Error("重试WebView2仍失败 0x" + ie2.HResult.ToString("X8") + " " + ie2.Message); } catch { }
                    ShowFatalWebView2(ie2);
                }
            } else {
                ShowFatalWebView2(ex);
            }
        }

        // 仅界面侧失败时降级：显示提示、服务继续运行，并在后台定时重试
        private void ShowFatalWebView2(Exception ex) {
            // The studio server and services keep running. Only the window content is replaced by
            // the text panel while the retry loop tries to bring the browser back.
            try { LogService.Error("界面渲染组件初始化失败（服务继续运行，手机不受影响）：0x" +
                ex.HResult.ToString("X8") + " " + ex.Message); } catch { }
            ShowUiFallback(ex);
            // Not awaited. If a loop is already running, this call returns at once because of
            // _wv2RetryLoop.
            RetryWebViewLoopAsync();
        }

        /// <summary>
        /// Checks the same EdgeUpdate client key under the WOW6432Node path and the native path in
        /// HKLM. A non-blank "pv" value in either counts as installed, and any registry error
        /// counts as not installed.
        /// </summary>
        private static bool IsWebView2RuntimeInstalled() {
            try {
                var keys = new[] {
                    @"SOFTWARE\WOW6432Node\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}",
                    @"SOFTWARE\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}"
                };
                foreach (var k in keys) {
                    using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(k);
                    if (key != null) {
                        var pv = key.GetValue("pv")?.ToString();
                        if (!string.IsNullOrWhiteSpace(pv)) return true;
                    }
                }
            } catch { }
            return false;
        }

        /// <summary>
        /// Downloads the installer bytes into ConfigDir\WebView2Setup.exe. It returns that path
        /// only if the file exists afterwards, and null on any exception.
        /// </summary>
        private static async Task<string?> DownloadWebView2SetupAsync() {
            try {
                var target = Path.Combine(ConfigDir, "WebView2Setup.exe");
                using (var hc = new System.Net.Http.HttpClient()) {
                    // 官方 Evergreen 引导安装器
                    var data = await hc.GetByteArrayAsync("https://go.microsoft.com/fwlink/p/?LinkId=2124703");
                    await File.WriteAllBytesAsync(target, data);
                    return File.Exists(target) ? target : null;
                }
            } catch { return null; }
        }

        // 耗时的调用（发声/AI 大模型等）放到后台线程执行，不阻塞消息分发
        private static bool IsAsyncInvoke(string? method) {
            // Names listed here run on the thread pool; every other name, and null, runs
            // synchronously on the UI thread inside the message handler.
            return method switch {
                "TtsGenDrafts" or "MatGenScript" or "AnnounceOnce"
                or "TrainWeights" or "ProductPoolGenerate" or "AiTest" or "QaMiss"
                or "WorkspaceAiReply" or "VoicePoolPreview" or "MatGenLongSeg" or "DanmuLearnNow"
                or "CastPushChain" or "LiveReplyOnce"
                or "VoicePoolList" or "TrainActivate" or "MatSynthAttach"
                or "VoicePoolFetch" or "MatAutoBind" or "CloneDetect" or "TrainUpload" or "TrainStatus" or "TrainCancel"
                or "CastScan" or "CastPush" or "QaUpsert" or "OnlineOnce" or "QaMissDone"
                or "TrainNodes" or "TrainState" or "TrainStart"
                or "StudioSpeakText" or "VoiceMixPreview" or "StudioPreviewText"
                or "QaTest" or "QaMissExport" or "QaLearnText" or "ProductAutoFill"
                or "ConsoleSendReply" or "ConsoleClickComponent" or "ActiveDanmuOnce" => true,
                _ => false
            };
        }
        /// <summary>
        /// WebMessageReceived is raised on the UI thread, so the synchronous work here also runs
        /// there. Any exception, including malformed JSON, drops the message without a reply.
        /// </summary>
        private void OnWebMessage(CoreWebView2WebMessageReceivedEventArgs e) {
            try {
                // zalmetixPost sends a JSON string, so WebMessageAsJson is a quoted string that is
                // unwrapped to the inner JSON here. A message posted as a JSON object makes this
                // throw, and the outer catch drops it.
                var json = JsonSerializer.Deserialize<string>(e.WebMessageAsJson) ?? e.WebMessageAsJson;
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;
                var action = root.TryGetProperty("action", out var a) ? a.GetString() : null;
                switch (action) {
                    case "setTitle":
                        if (root.TryGetProperty("value", out var t) &&
                            t.ValueKind == JsonValueKind.String) {
                            var title = t.GetString();
                            Dispatcher.Invoke(() => {
                                if (!string.IsNullOrWhiteSpace(title)) Title = title;
                            });
                        }
                        break;
                    // 后台执行的调用先把参数复制成字符串，再在后台线程重新解析
                    case "invoke":
                        var method = root.TryGetProperty("method", out var m)
                            ? m.GetString() : null;
                        // A missing id becomes 0. A non-numeric id makes GetInt64 throw, which
                        // drops the whole message before any call is made.
                        var msgId = root.TryGetProperty("id", out var i) ? i.GetInt64() : 0;
                        // A missing args property leaves a default element with kind Undefined.
                        // The background path then parses "{}", while the synchronous path passes
                        // the Undefined element as it is.
                        var argsEl = root.TryGetProperty("args", out var ag) ? ag
                            : default; var rawArgs = argsEl.ValueKind == JsonValueKind.Undefined ? "{}" : argsEl.GetRawText();
                        // The raw text is copied because doc is disposed when this method returns,
                        // and elements from it cannot be read later on the background thread. A
                        // fresh document is parsed and disposed inside the task.
                        if (IsAsyncInvoke(method)) { _ = Task.Run(() => {
                            try { using var d2 = JsonDocument.Parse(rawArgs); var r3 = _dataService.Invoke(method ?? "", d2.RootElement); EvalInvokeResult(msgId, true, r3, null); } catch (Exception ex) { EvalInvokeResult(msgId, false, null, ex.Message); }
                        }); }
                        else {
                            // Runs on the UI thread, so a slow method here blocks the window until
                            // it returns. Success or failure is reported through EvalInvokeResult.
                            try { var r3 = _dataService.Invoke(method ?? "", argsEl); EvalInvokeResult(msgId, true, r3, null); }
                            catch (Exception ex) { EvalInvokeResult(msgId, false, null, ex.Message); }
                        }
                        break;
                    case "hostInfo":
                        // Replies with a fixed host description plus the current virtual screen
                        // size. It is posted without an id, so the page matches it by its fields
                        // rather than through invokeResult.
                        var info = JsonSerializer.Serialize(new {
                            isDesktop = true, name = "DallaTec",
                            version = "0.4.387", platform = "windows",
                            trusted = true,
                            virtualScreenWidth = SystemParameters.VirtualScreenWidth,
                            virtualScreenHeight = SystemParameters.VirtualScreenHeight
                        });
                        WebView.CoreWebView2.PostWebMessageAsJson(info);
                        break;
                }
            } catch { }
        }

        // 还原上次窗口位置和大小；首次启动最大化。
        // 多屏防飞窗：保存的几何必须落在当前虚拟屏并集里，否则按最大化处理。
        private void RestoreWindowState() {
            // Geometry is applied only when the saved rectangle fits the current virtual screen. A
            // missing property makes GetProperty throw, and the catch then leaves the window at
            // its XAML defaults.
            try {
                // With no saved file, as on a first run, the window opens maximized.
                if (!File.Exists(ConfigFile)) { WindowState = WindowState.Maximized; return; }
                using var doc = JsonDocument.Parse(File.ReadAllText(ConfigFile));
                var root = doc.RootElement;
                double left = root.GetProperty("left").GetDouble();
                double top = root.GetProperty("top").GetDouble();
                double width = root.GetProperty("width").GetDouble();
                double height = root.GetProperty("height").GetDouble();
                // A size below MinWidth or MinHeight, or above 8000 in either direction, is
                // ignored without maximizing, which keeps the XAML defaults.
                if (width < MinWidth || height < MinHeight || width > 8000 || height > 8000) return;

                var virt = new Rect(SystemParameters.VirtualScreenLeft, SystemParameters.VirtualScreenTop,
                                      SystemParameters.VirtualScreenWidth, SystemParameters.VirtualScreenHeight);
                var win = new Rect(left, top, width, height);
                var inter = win; inter.Intersect(virt);
                // When there is no overlap, Intersect yields Rect.Empty, whose width is negative
                // infinity, so a window saved on a monitor that has since been removed is also
                // maximized here.
                if (inter.Width < 60 || inter.Height < 60) { WindowState = WindowState.Maximized; return; }

                // Allows 8 pixels of overhang on each edge, as a window at its edges can report.
                // For example, with a virtual screen of 0,0,1920x1080, left -5 and width 1930 ends
                // at 1925, which is within 1928 and is accepted. Left 1800 and width 400 ends at
                // 2200 and causes maximize.
                if (left >= virt.Left - 8 && top >= virt.Top - 8 &&
                    left + width <= virt.Right + 8 && top + height <= virt.Bottom + 8) {
                    Left = left; Top = top; Width = width; Height = height;
                } else {
                    WindowState = WindowState.Maximized; return;
                }
                // The normal bounds are set first so that un-maximizing later returns to the saved
                // rectangle.
                if (root.TryGetProperty("maximized", out var mx) && mx.ValueKind == JsonValueKind.True)
                    WindowState = WindowState.Maximized;
            } catch { }
        }

        // 保存当前窗口位置和大小（最大化时保存正常状态的尺寸）
        private void SaveWindowState() {
            // RestoreBounds gives the normal-state rectangle even while the window is maximized or
            // minimized. The maximized flag is stored separately, and a minimized window saves it
            // as false.
            try {
                var b = RestoreBounds;
                Directory.CreateDirectory(ConfigDir);
                var json = JsonSerializer.Serialize(new {
                    left = b.Left, top = b.Top, width = b.Width, height = b.Height,
                    maximized = WindowState == WindowState.Maximized
                });
                File.WriteAllText(ConfigFile, json);
            } catch { }
        }

        /// <summary>
        /// Guarded by _wv2Healing so overlapping triggers collapse into one rebuild. It swaps in a
        /// new control, waits 1.2 seconds, and runs a full init with the data-folder reset
        /// available again.
        /// </summary>
        private async Task ReinitWebViewAsync(string why) {
            if (_wv2Healing) return;
            _wv2Healing = true;
            try {
                try { LogService.Warn("界面自愈：" + why + " → 重建 WebView2"); } catch { }
                // The counter is incremented before the check, so at most 8 rebuilds run between
                // successful inits. The ninth trigger only logs; a success sets the counter back
                // to 0.
                if (++_wv2RebuildTries > 8) {
                    try { LogService.Warn("界面自愈已重试 " + _wv2RebuildTries + " 次，服务保持运行（手机不受影响）"); } catch { }
                    return;
                }
                await Dispatcher.InvokeAsync(ReplaceWebViewControl);
                await Task.Delay(1200);
                _wv2InitRetry = 0;
                await InitWebViewAsync();
            } catch (Exception ex) {
                try { LogService.Error("界面自愈失败：" + ex.Message); } catch { }
            } finally {
                _wv2Healing = false;
            }
        }

        /// <summary>
        /// Counts crash and watchdog rebuilds since the last successful init; it is read and
        /// incremented only in ReinitWebViewAsync.
        /// </summary>
        private int _wv2RebuildTries;
        /// <summary>
        /// Marks the 10-second retry loop as running, so further fallback calls do not start a
        /// second one.
        /// </summary>
        private volatile bool _wv2RetryLoop;
        // 界面初始化失败后每 10 秒重试一次，最多 30 次
        private async Task RetryWebViewLoopAsync() {
            // Tries up to 30 times, one try every 10 seconds, which is about 5 minutes in total. A
            // try counts as recovered only if the new control ended up with a CoreWebView2, since
            // InitWebViewAsync does not throw on failure.
            if (_wv2RetryLoop) return;
            _wv2RetryLoop = true;
            try {
                for (int i = 0; i < 30; i++) {
                    await Task.Delay(10000);
                    try {
                        await Dispatcher.InvokeAsync(ReplaceWebViewControl);
                        _wv2InitRetry = 0;
                        await InitWebViewAsync();
                        if (WebView.CoreWebView2 == null) continue;
                        try { LogService.Info("界面已自动恢复（第 " + (i + 1) + " 次重试）"); } catch { }
                        return;
                    } catch { }
                }
            } finally { _wv2RetryLoop = false; }
        }

        // 白屏看门狗：CoreWebView2 丢失且超过 40 秒未恢复 → 自动重建
        private void StartWebViewWatchdog() {
            // The DispatcherTimer ticks on the UI thread every 15 seconds. A present CoreWebView2
            // means nothing is done.
            if (_wv2Watch != null) return;
            _wv2Watch = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(15) };
            _wv2Watch.Tick += (_, _) => {
                try {
                    if (WebView.CoreWebView2 != null) return;   // 正常运行
                    // This gives a 40-second grace period after the last successful init. For
                    // example, if the core disappears 20 seconds after success, nothing happens
                    // until a tick at 45 seconds or later. Once fired, _wv2OkAt is MinValue, so
                    // each later tick without a core triggers another rebuild attempt.
                    if (_wv2OkAt != DateTime.MinValue && (DateTime.Now - _wv2OkAt).TotalSeconds < 40) return; // 刚启动还在初始化
                    _wv2OkAt = DateTime.MinValue;
                    _ = ReinitWebViewAsync("看门狗：界面 40 秒未就绪");
                } catch { }
            };
            _wv2Watch.Start();
        }

        /// <summary>
        /// Disposes and removes the old control, then builds a new one with the same background
        /// colour. Assigning it to WebView makes every later use in this class refer to the new
        /// control.
        /// </summary>
        private void ReplaceWebViewControl() {
            try {
                var old = WebView;
                try { old?.Dispose(); } catch { }
                try { if (old != null) RootGrid.Children.Remove(old); } catch { }
                var newView = new WebView2 {
                    Name = "WebView",
                    DefaultBackgroundColor = System.Drawing.ColorTranslator.FromHtml("#E7EDEA")
                };
                // Index 0 puts the browser first among the grid's children, so elements added
                // after it draw on top of it.
                RootGrid.Children.Insert(0, newView);
                WebView = newView;
            } catch (Exception ex) {
                try { LogService.Warn("重建 WebView 控件失败：" + ex.Message); } catch { }
            }
        }

        /// <summary>
        /// Replaces everything in RootGrid with a centred text panel showing the error code. For
        /// example, an HResult of -2147467259 is shown as 0x80004005. ReplaceWebViewControl later
        /// inserts a fresh browser in front of this panel.
        /// </summary>
        private void ShowUiFallback(Exception ex) {
            try {
                Dispatcher.Invoke(() => {
                    try {
                        RootGrid.Children.Clear();
                        var panel = new System.Windows.Controls.StackPanel {
                            VerticalAlignment = VerticalAlignment.Center,
                            HorizontalAlignment = HorizontalAlignment.Center
                        };
                        panel.Children.Add(new System.Windows.Controls.TextBlock {
                            Text = "界面渲染组件暂时不可用，正在自动重试…",
                            FontSize = 18,
                            Margin = new Thickness(0, 0, 0, 10)
                        });
                        panel.Children.Add(new System.Windows.Controls.TextBlock {
                            Text = "手机与工作台的连接不受影响，可以继续使用。",
                            FontSize = 13,
                            Foreground = System.Windows.Media.Brushes.Gray
                        });
                        panel.Children.Add(new System.Windows.Controls.TextBlock {
                            Text = "错误码 0x" + ex.HResult.ToString("X8"),
                            FontSize = 12,
                            Foreground = System.Windows.Media.Brushes.Gray,
                            Margin = new Thickness(0, 10, 0, 0)
                        });
                        RootGrid.Children.Add(panel);
                    } catch { }
                });
            } catch { }
        }

        private void SetDarkTitleBar() {
            try {
                var hwnd = new WindowInteropHelper(this).Handle;
                // A zero handle means the window has no native handle yet, and nothing is set.
                if (hwnd == IntPtr.Zero) return;
                int val = 0;
                // Sets attribute 20 to the 4-byte integer value 0. The return code is ignored.
                DwmSetWindowAttribute(hwnd, 20, ref val, 4);
            } catch { }
        }
        /// <summary>
        /// With PreserveSig true, the function's HRESULT is returned as an int instead of being
        /// thrown as an exception.
        /// </summary>
        [DllImport("dwmapi.dll", PreserveSig = true)]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int attributeValue, int attributeSize);
        /// <summary>
        /// Marshals to the UI thread and blocks the caller until the post is done. If the core is
        /// missing, as during a rebuild, the reply is dropped. Each reply carries action
        /// "invokeResult", the id, ok, and either data or error.
        /// </summary>
        private void EvalInvokeResult(long msgId, bool ok, object? data, string? error) {
            Dispatcher.Invoke(() => {
                try {
                    if (WebView.CoreWebView2 == null) return;
                    object wrapper = ok
                        ? new { action = "invokeResult", id = msgId, ok = true, data }
                        : new { action = "invokeResult", id = msgId, ok = false, error };
                    var resultJson = JsonSerializer.Serialize(wrapper);
                    WebView.CoreWebView2.PostWebMessageAsJson(resultJson);
                } catch { }
            });
        }
    }
}
