using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace CodexLauncher
{
    internal sealed class ConversationHistoryService
    {
        private const string StateDbName = "state_5.sqlite";
        private const string SessionIndexName = "session_index.jsonl";
        private const string GlobalStateName = ".codex-global-state.json";
        private const string ManifestName = "manifest.json";
        private const string DefaultSandboxPolicy = "{\"type\":\"read-only\"}";
        private const string DefaultApprovalMode = "on-request";
        private static readonly Regex ProviderPattern = new Regex("^model_provider\\s*=\\s*(?:\"([^\"]*)\"|'([^']*)')");
        private static readonly UTF8Encoding Utf8NoBom = new UTF8Encoding(false);

        private readonly string _codexRoot;
        private readonly string _appVersion;
        private readonly string _stateDbPath;

        public ConversationHistoryService(string codexRoot, string appVersion)
        {
            _codexRoot = codexRoot;
            _appVersion = appVersion;
            _stateDbPath = Path.Combine(codexRoot, StateDbName);
            BackupDirectory = Path.Combine(codexRoot, "codexlink-backups");
        }

        public string BackupDirectory { get; }

        public ConversationOperationLease AcquireExclusiveOperation()
        {
            Directory.CreateDirectory(_codexRoot);
            string lockPath = Path.Combine(_codexRoot, ".codexlink-operation.lock");
            FileStream stream;
            try
            {
                stream = new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            }
            catch (IOException)
            {
                throw new InvalidOperationException("已有对话备份、恢复或侧栏修复任务正在运行");
            }
            return new ConversationOperationLease(this, stream);
        }

        public ConversationBackupInfo GetLatestBackup()
        {
            if (!Directory.Exists(BackupDirectory)) return null;
            string[] files = Directory.GetFiles(BackupDirectory, "codex-conversations-*.zip");
            if (files.Length == 0) return null;
            Array.Sort(files, StringComparer.OrdinalIgnoreCase);
            return ReadBackupInfo(files[files.Length - 1]);
        }

        public Task<ConversationBackupResult> BackupAsync(IProgress<ConversationOperationProgress> progress, CancellationToken cancellationToken, ConversationOperationLease lease)
        {
            if (lease != null) lease.EnsureOwnedBy(this);
            return Task.Run(() => CreateBackup(BackupDirectory, true, progress, cancellationToken), cancellationToken);
        }

        public Task<ConversationRestoreResult> RestoreLatestAndRepairAsync(IProgress<ConversationOperationProgress> progress, CancellationToken cancellationToken, ConversationOperationLease lease)
        {
            if (lease != null) lease.EnsureOwnedBy(this);
            return Task.Run(() =>
            {
                ConversationBackupInfo latest = GetLatestBackup();
                if (latest == null)
                {
                    ConversationRestoreResult local = RepairSidebar(progress, cancellationToken);
                    local.UsedBackup = false;
                    return local;
                }
                return RestoreFromBackup(latest, progress, cancellationToken);
            }, cancellationToken);
        }

        public Task<ConversationRestoreResult> RepairSidebarFromLocalAsync(IProgress<ConversationOperationProgress> progress, CancellationToken cancellationToken, ConversationOperationLease lease)
        {
            if (lease != null) lease.EnsureOwnedBy(this);
            return Task.Run(() => RepairSidebar(progress, cancellationToken), cancellationToken);
        }

        public Task<ConversationRestoreResult> SynchronizeSidebarForCurrentProviderAsync(IProgress<ConversationOperationProgress> progress, CancellationToken cancellationToken, ConversationOperationLease lease)
        {
            if (lease != null) lease.EnsureOwnedBy(this);
            return Task.Run(() => SynchronizeProvider(progress, cancellationToken), cancellationToken);
        }

        private ConversationBackupResult CreateBackup(string directory, bool required, IProgress<ConversationOperationProgress> progress, CancellationToken cancellationToken)
        {
            var sources = new List<KeyValuePair<string, string>>();
            foreach (string file in ListFiles(Path.Combine(_codexRoot, "sessions")).Concat(ListFiles(Path.Combine(_codexRoot, "archived_sessions"))))
                sources.Add(new KeyValuePair<string, string>(RelativeName(_codexRoot, file), file));
            bool hasDb = File.Exists(_stateDbPath);
            if (sources.Count == 0 && !hasDb)
            {
                if (!required) return null;
                throw new InvalidOperationException("未找到可备份的 Codex 对话。");
            }
            foreach (string name in new[] { SessionIndexName, GlobalStateName })
            {
                string path = Path.Combine(_codexRoot, name);
                if (File.Exists(path)) sources.Add(new KeyValuePair<string, string>(name, path));
            }

            string tempDir = Path.Combine(Path.GetTempPath(), "codexlink-" + Guid.NewGuid().ToString("N"));
            string partialPath = null;
            try
            {
                if (hasDb)
                {
                    Report(progress, "正在复制会话数据库", StateDbName, 0, 0, 0, 0);
                    string copy = Path.Combine(tempDir, StateDbName);
                    SqliteNative.CreateConsistentCopy(_stateDbPath, copy);
                    SqliteNative.ScrubToConversationOnly(copy);
                    sources.Insert(0, new KeyValuePair<string, string>(StateDbName, copy));
                }
                cancellationToken.ThrowIfCancellationRequested();

                long totalBytes = sources.Sum(source => new FileInfo(source.Value).Length);
                DateTime createdAtUtc = DateTime.UtcNow;
                Directory.CreateDirectory(directory);
                string finalPath = Path.Combine(directory, "codex-conversations-" + createdAtUtc.ToLocalTime().ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + ".zip");
                partialPath = finalPath + ".partial";
                long processed = 0;
                using (var zipStream = new FileStream(partialPath, FileMode.Create, FileAccess.ReadWrite, FileShare.None))
                using (var archive = new ZipArchive(zipStream, ZipArchiveMode.Create))
                {
                    for (int i = 0; i < sources.Count; i++)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        string name = sources[i].Key;
                        string path = sources[i].Value;
                        Report(progress, name == StateDbName ? "正在备份会话数据库" : "正在备份会话文件", name, i, sources.Count, processed, totalBytes);
                        ZipArchiveEntry entry = archive.CreateEntry(name, CompressionLevel.Optimal);
                        entry.LastWriteTime = File.GetLastWriteTime(path);
                        using (var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                        using (Stream output = entry.Open())
                        {
                            input.CopyTo(output);
                            processed += input.Position;
                        }
                    }
                    var manifest = new Dictionary<string, object>
                    {
                        { "appVersion", _appVersion },
                        { "createdAtUtc", createdAtUtc.ToString("o", CultureInfo.InvariantCulture) },
                        { "fileCount", sources.Count }
                    };
                    using (var writer = new StreamWriter(archive.CreateEntry(ManifestName).Open(), Utf8NoBom))
                        writer.Write(CreateSerializer().Serialize(manifest));
                }
                File.Move(partialPath, finalPath);
                partialPath = null;
                Report(progress, "备份完成", Path.GetFileName(finalPath), sources.Count, sources.Count, processed, Math.Max(totalBytes, processed));

                var info = new ConversationBackupInfo
                {
                    FilePath = finalPath,
                    CreatedAtUtc = createdAtUtc,
                    SizeBytes = new FileInfo(finalPath).Length,
                    FileCount = sources.Count,
                    AppVersion = _appVersion
                };
                return new ConversationBackupResult { Backup = info, FileCount = sources.Count, SourceBytes = processed };
            }
            finally
            {
                if (partialPath != null && File.Exists(partialPath)) File.Delete(partialPath);
                if (Directory.Exists(tempDir)) Directory.Delete(tempDir, true);
            }
        }

        private ConversationBackupInfo ReadBackupInfo(string path)
        {
            var info = new ConversationBackupInfo
            {
                FilePath = path,
                SizeBytes = new FileInfo(path).Length,
                CreatedAtUtc = File.GetLastWriteTimeUtc(path)
            };
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (var archive = new ZipArchive(stream, ZipArchiveMode.Read))
            {
                ZipArchiveEntry entry = archive.GetEntry(ManifestName);
                info.FileCount = archive.Entries.Count - (entry != null ? 1 : 0);
                if (entry == null) return info;
                string text;
                using (var reader = new StreamReader(entry.Open(), Encoding.UTF8))
                    text = reader.ReadToEnd();
                var manifest = CreateSerializer().DeserializeObject(text) as Dictionary<string, object>;
                string created = GetString(manifest, "createdAtUtc");
                if (created != null)
                    info.CreatedAtUtc = DateTime.Parse(created, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind).ToUniversalTime();
                object count;
                if (manifest != null && manifest.TryGetValue("fileCount", out count))
                    info.FileCount = Convert.ToInt32(count, CultureInfo.InvariantCulture);
                info.AppVersion = GetString(manifest, "appVersion");
            }
            return info;
        }

        private ConversationRestoreResult RestoreFromBackup(ConversationBackupInfo latest, IProgress<ConversationOperationProgress> progress, CancellationToken cancellationToken)
        {
            var result = new ConversationRestoreResult { Backup = latest, UsedBackup = true };
            ConversationBackupResult safety = CreateBackup(Path.Combine(BackupDirectory, "safety"), false, progress, cancellationToken);
            if (safety != null) result.SafetyBackupPath = safety.Backup.FilePath;

            string tempDir = Path.Combine(Path.GetTempPath(), "codexlink-restore-" + Guid.NewGuid().ToString("N"));
            try
            {
                ExtractArchive(latest.FilePath, tempDir, progress, cancellationToken);

                string backupDb = Path.Combine(tempDir, StateDbName);
                if (File.Exists(backupDb))
                {
                    Report(progress, "正在合并对话索引", StateDbName, 0, 0, 0, 0);
                    if (File.Exists(_stateDbPath))
                    {
                        result.InsertedThreads = SqliteNative.MergeMissingThreads(_stateDbPath, backupDb);
                    }
                    else
                    {
                        Directory.CreateDirectory(_codexRoot);
                        File.Copy(backupDb, _stateDbPath);
                        result.InsertedThreads = int.Parse(SqliteNative.QueryStrings(_stateDbPath, "SELECT COUNT(*) FROM threads;")[0], CultureInfo.InvariantCulture);
                    }
                }
                cancellationToken.ThrowIfCancellationRequested();

                result.RestoredFiles = RestoreMissingRollouts(tempDir, progress, cancellationToken);
                result.MergedIndexEntries = MergeSessionIndex(Path.Combine(tempDir, SessionIndexName));

                ConversationRestoreResult sync = SynchronizeProvider(progress, cancellationToken);
                result.ProviderRowsUpdated = sync.ProviderRowsUpdated;
                result.ProviderFilesUpdated = sync.ProviderFilesUpdated;
                result.ProviderFilesSkipped = sync.ProviderFilesSkipped;

                ConversationRestoreResult repair = RepairSidebar(progress, cancellationToken);
                result.LocalThreadsFound = repair.LocalThreadsFound;
                result.CatalogRowsRepaired = repair.CatalogRowsRepaired;
                result.CatalogReset = repair.CatalogReset;
                result.RepairedVisibilityEntries = repair.RepairedVisibilityEntries;
                return result;
            }
            finally
            {
                if (Directory.Exists(tempDir)) Directory.Delete(tempDir, true);
            }
        }

        private static void ExtractArchive(string archivePath, string targetDir, IProgress<ConversationOperationProgress> progress, CancellationToken cancellationToken)
        {
            string root = Path.GetFullPath(targetDir) + Path.DirectorySeparatorChar;
            using (var stream = new FileStream(archivePath, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (var archive = new ZipArchive(stream, ZipArchiveMode.Read))
            {
                List<ZipArchiveEntry> entries = archive.Entries.Where(entry => entry.Name.Length > 0).ToList();
                long totalBytes = entries.Sum(entry => entry.Length);
                long processed = 0;
                for (int i = 0; i < entries.Count; i++)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    ZipArchiveEntry entry = entries[i];
                    Report(progress, "正在解压备份", entry.FullName, i, entries.Count, processed, totalBytes);
                    string destination = Path.GetFullPath(Path.Combine(root, entry.FullName.Replace('/', Path.DirectorySeparatorChar)));
                    if (!destination.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException("备份文件包含无效路径：" + entry.FullName);
                    Directory.CreateDirectory(Path.GetDirectoryName(destination));
                    using (Stream input = entry.Open())
                    using (var output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                        input.CopyTo(output);
                    File.SetLastWriteTimeUtc(destination, entry.LastWriteTime.UtcDateTime);
                    processed += entry.Length;
                }
            }
        }

        private int RestoreMissingRollouts(string backupRoot, IProgress<ConversationOperationProgress> progress, CancellationToken cancellationToken)
        {
            var localNames = new HashSet<string>(
                ListFiles(Path.Combine(_codexRoot, "sessions")).Concat(ListFiles(Path.Combine(_codexRoot, "archived_sessions"))).Select(Path.GetFileName),
                StringComparer.OrdinalIgnoreCase);
            List<string> files = ListFiles(Path.Combine(backupRoot, "sessions")).Concat(ListFiles(Path.Combine(backupRoot, "archived_sessions"))).ToList();
            int restored = 0;
            for (int i = 0; i < files.Count; i++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                string relative = RelativeName(backupRoot, files[i]);
                Report(progress, "正在恢复会话文件", relative, i, files.Count, 0, 0);
                if (localNames.Contains(Path.GetFileName(files[i]))) continue;
                string destination = Path.Combine(_codexRoot, relative.Replace('/', Path.DirectorySeparatorChar));
                Directory.CreateDirectory(Path.GetDirectoryName(destination));
                File.Copy(files[i], destination, false);
                restored++;
            }
            return restored;
        }

        private int MergeSessionIndex(string backupIndex)
        {
            if (!File.Exists(backupIndex)) return 0;
            JavaScriptSerializer serializer = CreateSerializer();
            string localIndex = Path.Combine(_codexRoot, SessionIndexName);
            string existing = File.Exists(localIndex) ? File.ReadAllText(localIndex, Encoding.UTF8) : "";
            var known = new HashSet<string>(StringComparer.Ordinal);
            foreach (string line in existing.Split('\n'))
            {
                string id = ReadIndexId(serializer, line);
                if (id != null) known.Add(id);
            }

            var appended = new StringBuilder();
            int merged = 0;
            foreach (string line in File.ReadAllLines(backupIndex, Encoding.UTF8))
            {
                string id = ReadIndexId(serializer, line);
                if (id == null || known.Contains(id)) continue;
                appended.Append(line.TrimEnd('\r')).Append('\n');
                merged++;
            }
            if (merged == 0) return 0;
            if (existing.Length > 0 && !existing.EndsWith("\n", StringComparison.Ordinal)) appended.Insert(0, '\n');
            File.AppendAllText(localIndex, appended.ToString(), Utf8NoBom);
            return merged;
        }

        private static string ReadIndexId(JavaScriptSerializer serializer, string line)
        {
            if (string.IsNullOrWhiteSpace(line)) return null;
            try
            {
                return GetString(serializer.DeserializeObject(line) as Dictionary<string, object>, "id");
            }
            catch (ArgumentException)
            {
                return null;
            }
        }

        private ConversationRestoreResult SynchronizeProvider(IProgress<ConversationOperationProgress> progress, CancellationToken cancellationToken)
        {
            var result = new ConversationRestoreResult();
            string provider = ReadCurrentProvider();
            if (File.Exists(_stateDbPath))
            {
                Report(progress, "正在同步会话来源标记", StateDbName, 0, 0, 0, 0);
                string where = " WHERE model_provider IS NULL OR model_provider<>" + SqlText(provider) + ";";
                int rows = int.Parse(SqliteNative.QueryStrings(_stateDbPath, "SELECT COUNT(*) FROM threads" + where)[0], CultureInfo.InvariantCulture);
                if (rows > 0) SqliteNative.Exec(_stateDbPath, "UPDATE threads SET model_provider=" + SqlText(provider) + where);
                result.ProviderRowsUpdated = rows;
            }

            List<KeyValuePair<string, bool>> rollouts = ListRollouts();
            JavaScriptSerializer serializer = CreateSerializer();
            for (int i = 0; i < rollouts.Count; i++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                string path = rollouts[i].Key;
                Report(progress, "正在同步会话来源标记", RelativeName(_codexRoot, path), i, rollouts.Count, 0, 0);
                try
                {
                    if (RewriteRolloutProvider(path, provider, serializer)) result.ProviderFilesUpdated++;
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException)
                {
                    result.ProviderFilesSkipped++;
                }
            }
            return result;
        }

        private static bool RewriteRolloutProvider(string path, string provider, JavaScriptSerializer serializer)
        {
            string tempPath = path + ".codexlink-tmp";
            DateTime lastWriteUtc = File.GetLastWriteTimeUtc(path);
            using (var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                var firstLine = new MemoryStream();
                int value;
                while ((value = input.ReadByte()) != -1 && value != '\n')
                    firstLine.WriteByte((byte)value);
                bool hasNewline = value == '\n';
                string line = Encoding.UTF8.GetString(firstLine.ToArray());
                bool carriageReturn = line.EndsWith("\r", StringComparison.Ordinal);
                var root = serializer.DeserializeObject(line.TrimEnd('\r')) as Dictionary<string, object>;
                if (root == null || GetString(root, "type") != "session_meta") return false;
                object payloadValue;
                var payload = root.TryGetValue("payload", out payloadValue) ? payloadValue as Dictionary<string, object> : null;
                if (payload == null || GetString(payload, "model_provider") == provider) return false;

                payload["model_provider"] = provider;
                string newLine = serializer.Serialize(root) + (carriageReturn ? "\r" : "") + (hasNewline ? "\n" : "");
                using (var output = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    byte[] bytes = Utf8NoBom.GetBytes(newLine);
                    output.Write(bytes, 0, bytes.Length);
                    input.CopyTo(output);
                }
            }
            try
            {
                File.Replace(tempPath, path, null);
            }
            finally
            {
                if (File.Exists(tempPath)) File.Delete(tempPath);
            }
            File.SetLastWriteTimeUtc(path, lastWriteUtc);
            return true;
        }

        private ConversationRestoreResult RepairSidebar(IProgress<ConversationOperationProgress> progress, CancellationToken cancellationToken)
        {
            var result = new ConversationRestoreResult();
            string provider = ReadCurrentProvider();
            JavaScriptSerializer serializer = CreateSerializer();
            List<KeyValuePair<string, bool>> rollouts = ListRollouts();
            var threads = new Dictionary<string, RolloutThread>(StringComparer.Ordinal);
            for (int i = 0; i < rollouts.Count; i++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                Report(progress, "正在扫描本机对话", RelativeName(_codexRoot, rollouts[i].Key), i, rollouts.Count, 0, 0);
                RolloutThread thread = ReadRolloutThread(rollouts[i].Key, rollouts[i].Value, serializer);
                if (thread != null && !threads.ContainsKey(thread.Id)) threads.Add(thread.Id, thread);
            }
            result.LocalThreadsFound = threads.Count;

            if (File.Exists(_stateDbPath))
            {
                Report(progress, "正在修复侧栏目录", StateDbName, rollouts.Count, rollouts.Count, 0, 0);
                try
                {
                    var existing = new HashSet<string>(SqliteNative.QueryStrings(_stateDbPath, "SELECT id FROM threads;"), StringComparer.Ordinal);
                    List<Dictionary<string, string>> columns = SqliteNative.QueryRows(_stateDbPath, "PRAGMA table_info('threads');");
                    var sql = new StringBuilder("BEGIN IMMEDIATE;");
                    int missing = 0;
                    foreach (RolloutThread thread in threads.Values)
                    {
                        if (existing.Contains(thread.Id)) continue;
                        sql.Append(BuildThreadInsert(thread, columns, provider, serializer));
                        missing++;
                    }
                    sql.Append("COMMIT;");
                    if (missing > 0) SqliteNative.Exec(_stateDbPath, sql.ToString());
                    result.CatalogRowsRepaired = missing;
                    existing = new HashSet<string>(SqliteNative.QueryStrings(_stateDbPath, "SELECT id FROM threads;"), StringComparer.Ordinal);
                    result.CatalogReset = threads.Keys.All(existing.Contains);
                }
                catch (Exception)
                {
                    result.CatalogReset = false;
                }
            }

            Report(progress, "正在修复侧栏分组", GlobalStateName, rollouts.Count, rollouts.Count, 0, 0);
            result.RepairedVisibilityEntries = RepairGlobalState(threads.Values.Where(thread => !thread.Archived), serializer);
            return result;
        }

        private static string BuildThreadInsert(RolloutThread thread, List<Dictionary<string, string>> columns, string provider, JavaScriptSerializer serializer)
        {
            DateTimeOffset timestamp;
            long createdAt = DateTimeOffset.TryParse(GetString(thread.Meta, "timestamp"), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out timestamp)
                ? timestamp.ToUnixTimeSeconds()
                : new DateTimeOffset(File.GetCreationTimeUtc(thread.Path)).ToUnixTimeSeconds();
            long updatedAt = Math.Max(createdAt, new DateTimeOffset(File.GetLastWriteTimeUtc(thread.Path)).ToUnixTimeSeconds());
            object sourceValue;
            string source = thread.Meta.TryGetValue("source", out sourceValue) && sourceValue != null
                ? sourceValue as string ?? serializer.Serialize(sourceValue)
                : "vscode";
            string title = thread.FirstUserMessage ?? Path.GetFileName(thread.Path);

            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                { "id", SqlText(thread.Id) },
                { "rollout_path", SqlText(thread.Path) },
                { "created_at", createdAt.ToString(CultureInfo.InvariantCulture) },
                { "updated_at", updatedAt.ToString(CultureInfo.InvariantCulture) },
                { "source", SqlText(source) },
                { "model_provider", SqlText(provider) },
                { "cwd", SqlText(GetString(thread.Meta, "cwd") ?? "") },
                { "title", SqlText(title) },
                { "first_user_message", SqlText(title) },
                { "cli_version", SqlText(GetString(thread.Meta, "cli_version") ?? "") },
                { "sandbox_policy", SqlText(DefaultSandboxPolicy) },
                { "approval_mode", SqlText(DefaultApprovalMode) },
                { "tokens_used", "0" },
                { "has_user_event", "1" },
                { "archived", thread.Archived ? "1" : "0" }
            };
            if (thread.Archived) values["archived_at"] = updatedAt.ToString(CultureInfo.InvariantCulture);

            var names = new List<string>();
            var literals = new List<string>();
            foreach (Dictionary<string, string> column in columns)
            {
                string name = column["name"];
                string literal;
                if (!values.TryGetValue(name, out literal))
                {
                    if (column["notnull"] != "1" || column["pk"] != "0" || !string.IsNullOrEmpty(column["dflt_value"])) continue;
                    literal = column["type"].IndexOf("INT", StringComparison.OrdinalIgnoreCase) >= 0 ? "0" : "''";
                }
                names.Add("\"" + name.Replace("\"", "\"\"") + "\"");
                literals.Add(literal);
            }
            return "INSERT INTO threads (" + string.Join(",", names) + ") VALUES (" + string.Join(",", literals) + ");";
        }

        private int RepairGlobalState(IEnumerable<RolloutThread> threads, JavaScriptSerializer serializer)
        {
            string path = Path.Combine(_codexRoot, GlobalStateName);
            Dictionary<string, object> state = null;
            if (File.Exists(path)) state = serializer.DeserializeObject(File.ReadAllText(path, Encoding.UTF8)) as Dictionary<string, object>;
            if (state == null) state = new Dictionary<string, object>();

            List<object> order = GetList(state, "project-order");
            List<object> roots = GetList(state, "electron-saved-workspace-roots");
            object hintsValue;
            var hints = state.TryGetValue("thread-workspace-root-hints", out hintsValue) ? hintsValue as Dictionary<string, object> : null;
            if (hints == null) hints = new Dictionary<string, object>();

            int added = 0;
            foreach (RolloutThread thread in threads)
            {
                string cwd = GetString(thread.Meta, "cwd");
                if (string.IsNullOrWhiteSpace(cwd)) continue;
                if (!ContainsPath(order, cwd))
                {
                    order.Add(cwd);
                    added++;
                }
                if (!ContainsPath(roots, cwd))
                {
                    roots.Add(cwd);
                    added++;
                }
                if (!hints.ContainsKey(thread.Id))
                {
                    hints[thread.Id] = cwd;
                    added++;
                }
            }
            if (added == 0) return 0;

            state["project-order"] = order;
            state["electron-saved-workspace-roots"] = roots;
            state["thread-workspace-root-hints"] = hints;
            Directory.CreateDirectory(_codexRoot);
            string tempPath = path + ".codexlink-tmp";
            File.WriteAllText(tempPath, serializer.Serialize(state), Utf8NoBom);
            if (File.Exists(path)) File.Replace(tempPath, path, null);
            else File.Move(tempPath, path);
            return added;
        }

        private static List<object> GetList(Dictionary<string, object> state, string key)
        {
            object value;
            var items = state.TryGetValue(key, out value) ? value as IEnumerable<object> : null;
            return items != null ? items.ToList() : new List<object>();
        }

        private static bool ContainsPath(List<object> items, string path)
        {
            string wanted = path.TrimEnd('\\', '/');
            return items.OfType<string>().Any(item => string.Equals(item.TrimEnd('\\', '/'), wanted, StringComparison.OrdinalIgnoreCase));
        }

        private static RolloutThread ReadRolloutThread(string path, bool archived, JavaScriptSerializer serializer)
        {
            try
            {
                using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                using (var reader = new StreamReader(stream, Encoding.UTF8))
                {
                    var root = serializer.DeserializeObject(reader.ReadLine() ?? "") as Dictionary<string, object>;
                    if (root == null || GetString(root, "type") != "session_meta") return null;
                    object payload;
                    var meta = root.TryGetValue("payload", out payload) ? payload as Dictionary<string, object> : null;
                    string id = GetString(meta, "id");
                    if (string.IsNullOrWhiteSpace(id)) return null;

                    var thread = new RolloutThread { Id = id, Path = Path.GetFullPath(path), Archived = archived, Meta = meta };
                    string line;
                    while (thread.FirstUserMessage == null && (line = reader.ReadLine()) != null)
                        thread.FirstUserMessage = ReadUserMessage(line, serializer);
                    return thread;
                }
            }
            catch (Exception ex) when (ex is IOException || ex is ArgumentException)
            {
                return null;
            }
        }

        private static string ReadUserMessage(string line, JavaScriptSerializer serializer)
        {
            if (line.IndexOf("\"user\"", StringComparison.Ordinal) < 0 && line.IndexOf("\"user_message\"", StringComparison.Ordinal) < 0) return null;
            Dictionary<string, object> root;
            try
            {
                root = serializer.DeserializeObject(line) as Dictionary<string, object>;
            }
            catch (ArgumentException)
            {
                return null;
            }
            object payloadValue = null;
            if (root != null) root.TryGetValue("payload", out payloadValue);
            var payload = payloadValue as Dictionary<string, object>;
            if (payload == null) return null;

            string text = null;
            string type = GetString(root, "type");
            if (type == "event_msg" && GetString(payload, "type") == "user_message")
            {
                text = GetString(payload, "message");
            }
            else if (type == "response_item" && GetString(payload, "type") == "message" && GetString(payload, "role") == "user")
            {
                object content;
                if (payload.TryGetValue("content", out content) && content is IEnumerable<object>)
                {
                    text = ((IEnumerable<object>)content).OfType<Dictionary<string, object>>()
                        .Where(part => GetString(part, "type") == "input_text")
                        .Select(part => GetString(part, "text"))
                        .FirstOrDefault(part => part != null);
                }
            }
            if (text == null) return null;
            text = text.Trim();
            if (text.Length == 0 || text.StartsWith("<environment_context>", StringComparison.Ordinal)
                || text.StartsWith("<user_instructions>", StringComparison.Ordinal)
                || text.StartsWith("# AGENTS.md instructions", StringComparison.Ordinal))
                return null;
            return text.Length > 200 ? text.Substring(0, 200) : text;
        }

        private List<KeyValuePair<string, bool>> ListRollouts()
        {
            var rollouts = new List<KeyValuePair<string, bool>>();
            foreach (string file in ListFiles(Path.Combine(_codexRoot, "sessions"), "rollout-*.jsonl"))
                rollouts.Add(new KeyValuePair<string, bool>(file, false));
            foreach (string file in ListFiles(Path.Combine(_codexRoot, "archived_sessions"), "rollout-*.jsonl"))
                rollouts.Add(new KeyValuePair<string, bool>(file, true));
            return rollouts;
        }

        private static List<string> ListFiles(string directory, string pattern = "*")
        {
            if (!Directory.Exists(directory)) return new List<string>();
            List<string> files = Directory.GetFiles(directory, pattern, SearchOption.AllDirectories).ToList();
            files.Sort(StringComparer.Ordinal);
            return files;
        }

        private static string RelativeName(string root, string fullPath)
        {
            string relative = Path.GetFullPath(fullPath).Substring(Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar).Length + 1);
            return relative.Replace(Path.DirectorySeparatorChar, '/');
        }

        private string ReadCurrentProvider()
        {
            string path = Path.Combine(_codexRoot, "config.toml");
            if (!File.Exists(path)) return "openai";
            foreach (string line in File.ReadAllLines(path, Encoding.UTF8))
            {
                string trimmed = line.Trim();
                if (trimmed.StartsWith("[", StringComparison.Ordinal)) break;
                Match match = ProviderPattern.Match(trimmed);
                if (!match.Success) continue;
                string value = match.Groups[1].Success ? match.Groups[1].Value : match.Groups[2].Value;
                return value.Trim().Length > 0 ? value.Trim() : "openai";
            }
            return "openai";
        }

        private static string GetString(Dictionary<string, object> map, string key)
        {
            object value;
            return map != null && map.TryGetValue(key, out value) ? value as string : null;
        }

        private static string SqlText(string value)
        {
            return "'" + (value ?? "").Replace("'", "''") + "'";
        }

        private static JavaScriptSerializer CreateSerializer()
        {
            return new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        }

        private static void Report(IProgress<ConversationOperationProgress> progress, string stage, string currentPath, int completedItems, int totalItems, long bytesProcessed, long totalBytes)
        {
            if (progress == null) return;
            progress.Report(new ConversationOperationProgress
            {
                Stage = stage,
                CurrentPath = currentPath,
                CompletedItems = completedItems,
                TotalItems = totalItems,
                BytesProcessed = bytesProcessed,
                TotalBytes = totalBytes
            });
        }

        private sealed class RolloutThread
        {
            public string Id;
            public string Path;
            public bool Archived;
            public Dictionary<string, object> Meta;
            public string FirstUserMessage;
        }
    }
}
