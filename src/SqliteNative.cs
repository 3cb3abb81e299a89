/*
 * Wraps the native SQLite library through P/Invoke so the launcher can run scripts and queries
 * against database files, make consistent copies, empty a copy of every table but the thread
 * tables, and merge missing thread rows from a backup into a live database. Every public operation
 * first calls EnsureInitialized, which extracts the embedded e_sqlite3.dll to a per-user folder
 * and sets the Windows DLL search directory once per process, guarded by InitGate and _inited.
 * Each helper opens its own connection per call, passes paths and SQL as null-terminated UTF-8
 * buffers and closes the connection in a finally block. The changing operations check integrity
 * before and after, and send their changes as one transaction script through Exec.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace CodexLauncher {
  internal static class SqliteNative {
    /// <summary>
    /// Result codes from sqlite3 calls: OK, BUSY and LOCKED drive the retry loop in
    /// CreateConsistentCopy, while ROW and DONE end the step loops.
    /// </summary>
    private const int SqliteOk = 0;
    private const int SqliteBusy = 5;
    private const int SqliteLocked = 6;
    private const int SqliteRow = 100;
    private const int SqliteDone = 101;
    /// <summary>
    /// Open flags are combined with bitwise OR: read-only for queries and the backup source,
    /// read-write plus create for Exec and the backup destination.
    /// </summary>
    private const int SqliteOpenReadOnly = 0x00000001;
    private const int SqliteOpenReadWrite = 0x00000002;
    private const int SqliteOpenCreate = 0x00000004;
    /// <summary>
    /// InitGate serializes both initializers, and _inited records that SetDllDirectory succeeded,
    /// so later calls leave the search directory unchanged.
    /// </summary>
    private static readonly object InitGate = new object();
    private static bool _inited = false;

    /// <summary>
    /// SetDllDirectory must succeed before the first sqlite3_* call, because the DllImport entry
    /// points below are resolved lazily on first use and Windows then searches this directory for
    /// e_sqlite3.dll.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool SetDllDirectory(string lpPathName);

    /// <summary>
    /// String arguments are declared as IntPtr so callers control the UTF-8 encoding themselves
    /// through AllocUtf8z rather than relying on default marshaling.
    /// </summary>
    [DllImport("e_sqlite3.dll", CallingConvention=CallingConvention.Cdecl)]
    private static extern int sqlite3_open_v2(
      IntPtr filename,
      out IntPtr db,
      int flags,
      IntPtr zVfs
    );

    [DllImport("e_sqlite3.dll", CallingConvention=CallingConvention.Cdecl)]
    private static extern int sqlite3_exec(
      IntPtr db,
      IntPtr sql,
      IntPtr callback,
      IntPtr arg,
      out IntPtr errMsg
    );

    [DllImport("e_sqlite3.dll", CallingConvention=CallingConvention.Cdecl)]
    private static extern int sqlite3_close(IntPtr db);

    [DllImport("e_sqlite3.dll", CallingConvention=CallingConvention.Cdecl)]
    private static extern void sqlite3_free(IntPtr ptr);

    [DllImport("e_sqlite3.dll", CallingConvention=CallingConvention.Cdecl)]
    private static extern int sqlite3_prepare_v2(
      IntPtr db,
      IntPtr zSql,
      int nByte,
      out IntPtr ppStmt,
      IntPtr pzTail
    );

    [DllImport("e_sqlite3.dll", CallingConvention=CallingConvention.Cdecl)]
    private static extern int sqlite3_step(IntPtr pStmt);

    [DllImport("e_sqlite3.dll", CallingConvention=CallingConvention.Cdecl)]
    private static extern IntPtr sqlite3_column_text(IntPtr pStmt, int iCol);

    [DllImport("e_sqlite3.dll", CallingConvention=CallingConvention.Cdecl)]
    private static extern int sqlite3_finalize(IntPtr pStmt);

    [DllImport("e_sqlite3.dll", CallingConvention=CallingConvention.Cdecl)]
    private static extern int sqlite3_column_count(IntPtr pStmt);

    [DllImport("e_sqlite3.dll", CallingConvention=CallingConvention.Cdecl)]
    private static extern IntPtr sqlite3_column_name(IntPtr pStmt, int iCol);

    [DllImport("e_sqlite3.dll", CallingConvention=CallingConvention.Cdecl)]
    private static extern IntPtr sqlite3_errmsg(IntPtr db);

    [DllImport("e_sqlite3.dll", CallingConvention=CallingConvention.Cdecl)]
    private static extern int sqlite3_busy_timeout(IntPtr db, int milliseconds);

    [DllImport("e_sqlite3.dll", CallingConvention=CallingConvention.Cdecl)]
    private static extern IntPtr sqlite3_backup_init(
      IntPtr destinationDb,
      IntPtr destinationName,
      IntPtr sourceDb,
      IntPtr sourceName
    );

    [DllImport("e_sqlite3.dll", CallingConvention=CallingConvention.Cdecl)]
    private static extern int sqlite3_backup_step(IntPtr backup, int pageCount);

    [DllImport("e_sqlite3.dll", CallingConvention=CallingConvention.Cdecl)]
    private static extern int sqlite3_backup_finish(IntPtr backup);

    /// <summary>
    /// Registers a caller-chosen DLL directory instead of the extracted one. It returns at once if
    /// either initializer already succeeded. It throws on a blank or missing directory, and if
    /// SetDllDirectory fails _inited stays false, so a later call can try again.
    /// </summary>
    public static void Init(string dllDirectory) {
      lock (InitGate) {
        if (_inited) return;
        if (string.IsNullOrWhiteSpace(dllDirectory) || !Directory.Exists(dllDirectory)) {
          throw new DirectoryNotFoundException("SQLite runtime directory not found: " + dllDirectory);
        }
        if (!SetDllDirectory(dllDirectory)) {
          throw new InvalidOperationException("无法加载 SQLite 运行库目录。");
        }
        _inited = true;
      }
    }

    /// <summary>
    /// Extracts the embedded library to the per-user runtime folder and returns its full path
    /// whether or not this call did the initialization.
    /// </summary>
    public static string EnsureInitialized() {
      string runtimeRoot = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "CodexLauncher",
        "runtime"
      );
      // CreateDirectory does nothing when the folder already exists, so repeated calls are
      // harmless.
      Directory.CreateDirectory(runtimeRoot);
      string dllPath = Path.Combine(runtimeRoot, "e_sqlite3.dll");
      // Extraction runs under the same lock as initialization, so two threads never write the DLL
      // file at the same time.
      lock (InitGate) {
        using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("e_sqlite3.dll")) {
          if (stream == null) throw new InvalidOperationException("缺少嵌入资源 e_sqlite3.dll");
          // The file is rewritten only when it is missing or its size differs from the resource;
          // for example a 0-byte file left by an interrupted write is replaced, but a different
          // file of the same length is kept.
          bool needsWrite = !File.Exists(dllPath) || new FileInfo(dllPath).Length != stream.Length;
          if (needsWrite) {
            byte[] buf = new byte[stream.Length];
            int offset = 0;
            // Stream.Read may return fewer bytes than requested, so the loop continues until the
            // buffer is full; a zero return before that means the resource ended early.
            while (offset < buf.Length) {
              int n = stream.Read(buf, offset, buf.Length - offset);
              if (n <= 0) throw new EndOfStreamException("读取 SQLite 运行库失败。");
              offset += n;
            }
            File.WriteAllBytes(dllPath, buf);
          }
        }
        // If Init already succeeded with another directory, that directory stays in effect and
        // runtimeRoot is not registered.
        if (!_inited) {
          if (!SetDllDirectory(runtimeRoot)) {
            throw new InvalidOperationException("无法加载 SQLite 运行库目录。");
          }
          _inited = true;
        }
      }
      return dllPath;
    }

    /// <summary>
    /// A null value becomes an empty string. The buffer is one byte longer than the encoding to
    /// hold the terminator, so "é" takes 2 bytes plus 1. The caller owns the memory, and every call
    /// site frees it in a finally block right after the native call.
    /// </summary>
    private static IntPtr AllocUtf8z(string value) {
      byte[] bytes = Encoding.UTF8.GetBytes(value ?? "");
      IntPtr ptr = Marshal.AllocHGlobal(bytes.Length + 1);
      Marshal.Copy(bytes, 0, ptr, bytes.Length);
      Marshal.WriteByte(ptr, bytes.Length, 0);
      return ptr;
    }

    /// <summary>
    /// Finds the length by scanning for the zero byte, then decodes it as UTF-8. A zero pointer,
    /// such as a NULL column or an absent error message, yields "", so NULL and empty text look the
    /// same to callers.
    /// </summary>
    private static string PtrToUtf8(IntPtr ptr) {
      if (ptr == IntPtr.Zero) return "";
      int len = 0;
      while (Marshal.ReadByte(ptr, len) != 0) len++;
      byte[] bytes = new byte[len];
      Marshal.Copy(ptr, bytes, 0, len);
      return Encoding.UTF8.GetString(bytes);
    }

    /// <summary>
    /// Opens with create, so a missing path gets a new empty database. The whole script, possibly
    /// several statements, goes to sqlite3_exec, which runs them in order and stops at the first
    /// error.
    /// </summary>
    public static void Exec(string dbPath, string sql) {
      EnsureInitialized();
      IntPtr db;
      IntPtr zDb = AllocUtf8z(dbPath);
      int rc;
      try {
        rc = sqlite3_open_v2(zDb, out db, SqliteOpenReadWrite | SqliteOpenCreate, IntPtr.Zero);
      } finally {
        Marshal.FreeHGlobal(zDb);
      }
      // sqlite3_open_v2 can return a handle even when it fails, so it is closed before throwing.
      if (rc != SqliteOk) {
        sqlite3_close(db);
        throw new Exception("sqlite open failed, rc=" + rc);
      }
      try {
        // A 15-second busy timeout lets SQLite wait and retry while another connection holds a
        // lock, instead of failing at once with BUSY.
        sqlite3_busy_timeout(db, 15000);
        IntPtr zSql = AllocUtf8z(sql);
        IntPtr errMsg;
        try {
          rc = sqlite3_exec(db, zSql, IntPtr.Zero, IntPtr.Zero, out errMsg);
        } finally {
          Marshal.FreeHGlobal(zSql);
        }
        // The error text is allocated by SQLite and must be released with sqlite3_free, not with
        // Marshal.
        if (rc != SqliteOk) {
          string msg = PtrToUtf8(errMsg);
          if (errMsg != IntPtr.Zero) sqlite3_free(errMsg);
          throw new Exception("sqlite exec failed, rc=" + rc + ", " + msg);
        }
      } finally {
        sqlite3_close(db);
      }
    }

    /// <summary>
    /// Opens read-only and returns the first column of every result row as text, with NULL as "". A
    /// query with no rows returns an empty list.
    /// </summary>
    public static List<string> QueryStrings(string dbPath, string sql) {
      EnsureInitialized();
      List<string> list = new List<string>();
      IntPtr db;
      IntPtr zDb = AllocUtf8z(dbPath);
      int rc;
      try {
        rc = sqlite3_open_v2(zDb, out db, SqliteOpenReadOnly, IntPtr.Zero);
      } finally {
        Marshal.FreeHGlobal(zDb);
      }
      if (rc != SqliteOk) {
        sqlite3_close(db);
        throw new Exception("sqlite open failed, rc=" + rc);
      }
      try {
        sqlite3_busy_timeout(db, 15000);
        IntPtr stmt;
        IntPtr zSql = AllocUtf8z(sql);
        try {
          // An nByte of -1 makes SQLite read up to the terminator. Only the first statement is
          // prepared, because the tail pointer is not requested.
          rc = sqlite3_prepare_v2(db, zSql, -1, out stmt, IntPtr.Zero);
        } finally {
          Marshal.FreeHGlobal(zSql);
        }
        if (rc != SqliteOk) throw new Exception("sqlite prepare failed, rc=" + rc);
        try {
          // ROW appends a value and steps again, DONE ends the loop, and any other code throws
          // with the connection's message; the statement is finalized on every path.
          while (true) {
            rc = sqlite3_step(stmt);
            if (rc == SqliteRow) {
              IntPtr textPtr = sqlite3_column_text(stmt, 0);
              list.Add(PtrToUtf8(textPtr));
              continue;
            }
            if (rc != SqliteDone) {
              throw new Exception("sqlite query failed, rc=" + rc + ", " + PtrToUtf8(sqlite3_errmsg(db)));
            }
            break;
          }
        } finally {
          sqlite3_finalize(stmt);
        }
      } finally {
        sqlite3_close(db);
      }
      return list;
    }

    /// <summary>
    /// Returns each row as a map from column name to text, with case-insensitive keys. When two
    /// result columns share a name, the later column's value overwrites the earlier one.
    /// </summary>
    public static List<Dictionary<string, string>> QueryRows(string dbPath, string sql) {
      EnsureInitialized();
      List<Dictionary<string, string>> rows = new List<Dictionary<string, string>>();
      IntPtr db;
      IntPtr zDb = AllocUtf8z(dbPath);
      int rc;
      try {
        rc = sqlite3_open_v2(zDb, out db, SqliteOpenReadOnly, IntPtr.Zero);
      } finally {
        Marshal.FreeHGlobal(zDb);
      }
      if (rc != SqliteOk) {
        sqlite3_close(db);
        throw new Exception("sqlite open failed, rc=" + rc);
      }
      try {
        sqlite3_busy_timeout(db, 15000);
        IntPtr stmt;
        IntPtr zSql = AllocUtf8z(sql);
        try {
          rc = sqlite3_prepare_v2(db, zSql, -1, out stmt, IntPtr.Zero);
        } finally {
          Marshal.FreeHGlobal(zSql);
        }
        if (rc != SqliteOk) throw new Exception("sqlite prepare failed, rc=" + rc + ", " + PtrToUtf8(sqlite3_errmsg(db)));
        try {
          // Column names are read once before stepping, because they are fixed for a prepared
          // statement.
          int columnCount = sqlite3_column_count(stmt);
          string[] names = new string[columnCount];
          for (int i = 0; i < columnCount; i++) {
            names[i] = PtrToUtf8(sqlite3_column_name(stmt, i));
          }
          while (true) {
            rc = sqlite3_step(stmt);
            if (rc == SqliteDone) break;
            if (rc != SqliteRow) {
              throw new Exception("sqlite query failed, rc=" + rc + ", " + PtrToUtf8(sqlite3_errmsg(db)));
            }
            Dictionary<string, string> row = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < columnCount; i++) {
              row[names[i]] = PtrToUtf8(sqlite3_column_text(stmt, i));
            }
            rows.Add(row);
          }
        } finally {
          sqlite3_finalize(stmt);
        }
      } finally {
        sqlite3_close(db);
      }
      return rows;
    }

    public static bool IntegrityCheck(string dbPath) {
      if (string.IsNullOrWhiteSpace(dbPath) || !File.Exists(dbPath)) return false;
      List<string> rows = QueryStrings(dbPath, "PRAGMA integrity_check;");
      return rows.Count == 1 && string.Equals(rows[0], "ok", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Empties every table outside the kept set, then proves each one is empty, compacts the file
    /// into a single file with no journal files, and checks integrity again.
    /// </summary>
    public static void ScrubToConversationOnly(string dbPath) {
      EnsureInitialized();
      if (!IntegrityCheck(dbPath)) throw new InvalidDataException("会话数据库清理前完整性校验失败。");
      if (!TableExists(dbPath, "threads")) throw new InvalidDataException("会话数据库缺少 threads 表。");

      // Tables to keep are matched case-insensitively, as SQLite treats table names.
      HashSet<string> keep = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
        "threads", "thread_dynamic_tools", "thread_spawn_edges", "_sqlx_migrations", "sqlite_sequence"
      };
      List<string> tables = QueryStrings(
        dbPath,
        "SELECT name FROM sqlite_master WHERE type='table' ORDER BY name;"
      );
      StringBuilder sql = new StringBuilder(
        "PRAGMA secure_delete=ON;PRAGMA foreign_keys=OFF;BEGIN IMMEDIATE;"
      );
      List<string> removed = new List<string>();
      foreach (string tableName in tables) {
        if (string.IsNullOrWhiteSpace(tableName)) continue;
        // Tables whose names start with sqlite_ belong to SQLite itself and are never emptied
        // here, even when they are not in the kept set.
        if (keep.Contains(tableName) || tableName.StartsWith("sqlite_", StringComparison.OrdinalIgnoreCase)) continue;
        sql.Append("DELETE FROM ").Append(QuoteIdentifier(tableName)).Append(';');
        removed.Add(tableName);
      }
      sql.Append("COMMIT;");
      Exec(dbPath, sql.ToString());

      // Each emptied table is counted again over a new connection; any leftover row aborts before
      // compaction.
      foreach (string tableName in removed) {
        long rows = QueryLong(dbPath, "SELECT COUNT(*) FROM " + QuoteIdentifier(tableName) + ";");
        if (rows != 0L) throw new InvalidDataException("备份数据库中的非对话状态未能完全清理。");
      }
      // The checkpoint folds the write-ahead log into the main file, the journal mode change stops
      // a new -wal or -shm file from being created, and VACUUM rebuilds the file without the freed
      // pages.
      Exec(dbPath, "PRAGMA wal_checkpoint(TRUNCATE);PRAGMA journal_mode=DELETE;VACUUM;");
      if (File.Exists(dbPath + "-wal") || File.Exists(dbPath + "-shm")) {
        throw new InvalidDataException("会话数据库清理后仍存在 SQLite 旁车文件。");
      }
      if (!IntegrityCheck(dbPath)) throw new InvalidDataException("会话数据库清理后完整性校验失败。");
    }

    /// <summary>
    /// Uses SQLite's online backup API, which copies the source page by page as one consistent
    /// snapshot even while another process has it open, then verifies the copy.
    /// </summary>
    public static void CreateConsistentCopy(string sourcePath, string destinationPath) {
      EnsureInitialized();
      if (string.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath)) {
        throw new FileNotFoundException("Codex 会话数据库不存在。", sourcePath);
      }
      string parent = Path.GetDirectoryName(destinationPath);
      if (!string.IsNullOrWhiteSpace(parent)) Directory.CreateDirectory(parent);
      // Any existing destination is deleted so the backup starts from a new empty file.
      if (File.Exists(destinationPath)) File.Delete(destinationPath);

      // Handles start at zero so the outer finally closes only the ones that were actually opened.
      IntPtr source = IntPtr.Zero;
      IntPtr destination = IntPtr.Zero;
      IntPtr zSource = AllocUtf8z(sourcePath);
      int rc;
      try {
        rc = sqlite3_open_v2(zSource, out source, SqliteOpenReadOnly, IntPtr.Zero);
      } finally {
        Marshal.FreeHGlobal(zSource);
      }
      if (rc != SqliteOk) {
        sqlite3_close(source);
        throw new Exception("sqlite source open failed, rc=" + rc);
      }
      try {
        IntPtr zDestination = AllocUtf8z(destinationPath);
        try {
          rc = sqlite3_open_v2(zDestination, out destination, SqliteOpenReadWrite | SqliteOpenCreate, IntPtr.Zero);
        } finally {
          Marshal.FreeHGlobal(zDestination);
        }
        if (rc != SqliteOk) throw new Exception("sqlite destination open failed, rc=" + rc);
        sqlite3_busy_timeout(source, 30000);
        sqlite3_busy_timeout(destination, 30000);
        IntPtr zMain = AllocUtf8z("main");
        IntPtr backup = IntPtr.Zero;
        try {
          backup = sqlite3_backup_init(destination, zMain, source, zMain);
          if (backup == IntPtr.Zero) {
            throw new Exception("sqlite backup init failed: " + PtrToUtf8(sqlite3_errmsg(destination)));
          }
          // The 30-second deadline is fixed once for the whole copy. Each step copies up to 256
          // pages and OK means pages remain; BUSY or LOCKED sleeps 100 ms and retries, so about
          // 300 busy retries fit before the throw.
          DateTime deadline = DateTime.UtcNow.AddSeconds(30);
          while (true) {
            rc = sqlite3_backup_step(backup, 256);
            if (rc == SqliteDone) break;
            if (rc == SqliteBusy || rc == SqliteLocked) {
              if (DateTime.UtcNow >= deadline) {
                throw new Exception("sqlite backup failed, rc=" + rc + ", " + PtrToUtf8(sqlite3_errmsg(destination)));
              }
              Thread.Sleep(100);
              continue;
            }
            if (rc != SqliteOk) throw new Exception("sqlite backup failed, rc=" + rc + ", " + PtrToUtf8(sqlite3_errmsg(destination)));
          }
        } finally {
          Marshal.FreeHGlobal(zMain);
          if (backup != IntPtr.Zero) {
            int finishRc = sqlite3_backup_finish(backup);
            // A finish error is raised only when the loop reached DONE, so it never replaces an
            // exception already thrown from the loop.
            if (finishRc != SqliteOk && rc == SqliteDone) throw new Exception("sqlite backup finish failed, rc=" + finishRc);
          }
        }
      } finally {
        if (destination != IntPtr.Zero) sqlite3_close(destination);
        if (source != IntPtr.Zero) sqlite3_close(source);
      }
      // The check opens the copy over a new connection after both backup handles are closed.
      if (!IntegrityCheck(destinationPath)) throw new InvalidDataException("会话数据库备份完整性校验失败。");
    }

    /// <summary>
    /// Inserts thread rows from the backup whose ids are not in the live database, together with
    /// their dependent rows. It returns how many thread rows were added.
    /// </summary>
    public static int MergeMissingThreads(string liveDbPath, string backupDbPath) {
      EnsureInitialized();
      if (!IntegrityCheck(liveDbPath)) throw new InvalidDataException("当前会话数据库完整性校验失败。");
      if (!IntegrityCheck(backupDbPath)) throw new InvalidDataException("备份会话数据库完整性校验失败。");
      if (!TableExists(liveDbPath, "threads") || !TableExists(backupDbPath, "threads")) {
        throw new InvalidDataException("当前或备份数据库缺少 threads 表。");
      }

      // The inserts use only live columns that the backup also has, and both id and rollout_path
      // must be among them.
      List<string> threadColumns = GetCompatibleInsertColumns(liveDbPath, backupDbPath, "threads");
      RequireColumns(threadColumns, "threads", "id", "rollout_path");
      long before = QueryLong(liveDbPath, "SELECT COUNT(*) FROM threads;");
      // The path is embedded as a SQL string literal, so single quotes are doubled; a'b.db becomes
      // 'a''b.db'.
      string escapedBackup = backupDbPath.Replace("'", "''");
      StringBuilder sql = new StringBuilder();
      // ATTACH comes before BEGIN because SQLite refuses to attach a database inside a
      // transaction. With foreign keys on, merged child rows must match existing parents.
      sql.Append("PRAGMA foreign_keys=ON;")
        .Append("ATTACH DATABASE '").Append(escapedBackup).Append("' AS codexlink_backup;")
        .Append("BEGIN IMMEDIATE;");
      // Threads are merged first so that the EXISTS checks in the later inserts see the newly
      // added threads within the same transaction.
      AppendThreadMerge(sql, threadColumns);

      if (TableExists(liveDbPath, "thread_dynamic_tools") && TableExists(backupDbPath, "thread_dynamic_tools")) {
        List<string> dynamicColumns = GetCompatibleInsertColumns(liveDbPath, backupDbPath, "thread_dynamic_tools");
        RequireColumns(dynamicColumns, "thread_dynamic_tools", "thread_id", "position");
        AppendDynamicToolMerge(sql, dynamicColumns);
      }
      if (TableExists(liveDbPath, "thread_spawn_edges") && TableExists(backupDbPath, "thread_spawn_edges")) {
        List<string> spawnColumns = GetCompatibleInsertColumns(liveDbPath, backupDbPath, "thread_spawn_edges");
        RequireColumns(spawnColumns, "thread_spawn_edges", "parent_thread_id", "child_thread_id");
        AppendSpawnEdgeMerge(sql, spawnColumns);
      }
      sql.Append("COMMIT;");
      Exec(liveDbPath, sql.ToString());

      long after = QueryLong(liveDbPath, "SELECT COUNT(*) FROM threads;");
      if (!IntegrityCheck(liveDbPath)) throw new InvalidDataException("合并后的会话数据库完整性校验失败。");
      // Clamped at zero in case another writer removed rows between the counts, and capped at
      // int.MaxValue.
      long newRows = Math.Max(0L, after - before);
      return newRows > int.MaxValue ? int.MaxValue : (int)newRows;
    }

    /// <summary>
    /// Single quotes in the name are doubled before it is embedded as a literal; a table named o'x
    /// is looked up as 'o''x'.
    /// </summary>
    private static bool TableExists(string dbPath, string tableName) {
      string escaped = (tableName ?? "").Replace("'", "''");
      return QueryStrings(
        dbPath,
        "SELECT name FROM sqlite_master WHERE type='table' AND name='" + escaped + "' LIMIT 1;"
      ).Count > 0;
    }

    /// <summary>
    /// Returns the live table's columns, in live order, that also exist in the backup; backup-only
    /// columns are ignored. A live column missing from the backup is allowed only if it is
    /// nullable, has a default, or is part of the primary key; for example notnull "1", pk "0" and
    /// no default throws, while a default of 0 lets the column be omitted and filled by SQLite.
    /// </summary>
    private static List<string> GetCompatibleInsertColumns(string liveDbPath, string backupDbPath, string tableName) {
      string escaped = (tableName ?? "").Replace("'", "''");
      List<Dictionary<string, string>> liveColumns = QueryRows(liveDbPath, "PRAGMA table_info('" + escaped + "');");
      List<string> backupNames = QueryStrings(
        backupDbPath,
        "SELECT name FROM pragma_table_info('" + escaped + "') ORDER BY cid;"
      );
      HashSet<string> backup = new HashSet<string>(backupNames, StringComparer.OrdinalIgnoreCase);
      List<string> selected = new List<string>();
      foreach (Dictionary<string, string> column in liveColumns) {
        string name;
        if (!column.TryGetValue("name", out name) || string.IsNullOrWhiteSpace(name)) continue;
        if (backup.Contains(name)) {
          selected.Add(name);
          continue;
        }
        string notNull;
        string defaultValue;
        string primaryKeyIndex;
        // table_info values come back as text through QueryRows, so flags are compared as "1" and
        // "0", and a NULL default reads as "".
        column.TryGetValue("notnull", out notNull);
        column.TryGetValue("dflt_value", out defaultValue);
        column.TryGetValue("pk", out primaryKeyIndex);
        if (string.Equals(notNull, "1", StringComparison.Ordinal)
            && string.Equals(primaryKeyIndex, "0", StringComparison.Ordinal)
            && string.IsNullOrEmpty(defaultValue)) {
          throw new InvalidDataException("备份数据库与当前 Codex schema 不兼容：" + tableName + "." + name + " 是必填字段且备份中不存在。");
        }
      }
      return selected;
    }

    /// <summary>
    /// Throws for the first required name missing from columns, compared case-insensitively.
    /// </summary>
    private static void RequireColumns(List<string> columns, string tableName, params string[] required) {
      HashSet<string> present = new HashSet<string>(columns, StringComparer.OrdinalIgnoreCase);
      foreach (string name in required) {
        if (!present.Contains(name)) throw new InvalidDataException("备份数据库 " + tableName + " 表缺少 " + name + " 字段。");
      }
    }

    private static string QuotedColumns(IEnumerable<string> columns) {
      List<string> quoted = new List<string>();
      foreach (string column in columns) quoted.Add(QuoteIdentifier(column));
      return string.Join(",", quoted.ToArray());
    }

    /// <summary>
    /// Prefixes each quoted column with the alias: ["id","title"] with "b" gives b."id",b."title".
    /// </summary>
    private static string AliasedColumns(string alias, IEnumerable<string> columns) {
      List<string> parts = new List<string>();
      foreach (string column in columns) parts.Add(alias + "." + QuoteIdentifier(column));
      return string.Join(",", parts.ToArray());
    }

    /// <summary>
    /// Skips backup rows with a blank or NULL id or rollout_path, and rows whose id already exists
    /// live; existing live rows are never modified.
    /// </summary>
    private static void AppendThreadMerge(StringBuilder sql, List<string> columns) {
      sql.Append("INSERT INTO main.threads (")
        .Append(QuotedColumns(columns))
        .Append(") SELECT ")
        .Append(AliasedColumns("b", columns))
        .Append(" FROM codexlink_backup.threads AS b ")
        .Append("WHERE b.id IS NOT NULL AND trim(b.id)<>'' ")
        .Append("AND b.rollout_path IS NOT NULL AND trim(b.rollout_path)<>'' ")
        .Append("AND NOT EXISTS (SELECT 1 FROM main.threads AS l WHERE l.id=b.id);");
    }

    /// <summary>
    /// Copies tool rows only for threads now present live, skipping any thread_id and position pair
    /// that is already present.
    /// </summary>
    private static void AppendDynamicToolMerge(StringBuilder sql, List<string> columns) {
      sql.Append("INSERT INTO main.thread_dynamic_tools (")
        .Append(QuotedColumns(columns))
        .Append(") SELECT ")
        .Append(AliasedColumns("b", columns))
        .Append(" FROM codexlink_backup.thread_dynamic_tools AS b ")
        .Append("WHERE b.thread_id IS NOT NULL AND trim(b.thread_id)<>'' ")
        .Append("AND EXISTS (SELECT 1 FROM main.threads AS t WHERE t.id=b.thread_id) ")
        .Append("AND NOT EXISTS (SELECT 1 FROM main.thread_dynamic_tools AS l ")
        .Append("WHERE l.thread_id=b.thread_id AND l.position=b.position);");
    }

    /// <summary>
    /// Copies an edge only when both threads exist live and the child has no edge yet, so each
    /// child keeps at most the edge it already had.
    /// </summary>
    private static void AppendSpawnEdgeMerge(StringBuilder sql, List<string> columns) {
      sql.Append("INSERT INTO main.thread_spawn_edges (")
        .Append(QuotedColumns(columns))
        .Append(") SELECT ")
        .Append(AliasedColumns("b", columns))
        .Append(" FROM codexlink_backup.thread_spawn_edges AS b ")
        .Append("WHERE b.parent_thread_id IS NOT NULL AND trim(b.parent_thread_id)<>'' ")
        .Append("AND b.child_thread_id IS NOT NULL AND trim(b.child_thread_id)<>'' ")
        .Append("AND EXISTS (SELECT 1 FROM main.threads AS p WHERE p.id=b.parent_thread_id) ")
        .Append("AND EXISTS (SELECT 1 FROM main.threads AS c WHERE c.id=b.child_thread_id) ")
        .Append("AND NOT EXISTS (SELECT 1 FROM main.thread_spawn_edges AS l ")
        .Append("WHERE l.child_thread_id=b.child_thread_id);");
    }

    /// <summary>
    /// Parses the first column of the first row as an invariant-culture integer; no rows or
    /// unparsable text gives 0.
    /// </summary>
    private static long QueryLong(string dbPath, string sql) {
      List<string> rows = QueryStrings(dbPath, sql);
      long value;
      return rows.Count > 0 && long.TryParse(rows[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? value : 0L;
    }

    /// <summary>
    /// Wraps the name in double quotes and doubles any inner quote, so a"b becomes "a""b".
    /// </summary>
    private static string QuoteIdentifier(string value) {
      return "\"" + (value ?? "").Replace("\"", "\"\"") + "\"";
    }
  }
}
