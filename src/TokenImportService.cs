using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;

namespace CodexLauncher
{
    internal sealed class TokenImportService
    {
        private const string DefaultModel = "gpt-5.6-sol";
        private const string DefaultReasoningEffort = "high";

        private readonly AccountService _account;
        private readonly Action<string, string> _log;
        private readonly TokenVaultService _vault;

        public TokenImportService(AccountService account, Action<string, string> log, TokenVaultService vault)
        {
            _account = account;
            _log = log;
            _vault = vault;
        }

        public async Task ImportAsync(bool replaceAll = false)
        {
            if (!_account.State.LoggedIn)
            {
                throw new InvalidOperationException("请先登录后再导入 API。");
            }

            string baseUrl = (_account.State.BaseUrl ?? "https://api.relay-service.example").TrimEnd('/');
            string openAiBaseUrl = baseUrl + "/v1";
            _log("开始创建/复用 " + TokenTargets.Length + " 个 GPT 令牌…", "info");

            var items = await ListAllTokensAsync().ConfigureAwait(false);
            var changes = new List<string>();
            foreach (var target in TokenTargets)
            {
                string name = target[0];
                string group = target[1];
                var existing = FindByName(items, name);
                var payload = new Dictionary<string, object>();
                payload["name"] = name;
                payload["expired_time"] = -1;
                payload["remain_quota"] = 0;
                payload["unlimited_quota"] = true;
                payload["model_limits_enabled"] = false;
                payload["model_limits"] = "";
                payload["allow_ips"] = "";
                payload["group"] = group;
                payload["cross_group_retry"] = false;

                if (existing != null)
                {
                    long existingId = GetLong(existing, "id");
                    payload["id"] = existingId;
                    bool unchanged = string.Equals(Convert.ToString(existing.ContainsKey("group") ? existing["group"] : ""), group, StringComparison.Ordinal)
                        && GetBool(existing, "unlimited_quota")
                        && GetLong(existing, "expired_time") == -1
                        && !GetBool(existing, "model_limits_enabled")
                        && string.IsNullOrEmpty(Convert.ToString(existing.ContainsKey("model_limits") ? existing["model_limits"] : ""));
                    if (!unchanged)
                    {
                        await _account.RequestJsonAsync("PUT", "/api/token/", payload).ConfigureAwait(false);
                        changes.Add(name + ":updated");
                    }
                    else
                    {
                        changes.Add(name + ":reused");
                    }
                }
                else
                {
                    await _account.RequestJsonAsync("POST", "/api/token/", payload).ConfigureAwait(false);
                    changes.Add(name + ":created");
                }
            }

            items = await ListAllTokensAsync().ConfigureAwait(false);
            var targetRows = new List<Dictionary<string, object>>();
            var ids = new List<object>();
            foreach (var target in TokenTargets)
            {
                var found = FindByName(items, target[0]);
                if (found == null)
                {
                    throw new InvalidOperationException("创建后未找到令牌: " + target[0]);
                }
                long id = GetLong(found, "id");
                ids.Add(id);
                var row = new Dictionary<string, object>();
                row["id"] = id;
                row["name"] = target[0];
                row["group"] = target[1];
                targetRows.Add(row);
            }

            _log("正在批量获取密钥…", "info");
            Dictionary<string, object> keyResponse = null;
            Exception batchError = null;
            try
            {
                var payload = new Dictionary<string, object>();
                payload["ids"] = ids.ToArray();
                keyResponse = await _account.RequestJsonAsync("POST", "/api/token/batch/keys", payload).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                batchError = ex;
            }

            if (keyResponse == null)
            {
                _log("批量获取密钥失败，改用逐个获取：" + PublicMessageSanitizer.ToChinese(batchError == null ? "未知错误" : batchError.Message), "info");
                var mapped = new Dictionary<string, object>();
                foreach (object rawId in ids)
                {
                    long id = Convert.ToInt64(rawId, CultureInfo.InvariantCulture);
                    var one = await _account.RequestJsonAsync("POST", "/api/token/" + id + "/key", null).ConfigureAwait(false);
                    string value = one.ContainsKey("key") ? Convert.ToString(one["key"]) : (one.ContainsKey("token") ? Convert.ToString(one["token"]) : "");
                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        mapped[id.ToString(CultureInfo.InvariantCulture)] = value;
                    }
                }
                keyResponse = new Dictionary<string, object>();
                keyResponse.Add("keys", mapped);
            }

