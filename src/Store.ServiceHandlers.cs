/*
 * Holds the Store window's handlers for local operator installs, switching the system VST3 between
 * two builds, background lease renewal, paid-product installs and device-session checks. Small
 * nested classes capture what a handler needs, such as the owner window, a slot or a status block,
 * so their methods can be wired as event handlers or closures. Shared owner flags (operatorBusy,
 * installingPaid, tokyoRenewing) act as a simple mutual exclusion. Each long-running handler
 * checks them on entry, sets them while awaiting Task.Run work and clears them in finally. Updates
 * made from worker threads go back through the window's Dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Net.NetworkInformation;

internal sealed partial class Store : Window
{
    private async void SwitchHost(bool apply, TextBlock msg)
    {
        HostSwitchCommand command = new HostSwitchCommand();
        command.apply = apply;
        command.owner = this;
        // The command object is built before this guard, so a busy window simply discards it and
        // shows no message.
        if (operatorBusy || tokyoRenewing)
            return;
        // Slot 1 of operatorPaths supplies the executable; restore needs no path, so only apply
        // rejects null.
        command.exe = operatorPaths[1];
        if (command.apply && command.exe == null)
        {
            msg.Text = "请先安装并激活 B17。";
            return;
        }
        string prompt;
        if (command.apply)
            prompt = "请先关闭 Cubase 等宿主。继续会备份系统 TOKYO B15，并把系统 VST3 临时切换为 B17。测试结束后可在这里恢复 B15。";
        else
            prompt = "请先关闭 Cubase 等宿主。继续会使用已核验的备份恢复系统 TOKYO B15。";
        // Any answer but OK, including closing the dialog (the default is Cancel), leaves the
        // system untouched.
        if (MessageBox.Show(this, prompt, "TOKYO · 系统 VST3", MessageBoxButton.OKCancel, MessageBoxImage.Asterisk, MessageBoxResult.Cancel) != MessageBoxResult.OK)
            return;
        // Setting operatorBusy before the await also makes VerifyJellyTick and the install
        // handlers return early while the switch runs.
        operatorBusy = true; nav.IsEnabled = false;
        try
        {
            try
            {
                await Task.Run(command.Run);
                msg.Text = command.apply ? "已核验系统 B17 和授权，可重新启动 Cubase。" : "已恢复并核验系统 B15。";
            }
            catch (Exception e)
            {
                // The helper's exit-code IOException and any other failure appear only as text, so
                // nothing escapes this async void handler onto the dispatcher.
                msg.Text = e.Message;
            }
        }
        finally
        {
            operatorBusy = false; nav.IsEnabled = true;
        }
    }

    /// <summary>
    /// Timer handler that skips while busy, while a check is already running, or before renewAt.
    /// Success pushes the next check 90 seconds out, and failure or an exception pushes it 5
    /// seconds out. For example, a failure at 12:00:00 means no new attempt before 12:00:05, and
    /// the actual attempt waits for the first tick after that.
    /// </summary>
    private async void VerifyJellyTick(object s, EventArgs e)
    {
        if (operatorBusy || verifyingJelly || DateTime.UtcNow < renewAt)
            return;
        verifyingJelly = true;
        try
        {
            try
            {
                // The exchange check runs on the thread pool, and its boolean alone chooses the
                // message and the backoff.
                bool did = await Task.Run(() => DesktopGrant.CheckLocalExchange(false, false, true, null, true, null));
                leaseNotices[0].Text = did ? "已自动续验" : "续验未完成，正在重试";
                renewAt = DateTime.UtcNow.AddSeconds(did ? 90 : 5);
            }
            catch
            {
                leaseNotices[0].Text = "续验未完成，正在重试";
                renewAt = DateTime.UtcNow.AddSeconds(5);
            }
        }
        finally
        {
            verifyingJelly = false;
        }
    }

    /// <summary>
    /// Wraps an index into owner.operatorPaths in a reference type, so several helper objects can
    /// share the same slot number.
    /// </summary>
    private sealed class SlotIndex
    {
        public int index;
    }

    private sealed class OperatorSlot
    {
        public Store.SlotIndex slot;
        public bool jelly;
        public TextBlock status;
        public Button open;
        public Store owner;

        /// <summary>
        /// Re-hashes the file at the slot path against the expected hash before launching it, so a
        /// file changed since install is refused. The process starts from the executable's own
        /// folder, and the process and path are stored on the owner. Any failure is shown in
        /// status.
        /// </summary>
        public void Open()
        {
            string path = owner.operatorPaths[slot.index];
            try
            {
                if (!Matches(path, jelly ? JellyHash : TokyoHash))
                    throw new IOException("安装文件已变化，请重新安装并激活。");
                owner.OpenedProcess = Process.Start(new ProcessStartInfo(path)
                {
                    UseShellExecute = false,
                    WorkingDirectory = Path.GetDirectoryName(path),
                });
                owner.OpenedPath = path;
            }
            catch (Exception e)
            {
                status.Text = e.Message;
            }
        }

        /// <summary>
        /// The TOKYO slot is also blocked while tokyoRenewing, but the jelly slot is not. All
        /// install buttons, navigation and this slot's open button stay disabled until the work
        /// ends.
        /// </summary>
        public async void InstallClicked(object s, RoutedEventArgs e)
        {
            if (owner.operatorBusy || (!jelly && owner.tokyoRenewing))
                return;
            owner.operatorBusy = true;
            owner.nav.IsEnabled = false;
            Button[] installButtons = owner.installButtons;
            for (int i = 0; i < installButtons.Length; i++)
            {
                Button button = installButtons[i];
                button.IsEnabled = false;
            }
            open.IsEnabled = false;
            status.Text = "正在核对安装包、安装并验证授权…";
            bool ok = false;
            try
            {
                try
                {
                    string result = null;
                    // The callback writes result on the worker thread; result is read only after
                    // the await completes.
                    ok = await Task.Run(() => DesktopGrant.CheckLocalExchange(!jelly, !jelly, jelly, path => result = path, false, null));
                    // Even a true result fails if the reported file does not match the expected
                    // hash. The throw below routes that case into the catch so status shows it.
                    ok = ok && Matches(result, jelly ? JellyHash : TokyoHash);
                    if (!ok) throw new IOException("授权读回未完成，请重试。");
                    owner.operatorPaths[slot.index] = result;
                    open.IsEnabled = true;
                    status.Text = "已激活 · " + result;
                    if (jelly)
                        owner.ScheduleJelly();
                    else
                        owner.ScheduleTokyo();
                }
                catch (Exception ex)
                {
                    ok = false;
                    status.Text = "未完成：" + ex.Message;
                }
            }
            finally
            {
                owner.operatorBusy = false;
                owner.nav.IsEnabled = true;
                // Re-reads owner.installButtons so the array held at the end is the one
                // re-enabled. The open button stays disabled after a failure.
                installButtons = owner.installButtons;
                for (int i = 0; i < installButtons.Length; i++)
                {
                    Button d = installButtons[i];
                    d.IsEnabled = true;
                }
                // OperatorFinished receives true only after the path is stored and renewal is
                // scheduled, and false on any failure.
                if (owner.OperatorFinished != null)
                    owner.OperatorFinished(ok);
            }
        }
    }

    /// <summary>
    /// Captures the apply flag and executable path on the UI thread, so Run can execute on the
    /// thread pool without touching controls.
    /// </summary>
    private sealed class HostSwitchCommand
    {
        public bool apply;
        public Store owner;
        public string exe;

        /// <summary>
        /// The elevated host helper places the verified B17 from exe, or restores the backed-up B15.
        /// A non-zero exit code fails the switch.
        /// </summary>
        public void Run()
        {
            // The executable path is wrapped in quotes so a path with spaces stays a single
            // argument.
            int code = owner.HostCommand(apply ? "apply \"" + exe + "\"" : "restore", true);
            if (code != 0)
                throw new IOException("系统 VST3 切换未完成（退出码 " + code + "）。");
        }
    }

    /// <summary>
    /// Binds a slot and a status block to parameterless Apply and Restore methods that call
    /// SwitchHost.
    /// </summary>
    private sealed class HostSwitch
    {
        public Store.OperatorSlot slot;
        public Store.SlotIndex index;
        public TextBlock hostStatus;
        public void Apply() { slot.owner.SwitchHost(true, hostStatus); }
        public void Restore() { slot.owner.SwitchHost(false, hostStatus); }
    }

    private sealed class PaidRenewal
    {
        public bool working;
        public bool closed;
        public DispatcherTimer timer;
        public DispatcherTimer reconnect;
        public Action tick;
        public NetworkAvailabilityChangedEventHandler networkChanged;
        public Store owner;

        /// <summary>
        /// Skips if the window is closed, a renewal is running, or a paid install is in progress.
        /// The account token is used only when the scopes include lease:operate. The "mirevia-8bit"
        /// profile gets it only when HasPaidBitpop is true. Each profile renews with the account
        /// when it supports that and a token exists, otherwise with plain Renew.
        /// </summary>
        public async void Renew()
        {
            if (closed || working || owner.installingPaid)
                return;
            working = true;
            // Token choices are made on the UI thread before the await, so the worker loop only
            // reads the captured strings.
            string bearer = ControlledDelivery.HasScope(owner.accountScopes, "lease:operate") ? owner.accountToken : null;
            string bitpopBearer = owner.HasPaidBitpop() ? bearer : null;
            try
            {
                await Task.Run(() =>
                {
                    foreach (var kv in owner.paidProfiles)
                        try
                        {
                            var profile = kv.Value;
                            string token = bearer; if (kv.Key == "mirevia-8bit") token = bitpopBearer;
                            if (profile.RenewWithAccount != null && !string.IsNullOrEmpty(token)) profile.RenewWithAccount(token);
                            else profile.Renew();
                        }
                        catch (Exception) { }
                });
            }
            finally
            {
                working = false;
            }
        }

        /// <summary>
        /// Acts as a one-shot retry: it stops itself and runs tick, but while renewal or a paid
        /// install is busy it keeps running and tries again on the next interval.
        /// </summary>
        public void Reconnect(object s, EventArgs e) { if (working || owner.installingPaid) return; reconnect.Stop(); tick.Invoke(); }

        /// <summary>
        /// The availability event can arrive off the UI thread, so the timer changes are marshalled
        /// through BeginInvoke. Losing the network stops reconnect, and regaining it restarts the
        /// full interval before the next renewal.
        /// </summary>
        public void NetworkChanged(object s, NetworkAvailabilityEventArgs e)
        {
            owner.Dispatcher.BeginInvoke(new Action(() =>
            {
                if (closed) return;
                reconnect.Stop();
                if (e.IsAvailable) reconnect.Start();
            }));
        }

        public void TimerTick(object s, EventArgs e) { tick.Invoke(); }

        /// <summary>
        /// NetworkChange.NetworkAvailabilityChanged is a static event, so unsubscribing here keeps
        /// it from holding this object after close. Clearing requestPaidRenewal stops further
        /// renewal requests.
        /// </summary>
        public void Closed(object s, EventArgs e)
        { closed = true; NetworkChange.NetworkAvailabilityChanged -= networkChanged; timer.Stop(); reconnect.Stop(); owner.requestPaidRenewal = null; }
    }

    private sealed class PaidInstall
    {
        public PaidProfile profile;
        public bool permanent;
        public TextBlock status;
        public Button install;
        public ProgressBar bar;
        public Store owner;
        public Store.Product product;
        public string productId;
        public Action refreshLaunch;
        public Panel destination;

        /// <summary>
        /// Loaded and Unloaded keep paidInstallButtons matching the buttons on screen, and a newly
        /// shown button picks up the current installingPaid state.
        /// </summary>
        public void Loaded(object s, RoutedEventArgs e) { owner.paidInstallButtons.Add(install); install.IsEnabled = !owner.installingPaid; }
        public void Unloaded(object s, RoutedEventArgs e) { owner.paidInstallButtons.Remove(install); }

        /// <summary>
        /// Rechecks ownership, the delivery profile for productId and the permanent flag. If any
        /// changed since the button was built, the click is ignored.
        /// </summary>
        public async void InstallClicked(object s, RoutedEventArgs e)
        {
            if (owner.installingPaid || !owner.AccountOwns(product) || owner.DeliveryProfileForAccount(productId) != profile || owner.CanInstallHistoricalBitpop(productId) != permanent)
                return;
            // Token, scopes and device session are captured on the UI thread, before any
            // background work starts.
            string bearer = owner.accountToken; string scopes = owner.accountScopes; string deviceId = owner.activeDeviceSession;
            owner.operatorBusy = true; owner.SetPaidInstallActive(true);
            bar.Visibility = Visibility.Visible; bar.IsIndeterminate = true; bar.Value = 0;
            status.Visibility = Visibility.Visible;
            status.Text = "正在领取安装包…";
            bool activating = false;
            try
            {
                try
                {
                    string staging = profile.Package.IsolatedSetupRoot ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MIREVIA", "Hub", "Staging");
                    await Task.Run(() =>
                    {
                        // When a device session was active but no longer exists, the install stops
                        // before anything is downloaded.
                        if (deviceId != null && !owner.SessionClient().HasSession(deviceId)) throw new InvalidOperationException("Device session ended.");
                        ControlledDelivery.Install(bearer, scopes, productId, staging, profile.Verify,
                            (file, release) =>
                            {
                                owner.Dispatcher.Invoke(new Action(() => { bar.IsIndeterminate = true; status.Text = "正在安装…"; }));
                                profile.Install(file, release);
                            },
                            release =>
                            {
                                // activating is set before activation starts, so any later failure
                                // is reported through ActivationFailureText.
                                owner.Dispatcher.Invoke(new Action(() => { activating = true; status.Text = "正在激活并核对已安装产品…"; }));
                                if (permanent) profile.ActivateOriginalPermanent(bearer, release); else profile.ActivateAndReadBack(bearer, release);
                            },
                            percent =>
                            {
                                // At 100 the bar turns indeterminate while the package is
                                // verified; 42, for example, shows a determinate bar with a
                                // download message.
                                owner.Dispatcher.Invoke(new Action(() => { bar.IsIndeterminate = percent == 100; bar.Value = percent; status.Text = percent == 100 ? "正在校验安装包…" : "正在下载 " + percent + "%"; }));
                            },
                            profile.ReleaseSelector);
                    });
                    bar.Visibility = Visibility.Collapsed;
                    status.Text = "已安装并激活。";
                    refreshLaunch();
                    if (destination != null) install.Content = "更新或修复安装";
                }
                catch (PaidWindowsPackage.InstallFailure ex)
                {
                    status.Text = ex.Message;
                }
                catch (LegacyBitpopActivation.Refused ex)
                {
                    status.Text = ex.Message;
                }
                catch (WebException ex)
                {
                    HttpWebResponse response = ex.Response as HttpWebResponse;
                    // During activation the HTTP status is passed on, or null when there is no
                    // response. Otherwise 401 means an expired session, 403 a refused product, and
                    // anything else a connection failure. The response is disposed either way.
                    try
                    { status.Text = activating ? ActivationFailureText(response == null ? (HttpStatusCode?)null : response.StatusCode) : response != null && response.StatusCode == HttpStatusCode.Unauthorized ? "会话已过期，请重新登录。" : response != null && response.StatusCode == HttpStatusCode.Forbidden ? "该账号目前无法领取这款产品。" : "服务连接失败，请重试。"; }
                    finally { if (response != null) response.Dispose(); }
                }
                catch (Exception)
                {
                    status.Text = activating ? ActivationFailureText(null) : "安装未完成，请重试。";
                }
            }
            finally
            {
                // Resets the bar and both busy flags on every path, success or failure.
                bar.Visibility = Visibility.Collapsed; bar.IsIndeterminate = false; bar.Value = 0;
                owner.operatorBusy = false; owner.SetPaidInstallActive(false);
            }
        }
    }

    private sealed class OrderLink
    {
        public Store.PaidInstall install;
        public string order;
        public void Open() { OpenTarget(order, true); }
    }

    private sealed class DeviceGrant
    {
        public DesktopGrant.Token result;
        public Store owner;
        /// <summary>
        /// Expiry is now plus expires_in seconds in UTC; for example, 3600 gives one hour from now.
        /// The pending restore session is cleared.
        /// </summary>
        public void Apply() { owner.activeDeviceSession = result.device_session; owner.deviceExpiresAt = DateTime.UtcNow.AddSeconds(result.expires_in); owner.pendingRestoreSession = null; }
    }

    private sealed partial class SessionWatch
    {
        public bool closed;
        public DispatcherTimer timer;
        public Action resume;
        public Store owner;

        /// <summary>
        /// The resume action runs when the window loads, on each activation and on every timer
        /// tick.
        /// </summary>
        public void Loaded(object s, RoutedEventArgs e) { timer.Start(); resume(); }
        public void Activated(object s, EventArgs e) { resume(); }
        public void TimerTick(object s, EventArgs e) { resume(); }
        public void Closed(object s, EventArgs e) { closed = true; timer.Stop(); }

        /// <summary>
        /// Returns null when device login is unsupported, after draining any pending revocation, so
        /// callers must handle a null reply.
        /// </summary>
        internal DeviceSessionClient.Reply RefreshSession()
        {
            DeviceSessionClient c = owner.SessionClient();
            if (Store.SupportsDeviceLogin())
                return c.Refresh();
            c.DrainRevocation();
            return null;
        }

        /// <summary>
        /// LoadOwned uses response.access_token, so it needs a non-null reply from a refresh.
        /// </summary>
        internal sealed class SessionCheck
        {
            public Store.SessionWatch watch;
            public string sessionId;
            public DeviceSessionClient.Reply response;
            public bool CheckSession() { return watch.owner.SessionClient().HasSession(sessionId); }
            public string[] LoadOwned() { return watch.owner.FetchOwned(response.access_token); }
        }
    }
}
