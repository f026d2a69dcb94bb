/*
 * Hosts a platform page for _key in a WebView2 window, using the environment from
 * ConsoleService.GetEnv and a profile directory created before the core exists. After each
 * successful navigation, ConsoleService's bridge script is injected, and page messages flagged
 * __ytBridge go to ConsoleService.OnBridgeMessage. Outside preview mode, leaving a login page
 * closes the window. window.open requests become child ConsoleWindows that share the key and
 * profile, do not forward bridge messages, and are closed with their parent. SendReply and
 * ClickComponent call page functions through RunScript, which behaves differently on and off the
 * UI thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Web.WebView2.Core;
using System.Windows.Interop;
using DallaTec.Data;

namespace DallaTec
{
    public partial class ConsoleWindow : Window
    {
        private readonly string _key;
        private readonly string _profileDir;
        private readonly string _homeUrl;
        /// <summary>预览模式：不做扫码登录完成后的自动关窗。</summary>
        private readonly bool _previewMode;
        /// <summary>从本窗口 window.open 出来的子窗口=false：不再转发桥接消息，避免重复。</summary>
        private readonly bool _forwardBridge;
        /// <summary>
        /// Records whether the last successful navigation landed on a login page; a change from
        /// true to false triggers the auto-close.
        /// </summary>
        private bool _wasOnLogin;

        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int attributeValue, int attributeSize);

        // 每个平台窗口可开子窗口（扫码用）；关父窗口时一并关
        private readonly List<ConsoleWindow> _children = new List<ConsoleWindow>();

        /// <summary>
        /// The constructor only stores its arguments and wires events; the asynchronous WebView
        /// setup happens in Loaded, because a constructor cannot await.
        /// </summary>
        public ConsoleWindow(string key, string title, string url, string profileDir, bool previewMode = false, bool forwardBridge = true)
        {
            _key = key;
            _homeUrl = url;
            _profileDir = profileDir;
            _previewMode = previewMode;
            _forwardBridge = forwardBridge;
            InitializeComponent();
            Title = title;
            SourceInitialized += (_, _) => SetDarkTitleBar();

            Loaded += async (_, _) =>
            {
                try
                {
                    // 用户数据目录必须在「任何可能创建 CoreWebView2 的调用」之前建好，
                    // 否则会建到默认目录。
                    Directory.CreateDirectory(_profileDir);

                    var env = await ConsoleService.GetEnv(_key);

                    // Passing env binds the control to that environment; this must happen after
                    // the profile directory exists and before any other use of CoreWebView2.
                    await WebView.EnsureCoreWebView2Async(env);
                    var core = WebView.CoreWebView2;
                    // The zoom settings sit in their own try, so a failure there does not stop the
                    // rest of the setup.
                    try
                    {
                        core.Settings.IsZoomControlEnabled = false;
                        core.Settings.IsPinchZoomEnabled = false;
                        WebView.ZoomFactor = 1.0;
                    }
                    catch { }
                    core.Settings.IsStatusBarEnabled = false;
                    core.Settings.AreDefaultContextMenusEnabled = true;
                    core.Settings.AreDevToolsEnabled = true;

                    // 扫码登录：平台页的 window.open 由本窗口接管，在桌面中控台内另开子窗口
                    core.NewWindowRequested += OnNewWindowRequested;

                    // 平台页面里的桥接脚本通过 postMessage 把消息送回 C# 侧
                    core.WebMessageReceived += OnBridgeWebMessage;

                    core.NavigationCompleted += async (_, e) =>
                    {
                        // Failed navigations are skipped entirely: no injection and no change to
                        // _wasOnLogin.
                        if (!e.IsSuccess)
                            return;
                        // 每次导航完成都确保桥接脚本已注入
                        await EnsureBridgeAsync();

                        // 扫码登录完成（离开登录页）→ 自动关窗
                        if (!_previewMode)
                        {
                            var nowLogin = ConsoleService.IsLoginPage(_key, core.Source);
                            // For example, going from the login page to a home page (_wasOnLogin
                            // true, nowLogin false) schedules Close 1.5 seconds later. The flag is
                            // cleared first, so further navigations cannot schedule a second
                            // close.
                            if (_wasOnLogin && !nowLogin)
                            {
                                _wasOnLogin = false;   // 防多次触发
                                _ = Dispatcher.InvokeAsync(async () =>
                                {
                                    await Task.Delay(1500); // 让页面落稳
                                    Close();
                                });
                            }
                            _wasOnLogin = nowLogin;
                        }
                    };

                    // WebView2 浏览器进程崩溃 → 2 秒后自动重载
                    core.ProcessFailed += (_, e) =>
                    {
                        try
                        {
                            var kind = e.ProcessFailedKind.ToString();
                            LogService.Warn($"中控台 {_key} 浏览器进程异常（{kind}），2 秒后自动重载");
                            _ = Dispatcher.InvokeAsync(async () =>
                            {
                                await Task.Delay(2000);
                                // One reload is attempted per failure event; a null core skips it
                                // silently.
                                try { WebView.CoreWebView2?.Reload(); } catch { }
                            });
                        }
                        catch { }
                    };

                    // 页面标题变了 → 窗口标题（任务栏）跟着变
                    core.DocumentTitleChanged += (_, _) =>
                    {
                        try
                        {
                            var docTitle = core.DocumentTitle;
                            // Blank titles are ignored, so the window keeps the last non-empty
                            // title.
                            if (!string.IsNullOrWhiteSpace(docTitle))
                            {
                                Dispatcher.Invoke(() => Title = docTitle);
                            }
                        }
                        catch { }
                    };

                    core.Navigate(_homeUrl);
                }
                catch (Exception ex)
                {
                    // Any setup error, including a failure to get the environment or create the
                    // core, shows a message and closes the window.
                    MessageBox.Show(
                        "中控台窗口初始化失败：" + ex.Message,
                        "源一AI直播",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                    Close();
                }
            };

            Closing += (_, _) =>
            {
                // ToArray takes a copy because each child's Closed handler removes it from
                // _children while this loop is running.
                foreach (var c in _children.ToArray())
                    c.Close();
            };
        }

        public void Reload()
        {
            // Invoke makes Reload callable from any thread; it does nothing before the core
            // exists.
            Dispatcher.Invoke(() => { WebView.CoreWebView2?.Reload(); });
        }

        /// <summary>把桥接脚本注入当前页面，并登记到之后创建的每个文档。</summary>
        private async Task EnsureBridgeAsync()
        {
            try
            {
                var core = WebView.CoreWebView2;
                if (core == null) return;
                var js = ConsoleService.BridgeScript(_key, _previewMode);
                // A null or blank script from ConsoleService means there is nothing to inject.
                if (string.IsNullOrWhiteSpace(js)) return;
                // Registering covers documents created later, while ExecuteScriptAsync covers the
                // document that has already loaded.
                await core.AddScriptToExecuteOnDocumentCreatedAsync(js);
                await core.ExecuteScriptAsync(js);
            }
            catch
            {
                // 平台改版时桥接脚本失败不应中断直播
            }
        }

        /// <summary>把文本回填到平台聊天输入框</summary>
        public string SendReply(string text)
        {
            try
            {
                // JsonSerializer.Serialize turns the text into a quoted, escaped JavaScript string
                // literal, so quotes or newlines in the reply cannot break the call expression.
                var js = "window.__ytReply(" + JsonSerializer.Serialize(text) + ")";
                return RunScript(js);
            }
            catch (Exception ex)
            {
                // Errors come back as "err:" strings and are never thrown to the caller.
                return "err:" + ex.Message;
            }
        }

        /// <summary>在平台页里点击指定组件</summary>
        public string ClickComponent(string id)
        {
            try
            {
                var js = "window.__ytClickComponent(" + JsonSerializer.Serialize(id) + ")";
                return RunScript(js);
            }
            catch (Exception ex)
            {
                return "err:" + ex.Message;
            }
        }

        // 页面脚本只能在界面线程上跑，而界面线程上同步等结果会卡死（完成回调要靠消息泵）：
        // 后台线程调用 → 投递到界面线程执行，最多等 5 秒拿返回值；界面线程调用 → 只投递不等，回 "queued"
        private string RunScript(string js)
        {
            if (Dispatcher.CheckAccess())
            {
                var core = WebView.CoreWebView2;
                if (core == null) return "no-core";
                _ = core.ExecuteScriptAsync(js);
                return "queued";
            }
            // Unwrap flattens the nested task, so t completes with ExecuteScriptAsync's
            // JSON-encoded return value, or "no-core".
            var t = Dispatcher.InvokeAsync(() => WebView.CoreWebView2?.ExecuteScriptAsync(js) ?? Task.FromResult("no-core")).Task.Unwrap();
            // On timeout the script may still run later; the caller only ever sees "timeout".
            return t.Wait(5000) ? t.Result : "timeout";
        }

        private void OnBridgeWebMessage(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            try
            {
                if (!_forwardBridge) return;   // 详见 _forwardBridge 处的说明
                var json = e.WebMessageAsJson;
                // The page is expected to post a JSON string that holds JSON: Deserialize<string>
                // unwraps it and Parse reads the object. A message posted as a plain object makes
                // Deserialize<string> throw, and the catch drops it.
                var doc = JsonDocument.Parse(JsonSerializer.Deserialize<string>(json) ?? json);
                using (doc)
                {
                    var root = doc.RootElement;
                    // A non-object root or a non-boolean flag throws here and is dropped by the
                    // catch.
                    if (root.TryGetProperty("__ytBridge", out var t) && t.GetBoolean())
                        ConsoleService.OnBridgeMessage(_key, root);
                }
            }
            catch { }
        }

        /// <summary>平台页 window.open（扫码/登录）→ 不弹系统浏览器，在桌面中控台内另开子窗口。</summary>
        private void OnNewWindowRequested(object sender, CoreWebView2NewWindowRequestedEventArgs e)
        {
            // 关掉默认行为（弹系统浏览器 / 出窗口边框）、接管处理。
            e.Handled = true;
            var target = e.Uri ?? "";
            if (string.IsNullOrWhiteSpace(target))
                return;
            // The child shares _key and _profileDir with this window. With previewMode false, it
            // closes itself once its login page is left.
            var child = new ConsoleWindow(_key, Title, target, _profileDir, previewMode: false, forwardBridge: false);
            _children.Add(child);
            // Removing the child on Closed keeps the list limited to windows that are still open.
            child.Closed += (_, _) => _children.Remove(child);
            child.Show();
        }

        private void SetDarkTitleBar()
        {
            try
            {
                // The handle exists by this point because the method is called from
                // SourceInitialized; a zero handle is skipped.
                var handle = new WindowInteropHelper(this).Handle;
                if (handle == IntPtr.Zero) return;
                int enabled = 1;
                DwmSetWindowAttribute(handle, 20, ref enabled, Marshal.SizeOf<int>());
            }
            catch { }
        }
    }
}
