/*
 * Decides whether an account may use auto-relaunch by reading VIP flags from the bot state the
 * server returns. TryVerifyAccountVip gets a token from the session cache, or logs in with the
 * stored password. It fetches state and, if that fails, retries once after a fresh login. It then
 * hands the state to IsAccountVip, which checks the preferred character or falls back to any VIP
 * character. Every failure returns false with a user-facing reason in the out parameter.
 */
using System;

namespace IxdeVio {

// VIP gate for auto-relaunch.
public static class VipAutoRelaunchGate {
    public const string NonVipMessage = "斷線自動重連僅限 VIP 用戶使用";

    /// <summary>
    /// Null, failed or empty state always counts as not VIP. With a target name, only the first
    /// non-null character whose trimmed name matches case-insensitively decides, and no match
    /// yields false even if another character is VIP. With a blank target, any VIP character makes
    /// the account VIP.
    /// </summary>
    public static bool IsAccountVip(VipBotStateResponse stateResp, string targetCharName) {
        if (stateResp == null || !stateResp.Ok || stateResp.Chars == null || stateResp.Chars.Count == 0) {
            return false;
        }
        string want = (targetCharName ?? "").Trim();
        if (want.Length > 0) {
            foreach (VipBotCharInfo c in stateResp.Chars) {
                if (c == null) { continue; }
                if (string.Equals((c.Name ?? "").Trim(), want, StringComparison.OrdinalIgnoreCase)) {
                    return c.IsVip;
                }
            }
            return false;
        }
        foreach (VipBotCharInfo c in stateResp.Chars) {
            if (c != null && c.IsVip) { return true; }
        }
        return false;
    }

    // Login session first, then query state.
    public static bool TryVerifyAccountVip(
        string apiBase,
        AccountStore.Account acc,
        VipSessionState session,
        out bool isVip,
        out string reason)
    {
        // These defaults mean every early return reports not-VIP with the non-VIP message unless a
        // later step replaces the reason.
        isVip = false;
        reason = NonVipMessage;
        if (acc == null || string.IsNullOrEmpty(acc.User)) {
            reason = "找不到對應帳號，無法驗證 VIP 資格（" + NonVipMessage + "）";
            return false;
        }
        try {
            string token = "";
            if (session != null) {
                session.TryGetToken(acc.User, out token);
            }
            // A missing or empty cached token forces a login, and without a stored password there
            // is no way to obtain one. A new token is written back to the session.
            if (string.IsNullOrEmpty(token)) {
                if (string.IsNullOrEmpty(acc.PwB64)) {
                    reason = "帳號「" + acc.User + "」未儲存密碼，無法驗證 VIP（" + NonVipMessage + "）";
                    return false;
                }
                string pw = AccountStore.Unprotect(acc.PwB64);
                string loginErr;
                bool ok = VipBotClient.Login(apiBase, acc.User, pw, out token, out loginErr);
                if (!ok || string.IsNullOrEmpty(token)) {
                    reason = "帳號登入驗證失敗：" + (string.IsNullOrEmpty(loginErr) ? NonVipMessage : loginErr);
                    return false;
                }
                if (session != null) {
                    session.SetToken(acc.User, token, false, true);
                }
            }

            VipBotStateResponse st = VipBotClient.GetState(apiBase, token, null);
            // A failed state query may come from a stale cached token, so when a password is
            // stored, one fresh login and one more query are tried, and the new token replaces the
            // cached one.
            if (st == null || !st.Ok) {
                if (!string.IsNullOrEmpty(acc.PwB64)) {
                    string pw = AccountStore.Unprotect(acc.PwB64);
                    string newTok, loginErr;
                    if (VipBotClient.Login(apiBase, acc.User, pw, out newTok, out loginErr) && !string.IsNullOrEmpty(newTok)) {
                        if (session != null) {
                            session.SetToken(acc.User, newTok, false, true);
                        }
                        st = VipBotClient.GetState(apiBase, newTok, null);
                    }
                }
            }
            if (st == null || !st.Ok) {
                reason = st != null && !string.IsNullOrEmpty(st.Message)
                    ? st.Message
                    : L10n.T("查詢 VIP 狀態失敗", "Failed to query VIP status");
                return false;
            }
            // A true return means the check completed, not that the account is VIP; callers must
            // read isVip for that.
            isVip = IsAccountVip(st, acc.PreferredChar);
            reason = isVip ? "VIP 有效" : NonVipMessage;
            return true;
        } catch (Exception ex) {
            reason = "VIP 驗證連線異常：" + ex.Message;
            return false;
        }
    }
}
}
