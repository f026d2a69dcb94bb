/*
 * Collects a cloud address, account, password and key, then runs the WbLicense login, registration
 * and activation calls on a worker thread. The constructor fills in the cloud address and machine
 * id, and picks its opening message from WbLicense.Status(). Both buttons lead into Run, which
 * uses _busy to refuse overlapping attempts and turns the returned WbResult into a message. Only a
 * result with a visa expiry closes the dialog, with DialogResult true. Failures are counted in
 * _fail, and the fifth one locks both action buttons for a ten-second countdown.
 */
using System;
using System.Windows;
using DallaTec.Data;

namespace DallaTec
{
    /// <summary>引导窗：我是谁（签名罩）→ 吃卡（门锁）。两件事，一套界面。</summary>
    public partial class ActivationWindow : Window
    {
        public ActivationWindow()
        {
            InitializeComponent();
            TxtCloud.Text = WbLicense.Cloud();
            // MachineId can throw, so a placeholder is shown instead and the window still opens.
            try { TxtMachine.Text = WbLicense.MachineId(); } catch { TxtMachine.Text = "(读不到)"; }

            var now = WbLicense.Status();
            if (now.code != "no_visa")   // 门锁走了（比如换机），提示一下
            {
                // For any status other than "no_visa", the error text is shown when there is one,
                // and the status code otherwise.
                Msg("本机签证状态：" + (now.error.Length > 0 ? now.error : now.code) +
                    "\n请照下面填账号 / 密码 / 密钥后点「激活」。", error: true);
            }
            else
            {
                Msg("本机还没激活。第一次用：填「账号 + 密码 + 密钥」→ 点「激活」（没账号会自动注册）。\n"
                    + "老用户换机 / 重装：只填账号密码 → 点「登录并续签」。", error: false);
            }

            // Focus goes to the cloud field only when WbLicense.Cloud() returned an empty string;
            // otherwise it goes to the account field.
            Loaded += (_, __) =>
            {
                if (TxtCloud.Text.Length == 0) TxtCloud.Focus(); else TxtUser.Focus();
                // 这个窗是 ShowDialog()，此刻主窗口还没建出来，授权通知没人听 → 先挂一个空处理
                try { WbLicense.Notify = (t, k) => { }; } catch { }
            };
        }

        /// <summary>
        /// A null text is shown as empty; the error flag only switches between the two fixed
        /// colours.
        /// </summary>
        private void Msg(string text, bool error = false)
        {
            TxtMsg.Text = text ?? "";
            TxtMsg.Foreground = new System.Windows.Media.SolidColorBrush(
                error ? System.Windows.Media.Color.FromRgb(0xB0, 0x2A, 0x2A)
                      : System.Windows.Media.Color.FromRgb(0x22, 0x56, 0x4A));
        }

        // 连续失败次数（满 5 次锁 10 秒）
        private int _fail;

        /// <summary>
        /// Set while a cloud call is in flight; Run returns at once when it is set, so a double
        /// click cannot start a second request.
        /// </summary>
        private bool _busy;

        /// <summary>
        /// Busy(false, ...) re-enables all three buttons, which is also how the failure lockout
        /// ends.
        /// </summary>
        private void Busy(bool on, string text)
        {
            _busy = on;
            BtnActivate.IsEnabled = !on;
            BtnLogin.IsEnabled = !on;
            BtnQuit.IsEnabled = !on;
            TxtBusy.Text = text ?? "";
        }

