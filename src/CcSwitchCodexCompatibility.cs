/*
 * Turns a provider's name, endpoint, key and model choice into a settings JSON, then writes that
 * JSON's auth and config parts into auth.json and config.toml under codexHome.
 * BuildManagedProviderSettings produces the JSON that ApplyProviderSettings parses.
 * ApplyProviderSettings first forces the model choices through ApplyModelSelection. It then either
 * writes only config.toml, with the key injected by PrepareProviderConfig, or writes auth.json
 * followed by config.toml and restores the old auth.json if the second write fails. The TOML
 * helpers work line by line on "\n"-normalized text, treating everything before the first [table]
 * header as top level, and every file is written to a temp file first and then swapped into place.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace CodexLauncher
{
    internal static class CcSwitchCodexCompatibility
    {
        /// <summary>
        /// MaxJsonLength is raised to int.MaxValue so large settings files and payloads are not
        /// rejected by the serializer's default length limit.
        /// </summary>
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };

        /// <summary>
        /// The id depends only on the trimmed, lower-cased name, so "  My Provider" and "my
        /// provider" give the same id. The first 12 bytes of the SHA-256 digest become 24 lowercase
        /// hex characters after the "codexlink-" prefix. A null, empty or whitespace name throws.
        /// </summary>
        internal static string CreateStableManagedProviderId(string providerName)
        {
            string normalizedName = (providerName ?? string.Empty).Trim().ToLowerInvariant();
            if (normalizedName.Length == 0) throw new ArgumentException("Provider name is required.", "providerName");
            byte[] hash;
            using (SHA256 sha = SHA256.Create()) hash = sha.ComputeHash(Encoding.UTF8.GetBytes(normalizedName));
            StringBuilder hex = new StringBuilder(24);
            for (int i = 0; i < 12; i++) hex.Append(hash[i].ToString("x2"));
            return "codexlink-" + hex;
        }

        /// <summary>
        /// Builds the JSON shape that ApplyProviderSettings expects: "auth" holds the trimmed key
        /// under OPENAI_API_KEY, "config" holds a TOML document selecting one "custom" provider
        /// table, and "base_url" repeats the trimmed endpoint. Only the endpoint is required; a
        /// null name, model, effort or key becomes an empty string. Each TOML value is escaped so a
        /// quote or backslash cannot end the string early.
        /// </summary>
        internal static string BuildManagedProviderSettings(string apiKey, string providerName, string endpointUrl, string model, string reasoningEffort)
        {
            string normalizedEndpoint = (endpointUrl ?? string.Empty).Trim();
            if (normalizedEndpoint.Length == 0) throw new ArgumentException("Endpoint is required.", "endpointUrl");
            string escapedName = EscapeTomlString((providerName ?? string.Empty).Trim());
            string escapedEndpoint = EscapeTomlString(normalizedEndpoint);
            string config =
                "model_provider = \"custom\"\n" +
                "model = \"" + EscapeTomlString((model ?? string.Empty).Trim()) + "\"\n" +
                "model_reasoning_effort = \"" + EscapeTomlString((reasoningEffort ?? string.Empty).Trim()) + "\"\n" +
                "disable_response_storage = true\n\n" +
                "[model_providers.custom]\n" +
                "name = \"" + escapedName + "\"\n" +
                "base_url = \"" + escapedEndpoint + "\"\n" +
                "wire_api = \"responses\"\n" +
                "requires_openai_auth = true\n";
            Dictionary<string, object> auth = new Dictionary<string, object>();
            auth["auth_mode"] = "apikey";
            auth["OPENAI_API_KEY"] = (apiKey ?? string.Empty).Trim();
            Dictionary<string, object> settings = new Dictionary<string, object>();
            settings["auth"] = auth;
            settings["config"] = config;
            settings["base_url"] = normalizedEndpoint;
            return Json.Serialize(settings);
        }

        /// <summary>
        /// Returns true when only config.toml was written and auth.json was left as it was, and
        /// false when both files were written. Throws if the JSON is not an object, lacks an auth
        /// object, or has a blank config.
        /// </summary>
        public static bool ApplyProviderSettings(
            string codexHome,
            string ccSwitchSettingsPath,
            string category,
            string providerSettingsJson,
            string forcedModel = null,
            string forcedReasoningEffort = null)
        {
            Dictionary<string, object> settings = Json.DeserializeObject(providerSettingsJson) as Dictionary<string, object>;
            if (settings == null) throw new InvalidOperationException("无法解析 CC Switch 供应商配置。");
            Dictionary<string, object> auth = settings.ContainsKey("auth") ? settings["auth"] as Dictionary<string, object> : null;
            string config = settings.ContainsKey("config") ? Convert.ToString(settings["config"]) : "";
            if (auth == null) throw new InvalidOperationException("CC Switch 供应商配置缺少 auth 字段。");
            if (string.IsNullOrWhiteSpace(config)) throw new InvalidOperationException("CC Switch 供应商配置缺少 config.toml 内容。");
            // The forced model and effort are applied before either branch, so both the
            // preserved-auth path and the full write see them.
            config = ApplyModelSelection(config, forcedModel, forcedReasoningEffort);

            Directory.CreateDirectory(codexHome);
            string authPath = Path.Combine(codexHome, "auth.json");
            string configPath = Path.Combine(codexHome, "config.toml");
            // The existing auth.json is kept only when the settings file enables preservation and
            // the provider is not an "official" one carrying its own login values. An official
            // provider whose auth holds only auth_mode still takes the preserve path.
            bool preserveOfficialAuth = ReadPreserveOfficialAuthSetting(ccSwitchSettingsPath);
            bool writeProviderLogin = string.Equals(category, "official", StringComparison.Ordinal) && HasLoginMaterial(auth);
            if (preserveOfficialAuth && !writeProviderLogin)
            {
                // With auth.json left untouched, the provider's key has to travel inside
                // config.toml instead, as a bearer token line.
                string preserveApiKey = auth.ContainsKey("OPENAI_API_KEY") ? Convert.ToString(auth["OPENAI_API_KEY"]) : "";
                string preservedConfig = PrepareProviderConfig(config, preserveApiKey);
                AtomicWriteText(configPath, preservedConfig);
                return true;
            }

            // The old auth.json bytes are captured before overwriting so that a failed config
            // write can roll back. Because auth is written first, a failure there throws before
            // config.toml is touched.
            byte[] previousAuth = File.Exists(authPath) ? File.ReadAllBytes(authPath) : null;
            AtomicWriteText(authPath, Json.Serialize(auth));
            try
            {
                AtomicWriteText(configPath, config);
            }
            catch
            {
                // If no auth.json existed before, rolling back means deleting it. Delete errors
                // are swallowed so that the original exception from the config write is the one
                // rethrown.
                if (previousAuth == null)
                {
                    try { File.Delete(authPath); } catch { }
                }
                else
                {
                    AtomicWriteBytes(authPath, previousAuth);
                }
                throw;
            }
            return false;
        }

        /// <summary>
        /// Any auth entry other than auth_mode counts as login material when its value is a
        /// non-blank string, a non-empty collection, or any other non-null value such as a number
        /// or boolean. For example, {auth_mode:"apikey", OPENAI_API_KEY:"  "} gives false.
        /// </summary>
        private static bool HasLoginMaterial(Dictionary<string, object> auth)
        {
            foreach (KeyValuePair<string, object> pair in auth)
            {
                if (string.Equals(pair.Key, "auth_mode", StringComparison.Ordinal)) continue;
                object value = pair.Value;
                if (value == null) continue;
                string text = value as string;
                if (text != null)
                {
                    if (!string.IsNullOrWhiteSpace(text)) return true;
                    continue;
                }
                ICollection collection = value as ICollection;
                if (collection != null)
                {
                    if (collection.Count > 0) return true;
                    continue;
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// A blank path, a missing file, a read or parse failure, a non-object root, a missing key
        /// or a value that cannot convert all yield false, so preservation happens only when the
        /// setting is explicitly true.
        /// </summary>
        internal static bool ReadPreserveOfficialAuthSetting(string settingsPath)
        {
            if (string.IsNullOrWhiteSpace(settingsPath) || !File.Exists(settingsPath)) return false;
            try
            {
                Dictionary<string, object> settings = Json.DeserializeObject(File.ReadAllText(settingsPath, Encoding.UTF8)) as Dictionary<string, object>;
                object value;
                return settings != null && settings.TryGetValue("preserveCodexOfficialAuthOnSwitch", out value) && Convert.ToBoolean(value);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Injects the key as an experimental_bearer_token line; a blank key returns the config
        /// exactly as given. If model_provider is missing or reserved, or its
        /// [model_providers.&lt;id&gt;] table is absent, the token goes to the top level instead.
        /// Results use "\n" line endings and end with a newline.
        /// </summary>
        internal static string PrepareProviderConfig(string configText, string apiKey)
        {
            if (string.IsNullOrWhiteSpace(configText)) throw new InvalidOperationException("Codex 第三方供应商缺少 config.toml 配置。");
            if (string.IsNullOrWhiteSpace(apiKey)) return configText;
            string normalized = NormalizeNewlines(configText);
            string providerId = ReadTopLevelString(normalized, "model_provider");
            if (string.IsNullOrWhiteSpace(providerId) || IsReservedProviderId(providerId)) return UpsertTopLevelToken(normalized, apiKey);

            string[] lines = normalized.Split(new[] { '\n' });
            string targetTable = "model_providers." + providerId;
            int tableStart = -1;
            int tableEnd = lines.Length;
            // Finds the target header, then stops at the next header of any kind, including a
            // dotted subtable of the target. tableEnd is therefore the first line after the
            // table's body, or lines.Length when the table runs to the end of the file.
            for (int i = 0; i < lines.Length; i++)
            {
                string table = ReadTableName(lines[i]);
                if (table != null)
                {
                    if (tableStart >= 0)
                    {
                        tableEnd = i;
                        break;
                    }
                    if (string.Equals(table, targetTable, StringComparison.Ordinal)) tableStart = i;
                }
            }
            if (tableStart < 0) return UpsertTopLevelToken(normalized, apiKey);

            string tokenLine = "experimental_bearer_token = \"" + EscapeTomlString(apiKey.Trim()) + "\"";
            // An existing token line inside the table is replaced in place, and all other lines
            // are kept unchanged.
            for (int i = tableStart + 1; i < tableEnd; i++)
            {
                if (IsAssignment(lines[i], "experimental_bearer_token"))
                {
                    lines[i] = tokenLine;
                    return JoinLines(lines);
                }
            }
            // Otherwise the token is inserted just before the next header, after any trailing
            // blank lines of the table. For example, ["[model_providers.a]", "base_url = \"u\"",
            // "", "[x]"] gives tableEnd 3, so the token lands between the blank line and "[x]".
            List<string> updated = new List<string>(lines.Length + 1);
            for (int i = 0; i < lines.Length; i++)
            {
                if (i == tableEnd) updated.Add(tokenLine);
                updated.Add(lines[i]);
            }
            // When the table is the last one, the loop never reaches tableEnd, so the token is
            // appended at the end.
            if (tableEnd == lines.Length) updated.Add(tokenLine);
            return JoinLines(updated.ToArray());
        }

        /// <summary>
        /// Only non-blank overrides are written, each trimmed, with the model upserted before the
        /// effort. A blank config is returned as given, without newline normalization.
        /// </summary>
        internal static string ApplyModelSelection(string configText, string model, string reasoningEffort)
        {
            if (string.IsNullOrWhiteSpace(configText)) return configText;
            string normalized = NormalizeNewlines(configText);
            if (!string.IsNullOrWhiteSpace(model)) normalized = UpsertTopLevelString(normalized, "model", model.Trim());
            if (!string.IsNullOrWhiteSpace(reasoningEffort)) normalized = UpsertTopLevelString(normalized, "model_reasoning_effort", reasoningEffort.Trim());
            return normalized;
        }

        /// <summary>
        /// Replaces the first top-level assignment of key and drops later top-level duplicates. If
        /// there is none, inserts the assignment just before the first header, or at the end when
        /// there are no headers. Lines inside tables are left alone even if they assign the same
        /// key: for key model, "a=1\n[t]\nmodel=\"x\"" becomes "a=1\nmodel =
        /// \"v\"\n[t]\nmodel=\"x\"\n".
        /// </summary>
        private static string UpsertTopLevelString(string config, string key, string value)
        {
            string[] lines = NormalizeNewlines(config).Split(new[] { '\n' });
            List<string> updated = new List<string>(lines.Length + 1);
            string assignment = key + " = \"" + EscapeTomlString(value) + "\"";
            bool replaced = false;
            bool inTable = false;
            foreach (string line in lines)
            {
                // Once any header is seen, every later line counts as inside a table, since TOML
                // has no way back to the top level.
                if (ReadTableName(line) != null) inTable = true;
                if (!inTable && IsAssignment(line, key))
                {
                    if (!replaced)
                    {
                        updated.Add(assignment);
                        replaced = true;
                    }
                    continue;
                }
                if (inTable && !replaced)
                {
                    updated.Add(assignment);
                    replaced = true;
                }
                updated.Add(line);
            }
            if (!replaced) updated.Add(assignment);
            return JoinLines(updated.ToArray());
        }

        /// <summary>
        /// Replaces the first top-level token line if one exists, otherwise inserts one before the
        /// first header or appends it. Callers pass text whose newlines are already normalized.
        /// </summary>
        private static string UpsertTopLevelToken(string config, string apiKey)
        {
            string[] lines = config.Split(new[] { '\n' });
            string tokenLine = "experimental_bearer_token = \"" + EscapeTomlString(apiKey.Trim()) + "\"";
            int insertionIndex = lines.Length;
            for (int i = 0; i < lines.Length; i++)
            {
                if (ReadTableName(lines[i]) != null)
                {
                    insertionIndex = i;
                    break;
                }
                if (IsAssignment(lines[i], "experimental_bearer_token"))
                {
                    lines[i] = tokenLine;
                    return JoinLines(lines);
                }
            }
            List<string> updated = new List<string>(lines.Length + 1);
            for (int i = 0; i < lines.Length; i++)
            {
                if (i == insertionIndex) updated.Add(tokenLine);
                updated.Add(lines[i]);
            }
            if (insertionIndex == lines.Length) updated.Add(tokenLine);
            return JoinLines(updated.ToArray());
        }

        /// <summary>
        /// Returns the first top-level value for key in either quote style, or "" if there is none.
        /// Empty quotes, or values containing a quote character, do not match.
        /// </summary>
        private static string ReadTopLevelString(string config, string key)
        {
            foreach (string line in config.Split(new[] { '\n' }))
            {
                if (ReadTableName(line) != null) break;
                Match match = Regex.Match(line, @"^\s*" + Regex.Escape(key) + @"\s*=\s*[\""']([^\""']+)[\""']");
                if (match.Success) return match.Groups[1].Value.Trim();
            }
            return "";
        }

        /// <summary>
        /// A header is a whole line of the form [name], optionally followed by a # comment; the
        /// trimmed name is returned, and null for any other line.
        /// </summary>
        private static string ReadTableName(string line)
        {
            Match match = Regex.Match(line ?? "", @"^\s*\[([^\]]+)\]\s*(?:#.*)?$");
            return match.Success ? match.Groups[1].Value.Trim() : null;
        }

        /// <summary>
        /// The key must be followed directly by optional spaces and "=", so model_provider does not
        /// count as an assignment of model.
        /// </summary>
        private static bool IsAssignment(string line, string key)
        {
            return Regex.IsMatch(line ?? "", @"^\s*" + Regex.Escape(key) + @"\s*=");
        }

        /// <summary>
        /// Ids are compared case-insensitively; a reserved id sends the token to the top level
        /// rather than into a provider table.
        /// </summary>
        private static bool IsReservedProviderId(string id)
        {
            foreach (string reserved in new[] { "openai", "openai-chatgpt", "azure", "oss" })
            {
                if (string.Equals(id, reserved, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        /// <summary>
        /// Backslashes are escaped before quotes, so the backslashes added for quotes are not
        /// doubled again.
        /// </summary>
        private static string EscapeTomlString(string value)
        {
            return (value ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"");
        }

        /// <summary>
        /// CRLF is replaced before a lone CR, so each CRLF pair becomes one "\n" instead of two.
        /// </summary>
        private static string NormalizeNewlines(string value)
        {
            return (value ?? "").Replace("\r\n", "\n").Replace("\r", "\n");
        }

        /// <summary>
        /// Text that ended in a newline splits into a final empty element, so joining already ends
        /// with "\n" and no second one is added.
        /// </summary>
        private static string JoinLines(string[] lines)
        {
            string joined = string.Join("\n", lines);
            return joined.EndsWith("\n", StringComparison.Ordinal) ? joined : joined + "\n";
        }

        private static void AtomicWriteText(string path, string text)
        {
            // Writes UTF-8 without a byte order mark.
            AtomicWriteBytes(path, new UTF8Encoding(false).GetBytes(text ?? ""));
        }

        /// <summary>
        /// Writes the bytes to a uniquely named hidden temp file in the target's directory.
        /// File.Replace then swaps it over an existing target, or File.Move is used when there is
        /// no target. The finally block deletes the temp file if the swap failed and ignores errors
        /// from that cleanup.
        /// </summary>
        private static void AtomicWriteBytes(string path, byte[] bytes)
        {
            string directory = Path.GetDirectoryName(path);
            Directory.CreateDirectory(directory);
            string tempPath = Path.Combine(directory, "." + Path.GetFileName(path) + ".codexlink-" + Guid.NewGuid().ToString("N") + ".tmp");
            File.WriteAllBytes(tempPath, bytes);
            try
            {
                if (File.Exists(path)) File.Replace(tempPath, path, null, true);
                else File.Move(tempPath, path);
            }
            finally
            {
                try { if (File.Exists(tempPath)) File.Delete(tempPath); } catch { }
            }
        }
    }
}
