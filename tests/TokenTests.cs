using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace CodexLauncher.Tests
{
    public class TokenTests
    {
        /// <summary>
        /// Each entry of "profiles" must be a string, or the cast throws.
        /// </summary>
        private static string[] RouteNames(Dictionary<string, object> routes)
        {
            return ((object[])routes["profiles"]).Cast<string>().ToArray();
        }

        private static string RouteId(Dictionary<string, object> routes, string name)
        {
            // First throws when no route has this name, so a missing route fails the test here
            // rather than sending an empty id.
            return ((object[])routes["routes"]).Cast<Dictionary<string, object>>().First(r => (string)r["name"] == name)["id"].ToString();
        }

        [Fact]
        public void ImportApiSavesTheAccountsEightTokens()
        {
            TestEnv.FreshAppData();
            using (var relay = new Relay("--user alice:password123"))
            using (var launcher = new Launcher())
            {
                launcher.Login(relay);
                var routes = launcher.ImportApi();
                // Assert.Equal on arrays also checks order, so the import must list the four PLUS
                // tokens before the four PRO tokens.
                Assert.Equal(new[] { "GPT-PLUS-1", "GPT-PLUS-2", "GPT-PLUS-3", "GPT-PLUS-4", "GPT-PRO-1", "GPT-PRO-2", "GPT-PRO-3", "GPT-PRO-4" }, RouteNames(routes));
            }
        }

        [Fact]
        public void SelectRouteAndOfficialModeRewriteCodexConfigurationAndRestartCodex()
        {
            TestEnv.FreshAppData();
            TestEnv.RegisterCodexStandIn();
            var config = Path.Combine(TestEnv.CodexHome, "config.toml");
            using (var relay = new Relay("--user alice:password123"))
            using (var launcher = new Launcher())
            {
                // The finally block kills the Codex processes registered above even when an
                // assertion fails, so none outlive the test.
                try
                {
                    launcher.Login(relay);
                    var routes = launcher.ImportApi();
                    var mark = launcher.Send(new { action = "select-route", profileId = RouteId(routes, "GPT-PRO-1") });
                    // Every action that restarts Codex gets a 60000 ms wait for the toast.
                    launcher.WaitForToast(mark, "Codex 已启动并完成注入", 60000);
                    Assert.Contains("name = \"GPT-PRO-1\"", File.ReadAllText(config));
                    Assert.Contains("base_url = \"" + relay.BaseUrl + "/v1\"", File.ReadAllText(config));
                    Assert.Contains("\"auth_mode\":\"apikey\"", File.ReadAllText(Path.Combine(TestEnv.CodexHome, "auth.json")));

                    mark = launcher.Send(new { action = "set-official-mode", enabled = true });
                    launcher.WaitForToast(mark, "Codex 已启动并完成注入", 60000);
                    Assert.Contains("model_provider = \"openai\"", File.ReadAllText(config));
                    Assert.DoesNotContain("model_providers.custom", File.ReadAllText(config));

                    // Turning official mode off must bring back the route chosen before it was
                    // turned on, not a default one.
                    mark = launcher.Send(new { action = "set-official-mode", enabled = false });
                    launcher.WaitForToast(mark, "Codex 已启动并完成注入", 60000);
                    Assert.Contains("name = \"GPT-PRO-1\"", File.ReadAllText(config));

                    // An unknown id is refused with a toast, and no restart is waited for.
                    mark = launcher.Send(new { action = "select-route", profileId = "profile-unknown" });
                    launcher.WaitForToast(mark, "目标令牌不存在，请重新导入。");
                }
                finally
                {
                    TestEnv.KillCodexStandIns();
                }
            }
        }

        [Fact]
        public void CcSwitchImportTakesResponsesProvidersAndResetKeepsOnlyTheAccountTokens()
        {
            TestEnv.FreshAppData();
            // This database sits under the real user profile, not the fresh app data, so the
            // finally block deletes it.
            var db = CcSwitch.Create(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".cc-switch", "cc-switch.db"));
            try
            {
                using (var relay = new Relay("--user alice:password123"))
                using (var launcher = new Launcher())
                {
                    launcher.Login(relay);
                    var mark = launcher.Send(new { action = "import-ccswitch-profiles" });
                    // Create holds one Responses row and one chat row, so one is imported and one
                    // is skipped.
                    launcher.WaitForToast(mark, "导入 1 条，跳过 1 条");
                    Assert.Contains("Relay Responses", RouteNames(launcher.WaitFor(mark, "routes")));

                    launcher.ImportApi();
                    // Resetting drops profiles that came from CC Switch and keeps the eight
                    // account tokens that ImportApi added.
                    mark = launcher.Send(new { action = "reset-api-profiles" });
                    launcher.WaitForToast(mark, "API 已加密保存到 CodexLink");
                    var routes = launcher.WaitFor(mark, "routes");
                    Assert.Equal(8, RouteNames(routes).Length);
                    Assert.DoesNotContain("Relay Responses", RouteNames(routes));
                }
            }
            finally
            {
                File.Delete(db);
            }
        }

        [Fact]
        public void VaultRulesSkipChatProvidersDuplicateKeysAndRetiredNames()
        {
            var dir = TestEnv.FreshAppData();
            // The extra row has the same key as 'p-resp', so it is skipped like the chat row: 1
            // imported, 2 skipped.
            var db = CcSwitch.Create(Path.Combine(dir, "cc-switch.db"), "('p-copy', 'codex', 'Relay Copy', '" + CcSwitch.Responses("https://relay.example.net/v1", "sk-ccswitch-resp-123456") + "', 3, '{}')");
            var vault = new TokenVaultService(Path.Combine(dir, "vault.dat"), Path.Combine(dir, "codex"), db);
            var summary = vault.ImportFromCcSwitch();
            Assert.Equal(1, summary.Imported);
            Assert.Equal(2, summary.Skipped);

            vault.UpsertManagedProfiles(new List<Dictionary<string, object>>
            {
                new Dictionary<string, object> { { "name", "GPT-PLUS-1" }, { "key", "sk-plus" } },
                new Dictionary<string, object> { { "name", "福利GPT-1" }, { "key", "sk-retired" } }
            }, "https://relay.example.net/v1");
            // The retired name is dropped, and the imported profile stays ahead of the managed
            // one.
            Assert.Equal(new[] { "Relay Responses", "GPT-PLUS-1" }, vault.GetView().Profiles.Select(p => p.name).ToArray());
            // An upsert against a plain-http localhost base URL is expected to throw and add
            // nothing.
            Assert.Throws<InvalidOperationException>(() => vault.UpsertManagedProfiles(new List<Dictionary<string, object>>
            {
                new Dictionary<string, object> { { "name", "GPT-PLUS-2" }, { "key", "sk-local" } }
            }, "http://localhost:8080/v1"));
        }
    }

    // A CC Switch database with one Responses provider and one chat-format provider (plus any extra rows).
    internal static class CcSwitch
    {
        /// <summary>
        /// The key and base URL go into a SQL string literal and a JSON string unescaped, so they
        /// must contain no quote or backslash.
        /// </summary>
        public static string Responses(string baseUrl, string key)
        {
            return "{\"auth\":{\"OPENAI_API_KEY\":\"" + key + "\"},\"config\":\"model_provider = \\\"relay\\\"\\nmodel = \\\"gpt-5.6\\\"\\n[model_providers.relay]\\nbase_url = \\\"" + baseUrl + "\\\"\\nwire_api = \\\"responses\\\"\\n\"}";
        }

        /// <summary>
        /// Any existing file is deleted first, so each test sees exactly these rows. The extra row
        /// must be a whole six-value tuple whose (id, app_type) pair is new.
        /// </summary>
        public static string Create(string path, string extraRow = null)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            if (File.Exists(path)) File.Delete(path);
            SqliteNative.Exec(path,
                "CREATE TABLE providers (id TEXT NOT NULL, app_type TEXT NOT NULL, name TEXT NOT NULL, settings_config TEXT NOT NULL, sort_index INTEGER, meta TEXT NOT NULL DEFAULT '{}', PRIMARY KEY (id, app_type));" +
                "INSERT INTO providers (id, app_type, name, settings_config, sort_index, meta) VALUES " +
                "('p-resp', 'codex', 'Relay Responses', '" + Responses("https://relay.example.net/v1", "sk-ccswitch-resp-123456") + "', 1, '{}')," +
                "('p-chat', 'codex', 'Chat Only', '{\"auth\":{\"OPENAI_API_KEY\":\"sk-chat-654321\"},\"config\":\"wire_api = \\\"chat\\\"\",\"apiFormat\":\"openai_chat\"}', 2, '{}')" +
                (extraRow == null ? "" : "," + extraRow) + ";");
            return path;
        }
    }
}
