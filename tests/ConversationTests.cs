using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace CodexLauncher.Tests
{
    public class ConversationTests
    {
        // A Codex home with a state database, three rollout files (provider "openai") and config.toml on "custom".
        private static string CreateCodexHome(string root)
        {
            // The folder is wiped first because a caller may pass the real CodexHome, so no
            // earlier rollouts or rows survive into the new home.
            if (Directory.Exists(root)) Directory.Delete(root, true);
            var sessions = Directory.CreateDirectory(Path.Combine(root, "sessions", "2026", "12", "01")).FullName;
            File.WriteAllText(Path.Combine(root, "config.toml"), "model_provider = \"custom\"\n\n[model_providers.custom]\nname = \"relay\"\n");
            var db = Path.Combine(root, "state_5.sqlite");
            // The threads table holds one row per conversation. The logs table and its row are a
            // second table whose content is not a conversation.
            SqliteNative.Exec(db, "CREATE TABLE threads (id TEXT PRIMARY KEY, rollout_path TEXT NOT NULL, created_at INTEGER NOT NULL, updated_at INTEGER NOT NULL, source TEXT NOT NULL, model_provider TEXT NOT NULL, cwd TEXT NOT NULL, title TEXT NOT NULL, sandbox_policy TEXT NOT NULL, approval_mode TEXT NOT NULL, tokens_used INTEGER NOT NULL DEFAULT 0, has_user_event INTEGER NOT NULL DEFAULT 0, archived INTEGER NOT NULL DEFAULT 0, archived_at INTEGER, cli_version TEXT NOT NULL DEFAULT '', first_user_message TEXT NOT NULL DEFAULT '');" +
                "CREATE TABLE logs (id INTEGER PRIMARY KEY, message TEXT); INSERT INTO logs (message) VALUES ('not a conversation');");
            for (int i = 1; i <= 3; i++) AddRollout(root, i, true);
            return root;
        }

        /// <summary>
        /// i must be a single digit from 1 to 9, because it is appended as one character to the id
        /// and to the "10-0i" time. With withRow false the rollout file gets no threads row.
        /// </summary>
        private static string AddRollout(string root, int i, bool withRow)
        {
            // For example, i = 4 gives the id ending in 000000000004.
            var id = "0199a000-0000-7000-8000-00000000000" + i;
            var path = Path.Combine(root, "sessions", "2026", "12", "01", "rollout-2026-12-01T10-0" + i + "-00-" + id + ".jsonl");
            File.WriteAllText(path,
                "{\"timestamp\":\"2026-12-01T10:0" + i + ":00Z\",\"type\":\"session_meta\",\"payload\":{\"id\":\"" + id + "\",\"timestamp\":\"2026-12-01T10:0" + i + ":00Z\",\"cwd\":\"/work/project" + i + "\",\"originator\":\"codex_cli_rs\",\"cli_version\":\"0.50.0\",\"source\":\"vscode\",\"model_provider\":\"openai\"}}\n" +
                "{\"type\":\"response_item\",\"payload\":{\"type\":\"message\",\"role\":\"user\",\"content\":[{\"type\":\"input_text\",\"text\":\"question " + i + "\"}]}}\n");
            if (withRow)
            {
                // The row records provider openai, matching the rollout's session_meta, while
                // config.toml selects custom.
                SqliteNative.Exec(Path.Combine(root, "state_5.sqlite"), "INSERT INTO threads (id, rollout_path, created_at, updated_at, source, model_provider, cwd, title, sandbox_policy, approval_mode, has_user_event, first_user_message) VALUES ('" + id + "', '" + path + "', 1796900000, 1796900000, 'vscode', 'openai', '/work/project" + i + "', 'question " + i + "', '{}', 'on-request', 1, 'question " + i + "');");
            }
            return path;
        }

        private static string Query(string root, string sql)
        {
            // Returned values are joined with "|": one value comes back bare, and three rows come
            // back as "a|b|c".
            return string.Join("|", SqliteNative.QueryStrings(Path.Combine(root, "state_5.sqlite"), sql));
        }

        [Fact]
        public void BackupFromThePageMakesOneArchiveAndRefusesASecondOperationMeanwhile()
        {
            TestEnv.FreshAppData();
            var root = CreateCodexHome(TestEnv.CodexHome);
            using (var launcher = new Launcher())
            {
                var mark = launcher.Send(new { action = "backup-conversations" });
                // Sent without retry so that the refusal while the backup runs is observed instead
                // of being resent.
                launcher.Send(new { action = "restore-conversations" }, false);
                launcher.WaitForToast(mark, "对话备份/恢复正在进行");
                launcher.WaitForToast(mark, "对话备份完成");
            }
            // Single() also asserts that exactly one archive was written.
            var archive = Directory.GetFiles(Path.Combine(root, "codexlink-backups"), "codex-conversations-*.zip").Single();
            using (var zip = ZipFile.OpenRead(archive))
            {
                // Separators are normalised because entry names may use either slash.
                var names = zip.Entries.Select(e => e.FullName.Replace('\\', '/')).ToArray();
                Assert.Contains("state_5.sqlite", names);
                Assert.Equal(3, names.Count(n => n.StartsWith("sessions/2026/12/01/rollout-")));
            }
        }

        [Fact]
        public async Task RestoreMergesMissingThreadsAndFilesWithoutOverwritingAndAlignsTheProvider()
        {
            var root = CreateCodexHome(Path.Combine(Path.GetTempPath(), "codex-restore-" + Guid.NewGuid().ToString("N")));
            var history = new ConversationHistoryService(root, "1.7");
            // Taken before the changes below, so the backup holds all three rows and files as
            // created.
            await history.BackupAsync(null, CancellationToken.None, null);

            // Row 2 is deleted, row 3 is renamed, file 1 is deleted and file 3 is extended. The
            // restore should bring back only row 2 and file 1 and keep both local edits.
            SqliteNative.Exec(Path.Combine(root, "state_5.sqlite"), "DELETE FROM threads WHERE id LIKE '%2'; UPDATE threads SET title='renamed here' WHERE id LIKE '%3';");
            var first = Directory.GetFiles(root, "rollout-*1.jsonl", SearchOption.AllDirectories).Single();
            File.Delete(first);
            var third = Directory.GetFiles(root, "rollout-*3.jsonl", SearchOption.AllDirectories).Single();
            File.AppendAllText(third, "{\"type\":\"response_item\",\"payload\":{\"note\":\"kept\"}}\n");

            ConversationRestoreResult result;
            using (var lease = history.AcquireExclusiveOperation())
            {
                // While the first lease is held, a second acquisition must throw.
                Assert.Throws<InvalidOperationException>(() => history.AcquireExclusiveOperation());
                result = await history.RestoreLatestAndRepairAsync(null, CancellationToken.None, lease);
            }
            Assert.True(result.UsedBackup);
            Assert.Equal(1, result.InsertedThreads);
            Assert.Equal(1, result.RestoredFiles);
            Assert.True(File.Exists(first));
            Assert.True(File.Exists(result.SafetyBackupPath));
            Assert.Equal("3", Query(root, "SELECT COUNT(*) FROM threads;"));
            Assert.Equal("renamed here", Query(root, "SELECT title FROM threads WHERE id LIKE '%3';"));
            Assert.Contains("\"kept\"", File.ReadAllText(third));
            // Every row, including the re-inserted one, takes provider custom from config.toml.
            Assert.Equal("custom|custom|custom", Query(root, "SELECT model_provider FROM threads ORDER BY id;"));
            // The provider is also rewritten in the first line, the session_meta, of the restored
            // rollout file.
            Assert.Contains("\"model_provider\":\"custom\"", File.ReadLines(first).First());
        }

        [Fact]
        public async Task SidebarRepairGivesAnOrphanRolloutARowAndItsProjectGrouping()
        {
            var root = CreateCodexHome(Path.Combine(Path.GetTempPath(), "codex-repair-" + Guid.NewGuid().ToString("N")));
            AddRollout(root, 4, false);
            var history = new ConversationHistoryService(root, "1.7");
            var result = await history.RepairSidebarFromLocalAsync(null, CancellationToken.None, null);
            // Three rows plus one orphan file makes 4 threads found, and only the orphan needs a
            // repaired row.
            Assert.Equal(4, result.LocalThreadsFound);
            Assert.Equal(1, result.CatalogRowsRepaired);
            Assert.True(result.CatalogReset);
            Assert.Equal("custom|/work/project4|question 4", Query(root, "SELECT model_provider || '|' || cwd || '|' || title FROM threads WHERE id LIKE '%4';"));
            var state = File.ReadAllText(Path.Combine(root, ".codex-global-state.json"));
            // The global state maps the orphan's thread id to its cwd.
            Assert.Contains("\"0199a000-0000-7000-8000-000000000004\":\"/work/project4\"", state);
            Assert.Contains("\"project-order\":[", state);
        }

        [Fact]
        public async Task RestoreWithoutABackupRepairsFromLocalOnly()
        {
            var root = CreateCodexHome(Path.Combine(Path.GetTempPath(), "codex-nobackup-" + Guid.NewGuid().ToString("N")));
            var result = await new ConversationHistoryService(root, "1.7").RestoreLatestAndRepairAsync(null, CancellationToken.None, null);
            Assert.False(result.UsedBackup);
            Assert.Equal(3, result.LocalThreadsFound);
            // With nothing to restore from, the backups folder must not be created.
            Assert.False(Directory.Exists(Path.Combine(root, "codexlink-backups")));
        }
    }
}
