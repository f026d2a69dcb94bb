/*
 * Runs a background license check that starts eight seconds after Start and then repeats every
 * minute, switching the shared Blocked flag and showing or closing a window the user cannot
 * dismiss. Each Tick checks three things in order: a flag file in the config directory,
 * NetGate.Blind, and WbLicense.Status. The first two block at once, while a visa or card expiry
 * blocks only on the second expired result in a row. Set stores the code and reason. Only when
 * Blocked actually changes does it go to the WPF dispatcher to open or close the single
 * LicBlockWindow kept under a lock.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using DallaTec.Data;

namespace DallaTec.Data
{
/// <summary>
/// 授权闸门：启动后每分钟核验一次。有停用旗标或连不上算力中枢时立即熔断；
/// 签证/卡到期须连续 2 次才熔断（网络抖动 / 中枢短暂不可用不会误伤）。熔断后显示阻断窗口并置 Blocked，
/// 授权恢复后自动解除。开发机（DevBypass）不参与。
/// </summary>
public static class LicGate
    {
        /// <summary>当前是否处于授权失效熔断状态。volatile：工作线程也会读。</summary>
        public static volatile bool Blocked;

        /// <summary>熔断原因（给 Status 与阻断窗口用）。</summary>
        public static string Code = "";
        public static string Reason = "";

        /// <summary>
        /// Stays 0 until the first real Start; CompareExchange flips it to 1, so only one check
        /// loop is ever launched.
        /// </summary>
        static int _started;
        /// <summary>
        /// Every outcome of Tick other than an expiry resets this to 0. Example: expired then
        /// expired blocks on the second tick, but expired, ok, expired never blocks.
        /// </summary>
        static int _badStreak;                       // 连续「授权到期」次数
        /// <summary>
        /// The one block window currently shown, or null; it is read and written only inside
        /// _winLock on the dispatcher thread.
        /// </summary>
        static LicBlockWindow _win;
        static readonly object _winLock = new object();

        static bool DevBypass()
        {
            try
            {
                // The force variable is checked first, so it overrides the two variables below
                // that would otherwise bypass the gate.
                if (Environment.GetEnvironmentVariable("ZALMETIX_LICGATE_FORCE") == "1") return false;   // 自检用：强制开闸门
                var d = Environment.GetEnvironmentVariable("ZALMETIX_DEV");
                var n = Environment.GetEnvironmentVariable("ZALMETIX_NO_LICGATE");
                if (d == "1" || n == "1") return true;
            }
            catch { }
            // Any failure reading the environment falls through to no bypass, so the gate stays
            // active.
            return false;
        }

        /// <summary>启动后台核验（幂等）。</summary>
        public static void Start()
        {
            // On a bypassed machine Start clears Blocked and returns without setting _started, so
            // a later call checks the bypass again.
            if (DevBypass()) { Blocked = false; return; }
            if (Interlocked.CompareExchange(ref _started, 1, 0) != 0) return;
            _ = Task.Run(async () =>
            {
                await Task.Delay(8000).ConfigureAwait(false);   // 等启动完成
                while (true)
                {
                    // Exceptions from Tick are swallowed so that one failed check never ends the
                    // loop, which has no exit.
                    try { Tick(); } catch { }
                    await Task.Delay(60_000).ConfigureAwait(false);
                }
            });
        }

        static bool Flagged(out string reason)
        {
            reason = "";
            try
            {
                // Only the presence of the file decides the result. Its trimmed text, if readable
                // and non-empty, becomes the reason; otherwise a fixed stop message is used.
                var p = Path.Combine(MainWindow.ConfigDir, "lic_blocked.flag");
                if (!File.Exists(p)) return false;
                try { reason = File.ReadAllText(p).Trim(); } catch { }
                if (reason.Length == 0) reason = "已停用（总部指令）";
                return true;
            }
            catch { return false; }
        }

        /// <summary>一次核验：有停用旗标或算力中枢断线则熔断；签证有效则解除；签证/卡到期连续 2 次才熔断，其它无效不管。</summary>
        public static void Tick()
        {
            // Tick is public and may run outside the Start loop, so it repeats the bypass check
            // and actively unblocks.
            if (DevBypass()) { Set(false, "", ""); return; }

            string fr;
            // A flag or an offline state resets the streak, so earlier expiry results do not carry
            // over once these clear.
            if (Flagged(out fr)) { Interlocked.Exchange(ref _badStreak, 0); Set(true, "flagged", fr); return; }

            if (NetGate.Blind)    // 连不上算力中枢 → 工作台立刻停机
            {
                Interlocked.Exchange(ref _badStreak, 0);
                Set(true, "offline", string.IsNullOrEmpty(NetGate.Reason) ? "连不上算力中枢，已停机" : NetGate.Reason);
                return;
            }

            WbResult st;
            // If reading the local visa throws, Blocked and the streak are left unchanged until
            // the next tick.
            try { st = WbLicense.Status(); } catch { return; }   // 本机读签证出问题：不误伤，等下一轮

            if (st.ok) { Interlocked.Exchange(ref _badStreak, 0); Set(false, "", ""); return; }

            // Any invalid status other than visa or card expiry, such as no_visa, unblocks and
            // resets the streak.
            if (!(st.code == "visa_expired" || st.code == "card_expired"))
            {
                Interlocked.Exchange(ref _badStreak, 0);
                Set(false, "", "");   // 其它无效（未激活等）不归本闸门管
                return;
            }
            // The first expired result only increments the streak and leaves Blocked as it was.
            if (Interlocked.Increment(ref _badStreak) >= 2)
                Set(true, st.code, string.IsNullOrEmpty(st.error) ? "授权已到期" : st.error);
        }

        static void Set(bool blocked, string code, string reason)
        {
            var was = Blocked;
            Blocked = blocked;
            Code = code ?? ""; Reason = reason ?? "";
            // Code and Reason are updated even when Blocked is unchanged, so Status shows the
            // latest cause. The window is only opened or closed on a transition.
            if (was == blocked) return;   // 状态没变：不重复弹窗
            var app = Application.Current;
            // Without a running WPF Application, only the fields change.
            if (app == null) return;
            try
            {
                // Tick runs on a thread-pool thread, so the window work is queued onto the UI
                // thread with BeginInvoke.
                app.Dispatcher.BeginInvoke(new Action(() =>
                {
                    lock (_winLock)
                    {
                        if (blocked)
                        {
                            // Prevents a second window if two blocking transitions are queued
                            // before the first one runs.
                            if (_win != null) return;
                            // Reads the static Reason at dispatch time, which may be newer than
                            // the reason passed to Set.
                            _win = new LicBlockWindow(Reason);
                            // If Show throws, _win is reset so the next blocking transition can
                            // try again.
                            try { _win.Show(); } catch { _win = null; }
                        }
                        else
                        {
                            // A plain Close would be cancelled by the window's Closing handler, so
                            // AllowCloseAndClose is needed here.
                            try { _win?.AllowCloseAndClose(); } catch { }
                            _win = null;
                        }
                    }
                }));
            }
            catch { }
        }

        // ---------------- 接口 ----------------

        public static object Status()
            => new { blocked = Blocked, code = Code, reason = Reason };
    }

    /// <summary>授权失效阻断窗口：无边框、置顶、不可关闭（只能等授权恢复或重启）。手机客户端不受影响。</summary>
    public sealed class LicBlockWindow : Window
    {
        /// <summary>
        /// Stays false until AllowCloseAndClose runs, so the Closing handler cancels every other
        /// close request, such as Alt+F4.
        /// </summary>
        bool _allowClose;

        public LicBlockWindow(string reason)
        {
            Title = "授权已到期";
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Topmost = true;
            ShowInTaskbar = false;
            Width = 620;
            Height = 300;
            Background = Brushes.White;
            Content = Build(reason);
            // Cancelling Closing is what makes the window impossible to dismiss; with WindowStyle
            // None it also has no close button.
            Closing += (s, e) => { if (!_allowClose) e.Cancel = true; };
        }

        static UIElement Build(string reason)
        {
            var panel = new StackPanel { Margin = new Thickness(40, 36, 40, 36), VerticalAlignment = VerticalAlignment.Center };
            panel.Children.Add(new TextBlock
            {
                Text = "授权已到期，工作台已停止服务",
                FontSize = 22, FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(Color.FromRgb(0xC0, 0x3A, 0x34))
            });
            // A non-empty reason goes on its own line above the fixed recovery hint.
            panel.Children.Add(new TextBlock
            {
                Text = string.IsNullOrEmpty(reason) ? "续费并重新激活后会自动恢复，不用重启。" : reason + "\n续费并重新激活后会自动恢复，不用重启。",
                FontSize = 14, Margin = new Thickness(0, 14, 0, 0), TextWrapping = TextWrapping.Wrap, Foreground = Brushes.DimGray
            });
            panel.Children.Add(new TextBlock
            {
                Text = "手机 APP 不受影响：它直连 NAS，照常可用；\n到期期间工作台与手机互不通信。",
                FontSize = 13, Margin = new Thickness(0, 16, 0, 0), TextWrapping = TextWrapping.Wrap, Foreground = Brushes.Gray
            });
            return panel;
        }

        /// <summary>授权自动恢复时关掉阻断窗口（这是程序内行为，用户没有「仅关闭窗口」入口）。</summary>
        public void AllowCloseAndClose()
        {
            // The flag must be set before Close so the Closing handler lets this close through.
            _allowClose = true;
            try { Close(); } catch { }
        }
    }
}