        private void OnQuit(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private async void OnActivate(object sender, RoutedEventArgs e)
        {
            await Run(activate: true);
        }

        private async void OnLogin(object sender, RoutedEventArgs e)
        {
            await Run(activate: false);
        }

        private async System.Threading.Tasks.Task Run(bool activate)
        {
            if (_busy) { return; }
            var cloud = TxtCloud.Text.Trim();
            var user = TxtUser.Text.Trim();
            var pwd = TxtPwd.Password;
            var code = TxtCode.Text.Trim();

            // Activation is refused only when both the key and the account are empty; an account
            // with no key still goes on and reaches Activate with an empty key.
            if (activate && code.Length == 0 && user.Length == 0)
            {
                Msg("请先填「密钥（卡密）」；第一次用还要填账号 + 密码（至少 8 位）。", error: true);
                return;
            }

            Busy(true, activate ? "正在激活…（要连云端）" : "正在登录并续签…（要连云端）");
            WbResult r;
            try
            {
                // The field values were read above on the UI thread, because WPF controls cannot
                // be touched from the pool thread this lambda runs on.
                r = await System.Threading.Tasks.Task.Run<WbResult>(() =>
                {
                    if (!activate)
                    {
                        return WbLicense.Login(user, pwd, cloud);
                    }
                    // With an account and password, login comes first; a "401" reply is treated as
                    // an unknown account and triggers Register. Any other account failure is
                    // returned without calling Activate.
                    if (user.Length > 0 && pwd.Length > 0)
                    {
                        var acc = WbLicense.Login(user, pwd, cloud);
                        if (!acc.ok && acc.code == "401")
                        {
                            acc = WbLicense.Register(user, pwd, cloud);
                        }
                        if (!acc.ok)
                        {
                            return acc;
                        }
                        if (acc.recovery_code.Length > 0)
                        {
                            // Dispatcher.Invoke is needed because this line runs on the worker
                            // thread.
                            Dispatcher.Invoke(() => TxtBusy.Text = "恢复码（请抄下来，重装要用）：" + acc.recovery_code);
                        }
                    }
                    // This is reached with only a key, or after the account step succeeded.
                    return WbLicense.Activate(code, cloud);
                });
            }
            catch (Exception ex)
            {
                Busy(false, "");
                Msg("出错了：" + ex.Message, error: true);
                return;
            }

            // Full success needs visa_expire > 0; an ok result whose expiry is zero falls through
            // to the logged-in-without-key case below.
            if (r.ok && r.visa_expire > 0)
            {
                Busy(false, "");
                Msg("已激活：" + r.plan + "（卡到期 " + r.expire + "，签证到期 " + r.visa_expire_text + "）", error: false);
                // The short pause keeps the success message on screen before the dialog closes.
                await System.Threading.Tasks.Task.Delay(350);
                DialogResult = true;
                return;
            }
            if (r.ok)
            {
                // 账号登录通过但账号下没绑密钥
                Busy(false, "");
                Msg("账号已登录，但账号下还没有生效的密钥。请在「密钥（卡密）」里填密钥，然后点「激活」。", error: true);
                TxtCode.Focus();
                return;
            }

            Busy(false, "");
            string hint = "";
            if (r.code == "no_card") { hint = "（这个账号还没绑密钥 → 请填密钥后点「激活」）"; }
            else if (r.code == "login_expired" || r.code == "401") { hint = "（账号或密码不对，或登录已过期）"; }
            else if (r.code == "no_account") { hint = "（本机没有账号记录 → 请填账号 + 密码）"; }
            else if (r.code == "offline") { hint = "（连不上云端：检查网络 / 云端地址，或让客服确认服务器在跑）"; }
            Msg("没通过：" + r.error + hint, error: true);

            // 连续失败 5 次 → 锁 10 秒
            _fail++;
            // The counter is only reset after a lockout, because a success closes the window. On
            // the fifth failure the countdown runs from 10 down to 1, one second per step, and
            // then _fail goes back to 0.
            if (_fail >= 5)
            {
                BtnActivate.IsEnabled = false;
                BtnLogin.IsEnabled = false;
                for (var i = 10; i > 0; i--)
                {
                    TxtBusy.Text = "失败次数过多，" + i + " 秒后可再试…";
                    await System.Threading.Tasks.Task.Delay(1000);
                }
                _fail = 0;
                Busy(false, "");
            }
        }
    }
}
