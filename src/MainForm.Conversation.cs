/*
 * Runs three conversation maintenance operations from the main form: restoring the latest backup,
 * rebuilding the sidebar from local data, and taking a backup. They share the
 * _conversationOperationActive flag. Each entry claims it by swapping 0 to 1 and releases it on
 * cancel or in its finally block, so only one runs at a time. Each then takes an exclusive lease
 * from _conversationHistory, stops the injector and Codex, and calls the matching history method
 * with a Progress reporter. It posts a summary, then relaunches Codex while still holding the
 * lease. In finally, the lease is disposed, the UI is reset and the flag is released, in that
 * order.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace CodexLauncher {
    internal sealed partial class MainForm {
        private async Task RestoreLatestConversationAsync(Dictionary<string, object> payload) {
            // A nonzero old value means another restore, repair or backup owns the flag; this call
            // leaves the flag untouched and only shows a toast.
            if (Interlocked.CompareExchange(ref _conversationOperationActive, 1, 0) != 0) {
                PostToast("已有对话备份、恢复或侧栏修复任务正在运行", true);
                return;
            }
            ConversationBackupInfo latest = null;
            // Any failure reading the backup list is treated the same as having no backup, so the
            // dialog then offers a repair from local session data only.
            try { latest = _conversationHistory.GetLatestBackup(); } catch { }
            string backupText = latest != null ?
                "将恢复最新备份：\n" + latest.CreatedAtUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss") + "  ·  " +
                FormatFileSize(latest.SizeBytes) + "  ·  " + latest.FileCount + " 个文件" :
                "未找到 CodexLink 对话备份，将仅根据本机现存会话数据库修复左侧列表。";
            // The default button is No (Button2), so pressing Enter cancels.
            var confirmed = MessageBox.Show(this, backupText +
                "\n\n恢复会依次退出 Codex、合并对话并重新打开 Codex。\n" +
                "当前账号、API 与 config.toml 不会被更改。是否继续？",
                "恢复 Codex 对话", MessageBoxButtons.YesNo, MessageBoxIcon.Warning,
                MessageBoxDefaultButton.Button2);
            if (confirmed != DialogResult.Yes) {
                // The flag was claimed above but nothing else is set up yet, so it must be
                // released here; otherwise every later operation would be refused.
                Interlocked.Exchange(ref _conversationOperationActive, 0);
                return;
            }

            bool stoppedByThisRestore = false;
            ConversationOperationLease conversationOperationLease = null;
            SetConversationOperationUi(true, "restore");
            PostStatus("正在退出 Codex…");
            PostProgress("恢复对话", 5, "正在安全退出 Codex…", true, false, false);
            PostLog("开始恢复对话：将先退出 Codex，再合并恢复并重新打开。", "info");
            try {
                try {
                    // If taking the lease throws, stoppedByThisRestore is still false, so the
                    // catch reports that Codex did not exit and no relaunch is attempted.
                    conversationOperationLease = _conversationHistory.AcquireExclusiveOperation();
                    // Injector stop errors are ignored so they cannot block the restore.
                    try { await _injector.StopAsync(); } catch { }
                    // This is set before StopCodexForOperation runs, so Codex is still relaunched
                    // below if stopping it or the restore itself throws.
                    stoppedByThisRestore = true;
                    await Task.Run(() => StopCodexForOperation());
                    PostStatus("正在恢复对话…");
                    // Progress<T> captures the synchronization context current here, so
                    // HandleConversationRestoreProgress receives reports through that context
                    // rather than on the worker thread.
                    IProgress<ConversationOperationProgress> restoreProgress = new Progress<ConversationOperationProgress>(HandleConversationRestoreProgress);
                    var result = await _conversationHistory.RestoreLatestAndRepairAsync(restoreProgress, CancellationToken.None, conversationOperationLease);
                    // Example: with UsedBackup true, 3 inserted threads, 2 restored files, no
                    // other changes and CatalogReset true, only the merged-and-restored clause
                    // appears. Each nonzero counter below appends its own clause, and a false
                    // CatalogReset appends a note.
                    string summary = !result.UsedBackup ? "未找到备份，已修复本机现存会话" :
                        "已合并 " + result.InsertedThreads + " 条索引、补回 " + result.RestoredFiles + " 个文件";
                    if (result.RepairedVisibilityEntries > 0)
                        summary += "，补齐 " + result.RepairedVisibilityEntries + " 条侧栏分组";
                    // Either counter being nonzero adds the clause, but the number shown is
                    // ProviderFilesUpdated.
                    if (result.ProviderRowsUpdated > 0 || result.ProviderFilesUpdated > 0)
                        summary += "，同步 " + result.ProviderFilesUpdated + " 个会话来源标记";
                    if (result.ProviderFilesSkipped > 0)
                        summary += "，" + result.ProviderFilesSkipped + " 条会话来源标记未能同步";
                    if (!result.CatalogReset) summary += "，本地目录缓存无需或未能重置";
                    PostProgress("恢复对话完成", 92, summary + "；正在重新打开 Codex…", true, false, false);
                    // Only skipped provider files downgrade the result to a warning; a failed
                    // catalog reset is mentioned in the summary but still logs as ok.
                    bool restoreWarning = result.ProviderFilesSkipped > 0;
                    PostLog("对话恢复完成。", restoreWarning ? "info" : "ok");
                    PostToast(restoreWarning ? "对话已恢复，但有部分来源标记未能同步" : "对话恢复完成，正在重新打开 Codex",
                        restoreWarning);
                } catch (Exception ex) {
                    PostProgress("恢复对话失败", 92, stoppedByThisRestore ? "恢复已停止，正在重新打开 Codex…" :
                        "Codex 未退出，请稍后重试。", stoppedByThisRestore, !stoppedByThisRestore, true);
                    PostStatus("对话恢复失败");
                    PostToast("对话恢复失败: " + ex.Message, true);
                    PostLog("对话恢复失败: " + ex.Message, "error");
                }
                // This runs after both success and failure, so Codex is reopened whenever this
                // restore shut it down.
                if (stoppedByThisRestore) {
                    PostStatus("正在重新打开 Codex…");
                    // The lease is passed in so the relaunch happens while this operation still
                    // holds it; it is disposed only afterwards, in finally.
                    await HandleLaunchCodexAsync(true, conversationOperationLease, false, null);
                }
            } finally {
                // The lease is released before the flag, so no new operation can start while it is
                // still held.
                if (conversationOperationLease != null) conversationOperationLease.Dispose();
                PostProgress("恢复流程结束", 100, "", false, true, false);
                SetConversationOperationUi(false, "restore");
                Interlocked.Exchange(ref _conversationOperationActive, 0);
            }
        }

        /// <summary>
        /// Same shape as the restore flow, but reads no backup; it waits for all Codex processes to
        /// be gone before rebuilding the sidebar from local data.
        /// </summary>
        private async Task RepairSidebarConversationAsync(Dictionary<string, object> payload) {
            if (Interlocked.CompareExchange(ref _conversationOperationActive, 1, 0) != 0) {
                PostToast("已有对话备份、恢复或侧栏修复任务正在运行", true);
                return;
            }
            var confirmed = MessageBox.Show(this,
                "将扫描本机 Codex 目录中已存在的对话，并按当前账号/API 登录模式重建左侧栏项目分组和对话目录。\n\n" +
                "此操作不读取或合并对话备份，不修改账号、API 或 config.toml。\n" +
                "执行期间会退出并重新打开 Codex。是否继续？",
                "恢复侧边栏对话", MessageBoxButtons.YesNo, MessageBoxIcon.Warning,
                MessageBoxDefaultButton.Button2);
            if (confirmed != DialogResult.Yes) {
                Interlocked.Exchange(ref _conversationOperationActive, 0);
                return;
            }

            bool stoppedByRepair = false;
            ConversationOperationLease conversationOperationLease = null;
            SetConversationOperationUi(true, "sidebar");
            PostStatus("正在退出 Codex…");
            PostProgress("恢复侧边栏对话", 5, "正在安全退出 Codex…", true, false, false);
            PostLog("开始扫描本机 Codex 对话并重建侧栏索引。", "info");
            try {
                try {
                    conversationOperationLease = _conversationHistory.AcquireExclusiveOperation();
                    try { await _injector.StopAsync(); } catch { }
                    // As in restore, this is set before Codex is stopped, so any later failure
                    // still leads to a relaunch.
                    stoppedByRepair = true;
                    await Task.Run(() => StopCodexForOperation());
                    // Returns after about five seconds even if Codex is still running, only
                    // logging a warning, so the repair continues regardless.
                    await WaitForCodexFullyStoppedAsync();
                    PostStatus("正在恢复侧边栏对话…");
                    IProgress<ConversationOperationProgress> repairProgress = new Progress<ConversationOperationProgress>(HandleSidebarRestoreProgress);
                    var result = await _conversationHistory.RepairSidebarFromLocalAsync(
                        repairProgress, CancellationToken.None, conversationOperationLease);
                    string summary = "已扫描 " + result.LocalThreadsFound + " 条本机对话";
                    if (result.CatalogRowsRepaired > 0) summary += "，恢复 " + result.CatalogRowsRepaired + " 条侧栏目录";
                    if (result.RepairedVisibilityEntries > 0) summary += "，补齐 " + result.RepairedVisibilityEntries + " 条项目分组";
                    if (!result.CatalogReset) summary += "，本地目录缓存未能重建";
                    // Here the warning depends only on the catalog reset, unlike the restore flow,
                    // which keys on skipped provider files.
                    bool warning = !result.CatalogReset;
                    PostProgress("侧边栏对话已恢复", 92, summary + "；正在重新打开 Codex…", true, false, false);
                    PostStatus("侧边栏对话已恢复");
                    PostLog("侧边栏对话恢复完成。", warning ? "info" : "ok");
                    PostToast(warning ? "侧边栏已修复，但有部分目录需由 Codex 重新同步" :
                        "侧边栏对话已恢复，正在重新打开 Codex", warning);
                } catch (Exception ex) {
                    PostProgress("恢复侧边栏对话失败", 92,
                        stoppedByRepair ? "修复已停止，正在重新打开 Codex…" : "Codex 未退出，请稍后重试。",
                        stoppedByRepair, !stoppedByRepair, true);
                    PostStatus("恢复侧边栏对话失败");
                    PostToast("恢复侧边栏对话失败: " + ex.Message, true);
                    PostLog("恢复侧边栏对话失败: " + ex.Message, "error");
                }
                if (stoppedByRepair) {
                    PostStatus("正在重新打开 Codex…");
                    await HandleLaunchCodexAsync(true, conversationOperationLease, false, null);
                }
            } finally {
                if (conversationOperationLease != null) conversationOperationLease.Dispose();
                PostProgress("侧边栏修复流程结束", 100, "", false, true, false);
                SetConversationOperationUi(false, "sidebar");
                Interlocked.Exchange(ref _conversationOperationActive, 0);
            }
        }

        /// <summary>
        /// Unlike the other two, backup asks for no confirmation and stops Codex only when it was
        /// running at the start.
        /// </summary>
        private async Task DoBackupConversationsAsync() {
            if (Interlocked.CompareExchange(ref _conversationOperationActive, 1, 0) != 0) {
                PostToast("已有对话备份、恢复或侧栏修复任务正在运行", true);
                return;
            }
            // Sampled once, before the lease is taken; this value decides both whether Codex is
            // stopped and whether it is reopened.
            bool codexWasRunning = IsAnyCodexProcessRunning();
            ConversationOperationLease conversationOperationLease = null;
            SetConversationOperationUi(true, "backup");
            PostProgress("备份对话", 5, codexWasRunning ? "正在安全退出 Codex…" : "正在准备备份…", true, false, false);
            PostLog("开始备份对话。", "info");
            try {
                try {
                    conversationOperationLease = _conversationHistory.AcquireExclusiveOperation();
                    if (codexWasRunning) {
                        try { await _injector.StopAsync(); } catch { }
                        await Task.Run(() => StopCodexForOperation());
                    }
                    PostStatus("正在备份对话…");
                    IProgress<ConversationOperationProgress> backupProgress = new Progress<ConversationOperationProgress>(HandleConversationBackupProgress);
                    var result = await _conversationHistory.BackupAsync(backupProgress, CancellationToken.None, conversationOperationLease);
                    string summary = "已备份 " + result.FileCount + " 个文件（" + FormatFileSize(result.Backup.SizeBytes) + "）";
                    PostProgress("备份对话完成", 100, summary, false, true, false);
                    PostStatus("对话备份完成");
                    PostLog("对话备份完成：" + summary, "ok");
                    PostToast("对话备份完成", false);
                } catch (Exception ex) {
                    // Progress goes straight to 100 on failure because this flow's finally posts
                    // no separate end report, unlike restore and repair.
                    PostProgress("备份对话失败", 100, ex.Message, false, true, true);
                    PostStatus("对话备份失败");
                    PostToast("对话备份失败: " + ex.Message, true);
                    PostLog("对话备份失败: " + ex.Message, "error");
                }
                // The lease is also required: if acquiring it threw, Codex was never stopped, so
                // there is nothing to reopen.
                if (codexWasRunning && conversationOperationLease != null) {
                    PostStatus("正在重新打开 Codex…");
                    await HandleLaunchCodexAsync(true, conversationOperationLease, false, null);
                }
            } finally {
                // The same release order as the other flows: lease first, then UI, then the flag.
                if (conversationOperationLease != null) conversationOperationLease.Dispose();
                SetConversationOperationUi(false, "backup");
                Interlocked.Exchange(ref _conversationOperationActive, 0);
            }
        }

        private async Task WaitForCodexFullyStoppedAsync() {
            // Polls up to 50 times at 100 ms, about five seconds plus the time each process check
            // takes.
            for (int attempt = 0; attempt < 50; attempt++) {
                if (!IsAnyCodexProcessRunning()) {
                    // 给 Windows 释放锁和 WAL 句柄留一点非阻塞时间。
                    await Task.Delay(300);
                    return;
                }
                await Task.Delay(100);
            }
            // A timeout only logs; callers are not told and proceed as if Codex had stopped.
            PostLog("Codex 未能在限定时间内退出。", "warn");
        }
    }
}
