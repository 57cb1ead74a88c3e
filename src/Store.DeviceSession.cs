/*
 * Restores and ends the store window's device account session, updating the shared account fields
 * that the window's account and library views read. Each restore step runs its network call on a
 * worker thread, then checks that the token captured at the start is still current before writing
 * any state.
 */
using System;
using System.Threading.Tasks;
using System.Windows;

internal sealed partial class Store : Window {
    private async void RestoreDeviceSession() {
        // Skips while the window is closed, another restore or account action is running, a paid
        // install is in progress, or a token is present with no expiry set.
        if (storeCatalogClosed || deviceRestoring || accountBusy || installingPaid || (accountToken != null && deviceExpiresAt == DateTime.MinValue)) return;
        deviceRestoring = true;
        var bearer = accountToken;
        try {
            var restoredSession = activeDeviceSession;
            if (bearer != null && restoredSession != null) {
                // The device must still hold the active session; if it does not, local account state
                // is cleared, but only while the token is still the one captured above.
                var held = await Task.Run(() => SessionClient().HasSession(restoredSession));
                if (!held) {
                    if (accountToken != bearer || accountBusy || storeCatalogClosed) return;
                    accountToken = null;
                    accountScopes = null;
                    ownedIds = new string[0];
                    activeDeviceSession = null;
                    deviceExpiresAt = DateTime.MinValue;
                    bearer = null;
                    if (accountPage || library) ReadOnlyAccount();
                }
            }
            // A token valid for more than two more minutes needs no refresh.
            if (accountToken != null && deviceExpiresAt > DateTime.UtcNow.AddMinutes(2)) return;
            var restore = await Task.Run(() => new SessionWatch { owner = this }.RefreshSession());
            if (storeCatalogClosed || restore == null || accountBusy || installingPaid || accountToken != bearer) return;
            if (restore.ended) {
                accountToken = null;
                accountScopes = null;
                ownedIds = new string[0];
                activeDeviceSession = null;
                deviceExpiresAt = DateTime.MinValue;
                pendingRestoreSession = null;
                loginEmail = "";
                accountNotice = "设备会话已结束，请重新验证邮箱。";
                if (accountPage || library) ReadOnlyAccount();
                return;
            }
            // Owned products are fetched with the new token before any state changes, so a failure
            // here leaves the old session untouched.
            var ownership = await Task.Run(() => FetchOwned(restore.access_token));
            if (storeCatalogClosed || accountBusy || installingPaid || accountToken != bearer) return;
            accountToken = restore.access_token;
            accountScopes = restore.scope;
            activeDeviceSession = restore.device_session;
            deviceExpiresAt = DateTime.UtcNow.AddSeconds(restore.expires_in);
            ownedIds = ownership;
            // A fresh list is shown on the account page only when this restore signed the user in
            // or completed a pending restore.
            var stepUp = bearer == null || pendingRestoreSession != null;
            pendingRestoreSession = null;
            accountNotice = ownedIds.Length == 0 ? "该账号目前没有已购产品。" : "";
            if (accountPage && stepUp) ShowOwnedList();
            else if (library) ShowOwnedList();
            if (requestPaidRenewal != null) requestPaidRenewal();
        } catch (Exception) {
            // 临时服务故障只保留重试能力，不改写用户可见的历史信息,静默失败
        } finally {
            deviceRestoring = false;
        }
    }

    private async Task EndDeviceSession(string sessionId) {
        if (sessionId == null || accountBusy || installingPaid) return;
        accountBusy = true;
        ReadOnlyAccount();
        try {
            var revoked = await Task.Run(() => SessionClient().Revoke(sessionId));
            // Local state is cleared whether or not the revoke call succeeded; only the notice
            // differs.
            pendingRestoreSession = null;
            activeDeviceSession = null;
            accountToken = null;
            accountScopes = null;
            ownedIds = new string[0];
            deviceExpiresAt = DateTime.MinValue;
            loginEmail = ""; challengeId = null; loginCookies = null;
            accountNotice = revoked ? "已退出账号。" : "已退出本机账号。联网后会继续提交设备撤销。";
        } catch (System.IO.IOException) {
            accountNotice = "暂时无法退出，请稍后重试。";
        } finally { accountBusy = false; if (accountPage) ReadOnlyAccount(); }
    }

    /// <summary>
    /// Builds a renewal callback that passes the account token and a fixed identifier to
    /// RenewIfDue.
    /// </summary>
    private static Action<string> JazzRenewal(PaidNativeActivation native) {
        return bearer => native.RenewIfDue(bearer, "8dc30a162eb24a3fabd33c0f96ed9c85a01fcff45fd0967c83802a05a98f327d");
    }

    private static Action<string> TablaRenewal(PaidNativeActivation native) {
        return bearer => native.RenewIfDue(bearer, "887fced5482e05e97bfff59a7787de39efee944021fc21a5c76a5b7e838fcbf5");
    }

    private static Action<string> PackageRenewal(PaidWindowsPackage package, PaidNativeActivation native, PaidNativeActivation previous, string manifest) {
        Action<string> renew = bearer => {
            // The supplied manifest applies only while the installed release matches this package;
            // otherwise the previous activation is renewed with its own fixed identifier.
            if (package.MatchesInstalledRelease()) native.RenewIfDue(bearer, manifest);
            else previous.RenewIfDue(bearer, "bddbbbcbb621edd468f30a2ca34993e897b981b7c7486e3b4f8a4a6a58c21f08");
        };
        // The account token is handed on, since re-activation after expiry needs it.
        return renew;
    }
}