            object keyObj = null;
            if (keyResponse.ContainsKey("keys"))
            {
                keyObj = keyResponse["keys"];
            }
            else if (keyResponse.ContainsKey("value"))
            {
                keyObj = keyResponse["value"];
            }
            else
            {
                keyObj = keyResponse;
            }

            var profiles = new List<Dictionary<string, object>>();
            foreach (var row in targetRows)
            {
                string key = PickKey(keyObj, row);
                if (string.IsNullOrWhiteSpace(key) || key == "sk" || key == "sk-")
                {
                    _log("跳过空密钥: " + row["name"], "error");
                    continue;
                }
                row["key"] = NormalizeApiKey(key);
                profiles.Add(row);
            }

            if (profiles.Count != TokenTargets.Length)
            {
                throw new InvalidOperationException("没有拿到完整的 " + TokenTargets.Length + " 个 API 密钥，未保存令牌。");
            }

            foreach (string change in changes)
            {
                _log(change, "info");
            }

            if (replaceAll)
            {
                _vault.ReplaceWithManagedProfiles(profiles, openAiBaseUrl);
            }
            else
            {
                _vault.UpsertManagedProfiles(profiles, openAiBaseUrl);
            }
            _log(replaceAll ? "API 令牌已清空并重新加密保存。" : "API 令牌已加密保存。", "ok");
        }

        public async Task<ApiImportResult> ImportApiAsync(string json)
        {
            try
            {
                await ImportAsync(false).ConfigureAwait(false);
                return new ApiImportResult { Ok = true, Imported = TokenTargets.Length, Message = "API 令牌已加密保存。", AccountBalanceText = _account.State.BalanceText };
            }
            catch (Exception ex)
            {
                return new ApiImportResult { Message = PublicMessageSanitizer.ToChinese(ex.Message) };
            }
        }

        public void RecoverTokenFromPaymentOrder(string orderNo, string tokenKey)
        {
            try
            {
                string baseUrl = (_account.State.BaseUrl ?? "").TrimEnd('/');
                var token = new Dictionary<string, object>();
                token["name"] = "ORDER-" + (orderNo ?? "").Trim();
                token["key"] = NormalizeApiKey(tokenKey);
                _vault.UpsertManagedProfiles(new List<Dictionary<string, object>> { token }, baseUrl + "/v1");
                _log("已从充值订单 " + orderNo + " 找回 API 令牌。", "ok");
            }
            catch (Exception ex)
            {
                _log("找回订单令牌失败: " + PublicMessageSanitizer.ToChinese(ex.Message), "error");
            }
        }

        private async Task<List<Dictionary<string, object>>> ListAllTokensAsync()
        {
            var items = new List<Dictionary<string, object>>();
            for (int page = 1; page < 100; page++)
            {
                var response = await _account.RequestJsonAsync("GET", "/api/token/?p=" + page + "&page_size=100", null).ConfigureAwait(false);
                object rawItems = null;
                if (response.ContainsKey("items")) rawItems = response["items"];
                else if (response.ContainsKey("data")) rawItems = response["data"];
                else if (response.ContainsKey("value")) rawItems = response["value"];
                var pageItems = ToDictList(rawItems);
                items.AddRange(pageItems);
                long total = 0;
                try
                {
                    if (response.ContainsKey("total")) total = Convert.ToInt64(response["total"]);
                }
                catch
                {
                }
                if (pageItems.Count < 100 || (total > 0 && page * 100L >= total)) break;
            }
            return items;
        }

