/*
 * Handles web-page requests to create a top-up checkout, switch the active token, toggle
 * official-login mode and import API tokens. Each handler reports progress and results back
 * through status, toast, log and web messages. Token switching and mode toggling share one
 * sequence under an exclusive conversation-history lease: validate, locate the Codex install, stop
 * the injector, stop Codex, change the vault, refresh routes, then relaunch Codex. Every handler
 * catches all exceptions and turns them into user-facing failure messages rather than rethrowing.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace CodexLauncher
{
    internal sealed partial class MainForm : Form
    {
        private async Task HandleTopupCreate(Dictionary<string, object> payload)
        {
            try
            {
                // A missing amount or paymentMethod falls back to 0 or an empty string, and
                // nothing here checks them before they reach the checkout call.
                int amount = GetPayloadInt(payload, "amount", 0);
                string method = GetPayloadString(payload, "paymentMethod", "");
                var created = await _account.CreateTopupCheckoutAsync(amount, method).ConfigureAwait(false);
                string url = GetDictionaryString(created, "url");
                // fields is null when the key is absent or its value is not a Dictionary<string,
                // object>.
                var fields = created.ContainsKey("fields") ? created["fields"] as Dictionary<string, object> : null;
                await ShowPaymentCheckoutInAppAsync(url, fields).ConfigureAwait(false);
                PostWeb(new { type = "topup-payment-opened" });
                PostToast("付款页面已打开，请扫码完成支付", false);
                PostLog("已创建充值订单。", "ok");
            }
            catch (Exception ex)
            {
                // The web page receives the sanitized Chinese text, while the toast below shows
                // the raw exception message.
                PostWeb(new { type = "topup-error", kind = "payment", message = PublicMessageSanitizer.ToChinese(ex.Message) });
                PostToast(ex.Message, true);
                PostLog("充值订单创建失败。", "error");
            }
        }

        private async Task HandleSwitchToken(Dictionary<string, object> payload)
        {
            // The whole switch runs inside Task.Run, so the lease and the blocking stop calls are
            // not held on the caller's context.
            await Task.Run(async () =>
            {
                try
                {
                    // The lease stays open through the relaunch and is passed into
                    // HandleLaunchCodexAsync, so the restart happens within the same exclusive
                    // operation.
                    using (var operationLease = _conversationHistory.AcquireExclusiveOperation())
                    {
                        var profileId = GetPayloadString(payload, "profileId", "");
                        if (string.IsNullOrWhiteSpace(profileId)) throw new InvalidOperationException("未指定令牌。");
                        // Validation comes before anything is stopped, so an unknown profile id
                        // fails without closing Codex.
                        _tokenVault.ValidateProfileSelection(profileId);
                        var before = _tokenVault.GetView();
                        // 已经是当前令牌且不是官方模式时不重复重启。
                        if (before.OfficialMode || before.CurrentId != profileId)
                        {
                            PostStatus("正在切换令牌…");
                            PostLog("正在切换令牌。", "info");
                            // The install is located once and reused for both StopCodex and the
                            // relaunch, and the injector is stopped before Codex itself.
                            var install = await Task.Run(() => _codex.FindInstall()).ConfigureAwait(false);
                            await _injector.StopAsync().ConfigureAwait(false);
                            await Task.Run(() => _codex.StopCodex(install, true)).ConfigureAwait(false);
                            // The selection changes only after both stops succeed; if either
                            // throws, the vault keeps its old profile and the catch block
                            // refreshes the routes UI.
                            _tokenVault.SelectProfile(profileId);
                            RefreshRoutesUi(true);
                            PostStatus("令牌已切换");
                            PostLog("令牌配置已更新，正在重新打开 Codex。", "ok");
                            PostToast("令牌已切换，正在重新打开 Codex", false);
                            await HandleLaunchCodexAsync(true, operationLease, true, install).ConfigureAwait(false);
                        }
                    }
                }
                catch (Exception ex)
                {
                    PostStatus("切换失败");
                    PostToast(ex.Message, true);
                    PostLog("切换令牌失败: " + ex.Message, "error");
                    // Refresh errors are swallowed so that reporting a failure cannot itself throw
                    // out of the background task.
                    try { RefreshRoutesUi(true); } catch { }
                }
            }).ConfigureAwait(false);
        }

        private async Task DoSetOfficialModeAsync(Dictionary<string, object> payload)
        {
            await Task.Run(async () =>
            {
                try
                {
                    using (var operationLease = _conversationHistory.AcquireExclusiveOperation())
                    {
                        // A payload without "enabled" defaults to true, which switches to official
                        // login.
                        bool enabled = ReadBool(payload, "enabled", true);
                        _tokenVault.ValidateOfficialMode(enabled);
                        PostStatus(enabled ? "正在切换官方登录…" : "正在切换 API 模式…");
                        var install = await Task.Run(() => _codex.FindInstall()).ConfigureAwait(false);
                        await _injector.StopAsync().ConfigureAwait(false);
                        await Task.Run(() => _codex.StopCodex(install, true)).ConfigureAwait(false);
                        _tokenVault.SetOfficialMode(enabled);
                        RefreshRoutesUi(true);
                        PostStatus(enabled ? "已切换官方登录" : "已切换 API 模式");
                        PostLog(enabled ? "已切换到官方登录模式，正在重新打开 Codex。" : "已切换回 API 令牌，正在重新打开 Codex。", "ok");
                        // Unlike the token switch, there is no same-state check here, so Codex
                        // restarts even when the mode already matches.
                        await HandleLaunchCodexAsync(true, operationLease, true, install).ConfigureAwait(false);
                    }
                }
                catch (Exception ex)
                {
                    PostStatus("切换失败");
                    PostToast(ex.Message, true);
                    PostLog("切换登录模式失败: " + ex.Message, "error");
                    try { RefreshRoutesUi(true); } catch { }
                }
            }).ConfigureAwait(false);
        }

        private async Task HandleImportApiAsync(bool replaceAll = false)
        {
            try
            {
                PostStep("import-api", "running");
                PostProgress("导入 API", 10, "读取账号令牌…", true, false, false);
                PostStatus("正在导入 API…");
                PostLog("开始导入 8 个 API 令牌…", "info");
                // replaceAll is forwarded unchanged and defaults to false.
                await _tokenImport.ImportAsync(replaceAll).ConfigureAwait(false);
                PostProgress("导入 API 完成", 100, "", false, true, false);
                PostStep("import-api", "success");
                PostStatus("导入完成");
                PostToast("API 已加密保存到 CodexLink", false);
                // A refresh failure after a successful import is ignored, so it is not reported as
                // an import failure.
                try { RefreshRoutesUi(true); } catch { }
            }
            catch (Exception ex)
            {
                var message = PublicMessageSanitizer.ToChinese(ex.Message);
                // This final progress call differs from the success one only in its last flag,
                // which is true here.
                PostProgress("导入 API 失败", 100, message, false, true, true);
                PostStep("import-api", "error");
                PostStatus("导入失败");
                PostToast(message, true);
                PostLog("导入 API 失败：" + message, "error");
            }
        }
    }
}
