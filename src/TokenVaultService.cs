using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace CodexLauncher
{
  internal sealed class TokenVaultService
  {
    private const string DefaultModel = "gpt-5.6-sol";
    private const string DefaultReasoningEffort = "high";

    private readonly object _gate = new object();
    private readonly string _vaultPath;
    private readonly string _codexHome;
    private readonly string _ccSwitchDbPath;
    private readonly JavaScriptSerializer _json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
    private TokenVaultState _state;

    public TokenVaultService()
      : this(
          Path.Combine(AppPaths.Root, "token-vault.dat"),
          Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".codex"),
          Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".cc-switch", "cc-switch.db"))
    {
    }

    internal TokenVaultService(string vaultPath, string codexHome, string ccSwitchDbPath)
    {
      _vaultPath = vaultPath;
      _codexHome = codexHome;
      _ccSwitchDbPath = ccSwitchDbPath;
      _state = LoadState();
    }

    public TokenImportSummary Initialize()
    {
      lock (_gate)
      {
        bool dirty = CaptureOfficialAuthFromLive(false);
        var summary = new TokenImportSummary();

        if (_state.SchemaVersion < 2)
        {
          RemoveLegacyAutomaticCcSwitchProfiles();
          _state.SchemaVersion = 2;
          dirty = true;
        }

        if (!_state.MigrationCompleted)
        {
          string currentProvider = ReadCurrentModelProvider();
          bool hasSavedOfficialLogin = !String.IsNullOrWhiteSpace(_state.OfficialAuthBase64);
          _state.OfficialMode = IsOfficialProvider(currentProvider)
            || (String.IsNullOrWhiteSpace(currentProvider) && hasSavedOfficialLogin);
          _state.MigrationCompleted = true;
          dirty = true;
        }

        if (RemoveRetiredManagedProfiles())
        {
          dirty = true;
        }

        if (dirty) SaveState();
        return summary;
      }
    }

    public TokenVaultView GetView()
    {
      lock (_gate)
      {
        CaptureOfficialAuthFromLive(false);
        var profiles = new List<TokenProfileView>();
        foreach (var profile in _state.Profiles)
        {
          profiles.Add(new TokenProfileView
          {
            id = profile.Id,
            name = profile.Name,
            source = profile.Source
          });
        }

        profiles.Sort(delegate(TokenProfileView a, TokenProfileView b)
        {
          int compare = String.Compare(a.source, b.source, StringComparison.OrdinalIgnoreCase);
          return compare != 0 ? compare : String.Compare(a.name, b.name, StringComparison.OrdinalIgnoreCase);
        });

        return new TokenVaultView
        {
          Profiles = profiles.ToArray(),
          CurrentId = _state.CurrentProfileId ?? "",
          OfficialMode = _state.OfficialMode,
          OfficialAvailable = !String.IsNullOrWhiteSpace(_state.OfficialAuthBase64),
          CcSwitchImportAvailable = File.Exists(_ccSwitchDbPath)
        };
      }
    }

    // Upserts account profiles by their name and preserves other local profiles.
    public void UpsertManagedProfiles(List<Dictionary<string, object>> tokens, string endpointUrl)
    {
      if (tokens == null || tokens.Count == 0)
      {
        throw new InvalidOperationException("没有可保存的 API 令牌。");
      }
      ValidateEndpoint(endpointUrl);

      lock (_gate)
      {
        RemoveRetiredManagedProfiles();
        foreach (var token in tokens)
        {
          string name = GetString(token, "name");
          string key = GetString(token, "key");
          if (String.IsNullOrWhiteSpace(name) || String.IsNullOrWhiteSpace(key)) continue;
          if (IsRetiredManagedName(name)) continue;

          string id = StableId("account", name);
          Upsert(new TokenProfileRecord
          {
            Id = id,
            Name = name.Trim(),
            Source = "CodexLink",
            SourceId = name.Trim(),
            EndpointUrl = endpointUrl.Trim(),
            Model = DefaultModel,
            ReasoningEffort = DefaultReasoningEffort,
            ApiKey = key.Trim()
          });
        }

        SaveState();
      }
    }

    // Atomically replaces managed account profiles and preserves/selects the
    // active profile when it survives the replacement.
    public void ReplaceWithManagedProfiles(List<Dictionary<string, object>> tokens, string endpointUrl)
    {
      if (tokens == null || tokens.Count == 0)
      {
        throw new InvalidOperationException("没有可保存的 API 令牌。");
      }
      ValidateEndpoint(endpointUrl);

      lock (_gate)
      {
        var replacement = new List<TokenProfileRecord>();
        foreach (var token in tokens)
        {
          TokenProfileRecord profile = CreateManagedProfile(token, endpointUrl);
          if (profile != null) replacement.Add(profile);
        }

        if (replacement.Count == 0)
        {
          throw new InvalidOperationException("没有可保存的 API 令牌。");
        }

        string previousCurrent = _state.CurrentProfileId;
        _state.Profiles = replacement;

        if (_state.OfficialMode)
        {
          // Keep official-login mode intact. Record the new default API target for
          // the user's next explicit third-party mode selection.
          _state.CurrentProfileId = "";
          _state.LastApiProfileId = replacement[0].Id;
        }
        else
        {
          TokenProfileRecord active = null;
          foreach (var profile in replacement)
          {
            if (String.Equals(profile.Id, previousCurrent, StringComparison.Ordinal))
            {
              active = profile;
            }
          }
          if (active == null) active = replacement[0];

          _state.CurrentProfileId = active.Id;
          _state.LastApiProfileId = active.Id;
        }

        SaveState();
      }
    }

    public TokenImportSummary ImportFromCcSwitch()
    {
      lock (_gate)
      {
        TokenImportSummary summary = ImportFromCcSwitchCore();
        _state.MigrationCompleted = true;
        SaveState();
        return summary;
      }
    }

    public void SelectProfile(string profileId)
    {
      lock (_gate)
      {
        TokenProfileRecord profile = FindProfile(profileId);
        if (profile == null)
        {
          throw new InvalidOperationException("目标令牌不存在，请重新导入。");
        }
        ApplyApiProfile(profile);

        _state.CurrentProfileId = profile.Id;
        _state.LastApiProfileId = profile.Id;
        _state.OfficialMode = false;
        _state.RetiredProfileNeedsReplacement = false;
        SaveState();
      }
    }

    public Task SwitchAsync(string profileId)
    {
      return Task.Run(() => SelectProfile(profileId));
    }

    public void ValidateProfileSelection(string profileId)
    {
      lock (_gate)
      {
        if (FindProfile(profileId) == null)
        {
          throw new InvalidOperationException("目标令牌不存在，请重新导入。");
        }
      }
    }

    public void ValidateOfficialMode(bool enabled)
    {
      lock (_gate)
      {
        if (enabled)
        {
          CaptureOfficialAuthFromLive(false);
        }
        else if (ResolveLastApiProfile() == null)
        {
          throw new InvalidOperationException("当前没有可用 API，请先导入并选择令牌。");
        }
      }
    }

    public void SetOfficialMode(bool enabled)
    {
      lock (_gate)
      {
        if (enabled)
        {
          CaptureOfficialAuthFromLive(false);
          ApplyOfficialProfile(true);
          _state.OfficialMode = true;
          _state.CurrentProfileId = "";
          _state.RetiredProfileNeedsReplacement = false;
        }
        else
        {
          TokenProfileRecord fallback = ResolveLastApiProfile();
          if (fallback == null)
          {
            throw new InvalidOperationException("当前没有可用 API，请先导入并选择令牌。");
          }
          ApplyApiProfile(fallback);
          _state.OfficialMode = false;
          _state.CurrentProfileId = fallback.Id;
          _state.RetiredProfileNeedsReplacement = false;
        }
        SaveState();
      }
    }

    // Reassert the selected official or API configuration immediately before launch.
    // This prevents retired provider profiles from silently changing account routes.
    public void EnsureCurrentConfiguration()
    {
      lock (_gate)
      {
        if (_state.OfficialMode)
        {
          ApplyOfficialProfile(false);
          return;
        }

        TokenProfileRecord selected = FindProfile(_state.CurrentProfileId);
        if (selected == null && _state.RetiredProfileNeedsReplacement)
        {
          throw new InvalidOperationException("原福利线路已移除，请先导入并选择 API，或切换官方登录。");
        }
        if (selected != null)
        {
          ApplyApiProfile(selected);
        }
      }
    }

    private TokenImportSummary ImportFromCcSwitchCore()
    {
      var summary = new TokenImportSummary();
      if (!File.Exists(_ccSwitchDbPath))
      {
        return summary;
      }

      EnsureSqliteReady();
      List<string> ids = SqliteNative.QueryStrings(_ccSwitchDbPath,
        "SELECT id FROM providers WHERE app_type='codex' ORDER BY sort_index,name;");

      foreach (string sourceId in ids)
      {
        try
        {
          string where = " WHERE app_type='codex' AND id=" + SqlLiteral(sourceId) + " LIMIT 1;";
          string name = First(SqliteNative.QueryStrings(_ccSwitchDbPath,
            "SELECT name FROM providers" + where));
          string settingsText = First(SqliteNative.QueryStrings(_ccSwitchDbPath,
            "SELECT settings_config FROM providers" + where));
          string metaText = First(SqliteNative.QueryStrings(_ccSwitchDbPath,
            "SELECT COALESCE(meta,'{}') FROM providers" + where));

          TokenProfileRecord profile = ParseCcSwitchProfile(sourceId, name, settingsText, metaText);
          if (profile == null)
          {
            summary.Skipped++;
            continue;
          }
          if (IsDuplicateProfile(profile))
          {
            summary.Skipped++;
            continue;
          }

          Upsert(profile);
          summary.Imported++;
        }
        catch
        {
          summary.Skipped++;
        }
      }

      return summary;
    }

    private TokenProfileRecord ParseCcSwitchProfile(string sourceId, string name, string settingsText, string metaText)
    {
      Dictionary<string, object> settings = DeserializeDictionary(settingsText);
      Dictionary<string, object> meta = DeserializeDictionary(metaText);
      if (settings == null || String.IsNullOrWhiteSpace(name)) return null;

      var auth = settings.ContainsKey("auth") ? settings["auth"] as Dictionary<string, object> : null;
      string config = GetString(settings, "config");
      string apiFormat = GetString(settings, "apiFormat");
      if (String.IsNullOrWhiteSpace(apiFormat))
      {
        apiFormat = GetString(meta, "apiFormat");
      }
      apiFormat = (apiFormat ?? "").Trim().ToLowerInvariant();

      // Strict Codex-only allowlist. A CC Switch Responses profile incorrectly assigned to Claude can be
      // recognized by its TOML even when the app type is absent. Reject every non-Responses target, including
      // empty/malformed model catalogs, so an unrelated provider identifier can never become compatible.
      bool explicitOpenAiResponses = apiFormat == "openai_responses";
      bool tomlResponses = Regex.IsMatch(config ?? "", "(?im)^\\s*wire_api\\s*=\\s*[\"']responses[\"']");
      bool claudeShapedCatalog = settings.ContainsKey("modelCatalog") && String.IsNullOrWhiteSpace(apiFormat);
      if (apiFormat == "openai_chat" || apiFormat == "anthropic" || claudeShapedCatalog) return null;
      if (!explicitOpenAiResponses && !tomlResponses) return null;

      string settingsBaseUrl = GetString(settings, "base_url");
      string tomlBaseUrl = ReadTomlString(config, "base_url");
      if (!String.IsNullOrWhiteSpace(settingsBaseUrl) && !IsDirectEndpoint(settingsBaseUrl)) return null;
      if (!String.IsNullOrWhiteSpace(tomlBaseUrl) && !IsDirectEndpoint(tomlBaseUrl)) return null;
      string endpoint = settingsBaseUrl;
      if (String.IsNullOrWhiteSpace(endpoint)) endpoint = tomlBaseUrl;
      if (String.IsNullOrWhiteSpace(endpoint)) endpoint = GetString(meta, "base_url");
      if (!IsDirectEndpoint(endpoint)) return null;

      string key = auth == null ? "" : GetString(auth, "OPENAI_API_KEY");
      if (String.IsNullOrWhiteSpace(key)) key = ReadTomlString(config, "experimental_bearer_token");
      if (String.IsNullOrWhiteSpace(key)) return null;

      string model = ReadTomlString(config, "model");
      string effort = ReadTomlString(config, "model_reasoning_effort");
      return new TokenProfileRecord
      {
        Id = StableId("cc-switch", sourceId),
        Name = name.Trim(),
        Source = "CC Switch",
        SourceId = sourceId ?? "",
        EndpointUrl = endpoint.TrimEnd('/'),
        Model = String.IsNullOrWhiteSpace(model) ? DefaultModel : model,
        ReasoningEffort = String.IsNullOrWhiteSpace(effort) ? DefaultReasoningEffort : effort,
        ApiKey = key.Trim()
      };
    }

    private void ApplyApiProfile(TokenProfileRecord profile)
    {
      // Ordinary API usage rotation must not be mistaken for official logout.
      CaptureOfficialAuthFromLive(false);

      ValidateEndpoint(profile.EndpointUrl);
      Directory.CreateDirectory(_codexHome);
      string authPath = Path.Combine(_codexHome, "auth.json");
      string configPath = Path.Combine(_codexHome, "config.toml");

      byte[] oldAuth = File.Exists(authPath) ? File.ReadAllBytes(authPath) : null;
      byte[] oldConfig = File.Exists(configPath) ? File.ReadAllBytes(configPath) : null;

      string config = oldConfig == null ? "" : Encoding.UTF8.GetString(oldConfig);
      config = NormalizeProviderConfiguration(config);
      config = UpsertTopLevelString(config, "model_provider", "custom");
      config = UpsertTopLevelString(config, "model", String.IsNullOrWhiteSpace(profile.Model) ? DefaultModel : profile.Model);
      config = UpsertTopLevelString(config, "model_reasoning_effort",
        String.IsNullOrWhiteSpace(profile.ReasoningEffort) ? DefaultReasoningEffort : profile.ReasoningEffort);
      config = UpsertTopLevelRaw(config, "disable_response_storage", "true");
      config = ReplaceTable(config, "model_providers.custom", new[]
      {
        "[model_providers.custom]",
        "name = \"" + EscapeToml(profile.Name) + "\"",
        "base_url = \"" + EscapeToml(profile.EndpointUrl.TrimEnd('/')) + "\"",
        "wire_api = \"responses\"",
        "requires_openai_auth = true",
        "experimental_bearer_token = \"" + EscapeToml(profile.ApiKey) + "\""
      });

      var authData = new Dictionary<string, object>
      {
        { "auth_mode", "apikey" },
        { "OPENAI_API_KEY", profile.ApiKey }
      };
      byte[] newAuth = new UTF8Encoding(false).GetBytes(_json.Serialize(authData));
      byte[] newConfig = new UTF8Encoding(false).GetBytes(config);
      ApplyPair(authPath, newAuth, oldAuth, configPath, newConfig, oldConfig);
    }

    private void ApplyOfficialProfile(bool restoreSavedLogin)
    {
      string authPath = Path.Combine(_codexHome, "auth.json");
      string configPath = Path.Combine(_codexHome, "config.toml");

      byte[] oldAuth = File.Exists(authPath) ? File.ReadAllBytes(authPath) : null;
      byte[] oldConfig = File.Exists(configPath) ? File.ReadAllBytes(configPath) : null;

      string config = oldConfig == null ? "" : Encoding.UTF8.GetString(oldConfig);
      config = NormalizeProviderConfiguration(config);
      config = UpsertTopLevelString(config, "model_provider", "openai");
      config = RemoveTopLevel(config, "experimental_bearer_token");
      config = RemoveTable(config, "model_providers.custom");

      byte[] newAuth = IsOfficialAuth(oldAuth) ? oldAuth : null;
      if (newAuth == null && restoreSavedLogin && !String.IsNullOrWhiteSpace(_state.OfficialAuthBase64))
      {
        try
        {
          byte[] saved = Convert.FromBase64String(_state.OfficialAuthBase64);
          if (IsOfficialAuth(saved)) newAuth = saved;
        }
        catch (FormatException)
        {
          // Fall back to a clean official configuration even if the saved vault
          // entry is corrupt. The next ChatGPT login will recreate auth.json.
        }
      }

      byte[] newConfig = new UTF8Encoding(false).GetBytes(config);
      ApplyPair(authPath, newAuth, oldAuth, configPath, newConfig, oldConfig);
    }

    private bool IsOfficialAuth(byte[] bytes)
    {
      if (bytes == null || bytes.Length == 0) return false;
      try
      {
        var data = _json.DeserializeObject(Encoding.UTF8.GetString(bytes)) as Dictionary<string, object>;
        return HasOfficialLogin(data);
      }
      catch
      {
        return false;
      }
    }

    private bool CaptureOfficialAuthFromLive(bool forceMode)
    {
      string authPath = Path.Combine(_codexHome, "auth.json");
      if (!File.Exists(authPath)) return false;

      byte[] authBytes;
      Dictionary<string, object> auth;
      try
      {
        authBytes = File.ReadAllBytes(authPath);
        auth = _json.DeserializeObject(Encoding.UTF8.GetString(authBytes)) as Dictionary<string, object>;
      }
      catch
      {
        return false;
      }

      if (!HasOfficialLogin(auth)) return false;

      string encoded = Convert.ToBase64String(authBytes);
      bool dirty = !String.Equals(encoded, _state.OfficialAuthBase64, StringComparison.Ordinal);
      _state.OfficialAuthBase64 = encoded;
      if (forceMode) _state.OfficialMode = true;
      return dirty;
    }

    private string ReadCurrentModelProvider()
    {
      string configPath = Path.Combine(_codexHome, "config.toml");
      if (!File.Exists(configPath)) return "";
      try
      {
        return ReadTopLevelTomlString(File.ReadAllText(configPath, Encoding.UTF8), "model_provider");
      }
      catch
      {
        return "";
      }
    }

    private static bool HasOfficialLogin(Dictionary<string, object> auth)
    {
      if (auth == null) return false;
      string mode = GetString(auth, "auth_mode");
      if (String.Equals(mode, "chatgpt", StringComparison.OrdinalIgnoreCase)) return true;
      object tokens;
      return auth.TryGetValue("tokens", out tokens) && tokens is Dictionary<string, object> &&
             ((Dictionary<string, object>)tokens).Count > 0;
    }

    private void Upsert(TokenProfileRecord profile)
    {
      for (int i = 0; i < _state.Profiles.Count; i++)
      {
        if (String.Equals(_state.Profiles[i].Id, profile.Id, StringComparison.Ordinal))
        {
          _state.Profiles[i] = profile;
          return;
        }
      }
      _state.Profiles.Add(profile);
    }

    private TokenProfileRecord CreateManagedProfile(Dictionary<string, object> token, string endpointUrl)
    {
      string name = GetString(token, "name");
      string key = GetString(token, "key");
      if (String.IsNullOrWhiteSpace(name) || String.IsNullOrWhiteSpace(key) || IsRetiredManagedName(name))
      {
        return null;
      }

      return new TokenProfileRecord
      {
        Id = StableId("account", name),
        Name = name.Trim(),
        Source = "CodexLink",
        SourceId = name.Trim(),
        EndpointUrl = endpointUrl.Trim(),
        Model = DefaultModel,
        ReasoningEffort = DefaultReasoningEffort,
        ApiKey = key.Trim()
      };
    }

    private bool IsDuplicateProfile(TokenProfileRecord candidate)
    {
      foreach (var existing in _state.Profiles)
      {
        if (String.Equals(existing.Id, candidate.Id, StringComparison.Ordinal)) return true;
        string existingEndpoint = (existing.EndpointUrl ?? "").TrimEnd('/');
        bool sameEndpoint = String.Equals(
          existingEndpoint,
          (candidate.EndpointUrl ?? "").TrimEnd('/'),
          StringComparison.OrdinalIgnoreCase);
        if (sameEndpoint && String.Equals(existing.ApiKey, candidate.ApiKey, StringComparison.Ordinal)) return true;
        if (sameEndpoint && String.Equals(existing.Name, candidate.Name, StringComparison.OrdinalIgnoreCase))
        {
          return true;
        }
      }
      return false;
    }

    private static bool IsRetiredManagedName(string name)
    {
      // The retired provider profile is detected here so stale URL/key data cannot show
      // it or apply it to Codex's OpenAI-compatible configuration.
      return !String.IsNullOrWhiteSpace(name) &&
             name.IndexOf("福利", StringComparison.Ordinal) >= 0 &&
             name.IndexOf("GPT", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    private bool RemoveRetiredManagedProfiles()
    {
      var removed = new HashSet<string>(StringComparer.Ordinal);
      _state.Profiles.RemoveAll(delegate(TokenProfileRecord profile)
      {
        bool retired = String.Equals(profile.Source, "CodexLink", StringComparison.OrdinalIgnoreCase) &&
          (IsRetiredManagedName(profile.Name) || IsRetiredManagedName(profile.SourceId));
        if (retired) removed.Add(profile.Id);
        return retired;
      });
      if (removed.Count == 0) return false;

      TokenProfileRecord fallback = _state.Profiles.Find(delegate(TokenProfileRecord profile)
      {
        return String.Equals(profile.Source, "CodexLink", StringComparison.OrdinalIgnoreCase) &&
          String.Equals(profile.Name, "GPT-PLUS-1", StringComparison.OrdinalIgnoreCase);
      });
      if (fallback == null && _state.Profiles.Count > 0) fallback = _state.Profiles[0];

      string fallbackId = fallback == null ? "" : fallback.Id;
      if (removed.Contains(_state.CurrentProfileId))
      {
        _state.RetiredProfileNeedsReplacement = !_state.OfficialMode && fallback == null;
        _state.CurrentProfileId = _state.OfficialMode ? "" : fallbackId;
      }
      if (removed.Contains(_state.LastApiProfileId))
      {
        _state.LastApiProfileId = fallbackId;
      }
      return true;
    }

    private void RemoveLegacyAutomaticCcSwitchProfiles()
    {
      var removed = new HashSet<string>(StringComparer.Ordinal);
      _state.Profiles.RemoveAll(delegate(TokenProfileRecord profile)
      {
        bool legacyAutomatic = String.Equals(profile.Source, "CC Switch", StringComparison.OrdinalIgnoreCase);
        if (legacyAutomatic) removed.Add(profile.Id);
        return legacyAutomatic;
      });

      if (removed.Contains(_state.CurrentProfileId))
      {
        _state.CurrentProfileId = "";
      }
      if (removed.Contains(_state.LastApiProfileId))
      {
        _state.LastApiProfileId = "";
      }
    }

    private static bool IsOfficialProvider(string provider)
    {
      return String.Equals(provider, "openai-chatgpt", StringComparison.OrdinalIgnoreCase) ||
             String.Equals(provider, "openai", StringComparison.OrdinalIgnoreCase);
    }

    private TokenProfileRecord FindProfile(string id)
    {
      foreach (var profile in _state.Profiles)
      {
        if (String.Equals(profile.Id, id, StringComparison.Ordinal)) return profile;
      }
      return null;
    }

    private TokenProfileRecord ResolveLastApiProfile()
    {
      TokenProfileRecord profile = FindProfile(_state.LastApiProfileId);
      if (profile != null) return profile;
      return _state.Profiles.Count > 0 ? _state.Profiles[0] : null;
    }

    private TokenVaultState LoadState()
    {
      if (!File.Exists(_vaultPath))
      {
        return new TokenVaultState();
      }

      try
      {
        string encrypted = File.ReadAllText(_vaultPath, Encoding.UTF8);
        string json = DpapiStore.Unprotect(encrypted);
        TokenVaultState loaded = _json.Deserialize<TokenVaultState>(json);
        if (loaded == null) return new TokenVaultState();
        if (loaded.Profiles == null) loaded.Profiles = new List<TokenProfileRecord>();
        return loaded;
      }
      catch
      {
        // The empty state is saved over the vault later: keep the unreadable one beside it.
        try { File.Copy(_vaultPath, _vaultPath + "." + DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + ".unreadable", true); }
        catch { }
        return new TokenVaultState();
      }
    }

    private void SaveState()
    {
      string folder = Path.GetDirectoryName(_vaultPath);
      Directory.CreateDirectory(folder);
      string json = _json.Serialize(_state);
      string encrypted = DpapiStore.Protect(json);
      AtomicWriteBytes(_vaultPath, new UTF8Encoding(false).GetBytes(encrypted));
    }

    private static void ApplyPair(string firstPath, byte[] first, byte[] oldFirst, string secondPath, byte[] second, byte[] oldSecond)
    {
      WriteOrDelete(firstPath, first);
      try
      {
        AtomicWriteBytes(secondPath, second);
      }
      catch
      {
        RestoreFile(firstPath, oldFirst);
        RestoreFile(secondPath, oldSecond);
        throw;
      }
    }

    private static void WriteOrDelete(string path, byte[] bytes)
    {
      if (bytes == null)
      {
        if (File.Exists(path)) File.Delete(path);
        return;
      }
      AtomicWriteBytes(path, bytes);
    }

    private static void RestoreFile(string path, byte[] bytes)
    {
      if (bytes == null)
      {
        try { if (File.Exists(path)) File.Delete(path); }
        catch { }
      }
      else
      {
        AtomicWriteBytes(path, bytes);
      }
    }

    private static void AtomicWriteBytes(string path, byte[] bytes)
    {
      string directory = Path.GetDirectoryName(path);
      Directory.CreateDirectory(directory);
      string temp = Path.Combine(directory, "." + Path.GetFileName(path) + ".codexlink-" + Guid.NewGuid().ToString("N") + ".tmp");
      File.WriteAllBytes(temp, bytes ?? new byte[0]);
      try
      {
        if (File.Exists(path)) File.Replace(temp, path, null, true);
        else File.Move(temp, path);
      }
      finally
      {
        try { if (File.Exists(temp)) File.Delete(temp); }
        catch { }
      }
    }

    private static string UpsertTopLevelString(string config, string key, string value)
    {
      return UpsertTopLevelRaw(config, key, "\"" + EscapeToml(value) + "\"");
    }

    private static string UpsertTopLevelRaw(string config, string key, string value)
    {
      List<string> lines = Lines(config);
      var result = new List<string>();
      bool inserted = false;
      bool insideTable = false;
      foreach (string line in lines)
      {
        if (IsTable(line))
        {
          if (!inserted)
          {
            result.Add(key + " = " + value);
            inserted = true;
          }
          insideTable = true;
        }
        if (!insideTable && Regex.IsMatch(line, "^\\s*" + Regex.Escape(key) + "\\s*="))
        {
          if (!inserted)
          {
            result.Add(key + " = " + value);
            inserted = true;
          }
        }
        else
        {
          result.Add(line);
        }
      }
      if (!inserted)
      {
        result.Insert(0, key + " = " + value);
      }
      return Join(result);
    }

    private static string RemoveTopLevel(string config, string key)
    {
      List<string> result = new List<string>();
      bool insideTable = false;
      foreach (string line in Lines(config))
      {
        if (IsTable(line)) insideTable = true;
        if (insideTable || !Regex.IsMatch(line, "^\\s*" + Regex.Escape(key) + "\\s*="))
        {
          result.Add(line);
        }
      }
      return Join(result);
    }

    private static string NormalizeProviderConfiguration(string config)
    {
      // Official and third-party profiles are mutually exclusive. The custom provider
      // connection details belong only in model_providers.custom; a stale top-level
      // pair can win when Codex flattens both sections and causes unrelated model 503s.
      config = RemoveTopLevel(config, "base_url");
      config = RemoveTopLevel(config, "wire_api");

      // Drop an explicit "default" service tier so the key is left absent.
      string serviceTier = ReadTopLevelTomlString(config, "service_tier");
      if (String.Equals(serviceTier, "default", StringComparison.OrdinalIgnoreCase))
      {
        config = RemoveTopLevel(config, "service_tier");
      }
      return config;
    }

    private static string ReplaceTable(string config, string table, string[] replacement)
    {
      List<string> result = new List<string>();
      bool skipping = false;
      foreach (string line in Lines(config))
      {
        Match match = Regex.Match(line, "^\\s*\\[([^\\]]+)\\]\\s*(?:#.*)?$");
        if (match.Success)
        {
          string current = match.Groups[1].Value.Trim();
          if (String.Equals(current, table, StringComparison.Ordinal))
          {
            skipping = true;
            continue;
          }
          if (skipping) skipping = false;
        }
        if (!skipping) result.Add(line);
      }
      while (result.Count > 0 && String.IsNullOrWhiteSpace(result[result.Count - 1])) result.RemoveAt(result.Count - 1);
      if (result.Count > 0) result.Add("");
      result.AddRange(replacement);
      return Join(result);
    }

    private static string RemoveTable(string config, string table)
    {
      List<string> original = Lines(config);
      var result = new List<string>();
      bool skipping = false;
      foreach (string line in original)
      {
        Match match = Regex.Match(line, "^\\s*\\[([^\\]]+)\\]\\s*(?:#.*)?$");
        if (match.Success)
        {
          string current = match.Groups[1].Value.Trim();
          if (String.Equals(current, table, StringComparison.Ordinal))
          {
            skipping = true;
            continue;
          }
          if (skipping) skipping = false;
        }
        if (!skipping) result.Add(line);
      }
      while (result.Count > 1 && String.IsNullOrWhiteSpace(result[result.Count - 1]) && String.IsNullOrWhiteSpace(result[result.Count - 2]))
      {
        result.RemoveAt(result.Count - 1);
      }
      return Join(result);
    }

    private static List<string> Lines(string text)
    {
      return new List<string>((text ?? "").Replace("\r\n", "\n").Replace("\r", "\n").Split('\n'));
    }

    private static string Join(List<string> lines)
    {
      return String.Join("\n", lines.ToArray()).TrimEnd('\n') + "\n";
    }

    private static bool IsTable(string line)
    {
      return Regex.IsMatch(line ?? "", "^\\s*\\[[^\\]]+\\]");
    }

    private static string ReadTomlString(string text, string key)
    {
      Match match = Regex.Match(text ?? "", "(?im)^\\s*" + Regex.Escape(key) + "\\s*=\\s*[\"']([^\"']+)[\"']");
      return match.Success ? match.Groups[1].Value.Trim() : "";
    }

    private static string ReadTopLevelTomlString(string text, string key)
    {
      foreach (string line in Lines(text))
      {
        if (IsTable(line)) break;
        Match match = Regex.Match(line, "^\\s*" + Regex.Escape(key) + "\\s*=\\s*[\"']([^\"']*)[\"']");
        if (match.Success) return match.Groups[1].Value.Trim();
      }
      return "";
    }

    private static void ValidateEndpoint(string endpoint)
    {
      if (!IsDirectEndpoint(endpoint))
      {
        throw new InvalidOperationException("API 请求地址无效或需要本地路由。");
      }
    }

    private static bool IsDirectEndpoint(string endpoint)
    {
      Uri uri;
      if (!Uri.TryCreate((endpoint ?? "").Trim(), UriKind.Absolute, out uri)) return false;
      if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps) return false;
      string host = (uri.Host ?? "").Trim().ToLowerInvariant();
      return host != "localhost" && host != "127.0.0.1" && host != "[::1]";
    }

    private static string StableId(string source, string value)
    {
      byte[] bytes = Encoding.UTF8.GetBytes((source + "|" + (value ?? "").Trim()).ToLowerInvariant());
      byte[] hash;
      using (var sha = SHA256.Create()) hash = sha.ComputeHash(bytes);
      var sb = new StringBuilder("profile-");
      for (int i = 0; i < 12; i++) sb.Append(hash[i].ToString("x2", CultureInfo.InvariantCulture));
      return sb.ToString();
    }

    private Dictionary<string, object> DeserializeDictionary(string value)
    {
      if (String.IsNullOrWhiteSpace(value)) return null;
      try { return _json.DeserializeObject(value) as Dictionary<string, object>; }
      catch { return null; }
    }

    private static string GetString(Dictionary<string, object> data, string key)
    {
      object value;
      if (data == null || !data.TryGetValue(key, out value)) return "";
      return Convert.ToString(value) ?? "";
    }

    private static string First(List<string> values)
    {
      return values == null || values.Count <= 0 ? "" : values[0];
    }

    private static string SqlLiteral(string value)
    {
      return "'" + (value ?? "").Replace("'", "''") + "'";
    }

    private static string EscapeToml(string value)
    {
      return (value ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"");
    }

    private static void EnsureSqliteReady()
    {
      string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "CodexLauncher", "runtime");
      Directory.CreateDirectory(dir);
      string dll = Path.Combine(dir, "e_sqlite3.dll");
      using (Stream input = Assembly.GetExecutingAssembly().GetManifestResourceStream("e_sqlite3.dll"))
      {
        if (input == null) throw new InvalidOperationException("缺少本地数据读取组件。");
        byte[] bytes = new byte[input.Length];
        int offset = 0;
        while (offset < bytes.Length)
        {
          int read = input.Read(bytes, offset, bytes.Length - offset);
          if (read <= 0) break;
          offset += read;
        }
        if (!File.Exists(dll) || new FileInfo(dll).Length != bytes.Length)
        {
          File.WriteAllBytes(dll, bytes);
        }
      }
      SqliteNative.Init(dir);
    }
  }
}