        private static Dictionary<string, object> FindByName(List<Dictionary<string, object>> items, string name)
        {
            foreach (var item in items)
            {
                string value = item.ContainsKey("name") ? Convert.ToString(item["name"]) : "";
                if (string.Equals(value, name, StringComparison.Ordinal))
                {
                    return item;
                }
            }
            return null;
        }

        private static string PickKey(object keysObj, Dictionary<string, object> token)
        {
            long id = GetLong(token, "id");
            string name = Convert.ToString(token["name"]);
            var map = keysObj as Dictionary<string, object>;
            if (map != null)
            {
                string idKey = id.ToString(CultureInfo.InvariantCulture);
                if (map.ContainsKey(idKey)) return Convert.ToString(map[idKey]);
                if (map.ContainsKey(Convert.ToString(id))) return Convert.ToString(map[Convert.ToString(id)]);
                foreach (var e in map)
                {
                    if (e.Key == idKey || e.Key == name) return Convert.ToString(e.Value);
                    var dict = e.Value as Dictionary<string, object>;
                    if (dict != null && GetLong(dict, "id") == id) return Convert.ToString(dict.ContainsKey("key") ? dict["key"] : "");
                }
            }
            object[] arr = keysObj as object[];
            if (arr == null && keysObj is ArrayList) arr = ((ArrayList)keysObj).ToArray();
            if (arr != null)
            {
                foreach (object rawItem in arr)
                {
                    var dict = rawItem as Dictionary<string, object>;
                    if (dict == null) continue;
                    if (GetLong(dict, "id") != id)
                    {
                        string itemName = Convert.ToString(dict.ContainsKey("name") ? dict["name"] : "");
                        if (!string.Equals(itemName, name, StringComparison.Ordinal)) continue;
                    }
                    return Convert.ToString(dict.ContainsKey("key") ? dict["key"] : (dict.ContainsKey("value") ? dict["value"] : ""));
                }
            }
            return "";
        }

        private static string NormalizeApiKey(string value)
        {
            value = (value ?? "").Trim();
            if (value.StartsWith("sk-", StringComparison.OrdinalIgnoreCase)) return value;
            if (value.StartsWith("sk", StringComparison.OrdinalIgnoreCase)) return "sk-" + value.Substring(2).TrimStart('-');
            return "sk-" + value;
        }

        private static List<Dictionary<string, object>> ToDictList(object itemsObj)
        {
            var result = new List<Dictionary<string, object>>();
            if (itemsObj == null) return result;
            object[] arr = itemsObj as object[];
            if (arr == null && itemsObj is ArrayList) arr = ((ArrayList)itemsObj).ToArray();
            if (arr == null) return result;
            foreach (object raw in arr)
            {
                var dict = raw as Dictionary<string, object>;
                if (dict != null) result.Add(dict);
            }
            return result;
        }

        private static long GetLong(Dictionary<string, object> d, string key)
        {
            if (d == null || !d.ContainsKey(key) || d[key] == null) return 0;
            try { return Convert.ToInt64(d[key]); } catch { return 0; }
        }

        private static bool GetBool(Dictionary<string, object> d, string key)
        {
            if (d == null || !d.ContainsKey(key) || d[key] == null) return false;
            try { return Convert.ToBoolean(d[key]); } catch { return false; }
        }

        private static readonly string[][] TokenTargets = new string[][]
        {
            new string[] { "GPT-PLUS-1", "A丨GPT-plus-1" },
            new string[] { "GPT-PLUS-2", "A丨GPT-plus-2" },
            new string[] { "GPT-PLUS-3", "A丨GPT-plus-3" },
            new string[] { "GPT-PLUS-4", "A丨GPT-plus-4" },
            new string[] { "GPT-PRO-1", "B丨GPT-Pro-1" },
            new string[] { "GPT-PRO-2", "B丨GPT-Pro-2" },
            new string[] { "GPT-PRO-3", "B丨GPT-Pro-3" },
            new string[] { "GPT-PRO-4", "B丨GPT-Pro-4" }
        };
    }

    internal sealed class ApiImportResult
    {
        public bool Ok;
        public int Imported;
        public string Message = "";
        public string AccountBalanceText = "";
    }
}
