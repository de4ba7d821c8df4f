/*
 * Writes leveled log lines to the Godot console and to one timestamped file per process, and keeps
 * the latest Warn/Error lines in memory for later retrieval. D, I, W and E all pass through Emit.
 * Emit prints to the console according to ConsoleMin and buffers Warn and Error lines. It then
 * opens the writer lazily through EnsureWriter on first use. Writer setup runs at most once per
 * process: it picks the logs directory, deletes expired client logs, writes a header and starts a
 * one-second flush timer. _gate serializes writes, flushes and disposal of the writer. The
 * recent-line queue has its own lock, so reading it never waits on file I/O.
 */
using System.Reflection;
using Lordemex.SharedLogic.Diagnostics;
using Environment = System.Environment;
using File = System.IO.File;

/// <summary>
/// 客户端日志工具。写到 exe 同目录下的 <c>logs/client_*.log</c>。
///
/// 用法:
///   GameLog.I("[ITEM]", $"id={item.Id} count={item.Count}");
///   GameLog.E($"recv raw={msg.Substring(0, 300)}");
///
/// 启动时由 CleanOldFiles 清理超过 30 天的旧日志。
/// </summary>
public static class GameLog
{
    /// <summary>
    /// Order matters: Emit compares levels with &gt;= against ConsoleMin, Warn and Error.
    /// </summary>
    public enum Lvl { Debug, Info, Warn, Error }

    /// <summary>控制台打印的最低级别，低于该级别的只写文件。
    /// </summary>
    public static Lvl ConsoleMin = Lvl.Info;

    /// <summary>
    /// Null until EnsureWriter builds the file name; it stays set even if opening that file then
    /// fails.
    /// </summary>
    public static string CurrentPath { get; private set; }

    /// <summary>会话 ID：游戏进程一次启动 = 一个会话，写入日志文件头。</summary>
    public static string CurrentSessionId { get; private set; } = SessionId.New();

    private const int RECENT_WARN_ERROR_CAPACITY = 80;

    private static System.IO.StreamWriter _writer;
    private static readonly object _gate = new object();
    private static readonly object _recentWarnErrorGate = new object();
    /// <summary>
    /// Sized one past the cap; Emit trims the queue to below 80 before each enqueue, so it never
    /// holds more than 80 lines.
    /// </summary>
    private static readonly System.Collections.Generic.Queue<string> _recentWarnErrors = new System.Collections.Generic.Queue<string>(RECENT_WARN_ERROR_CAPACITY + 1);
    /// <summary>
    /// Kept in a static field so the flush timer stays referenced for the life of the process.
    /// </summary>
    private static System.Threading.Timer _flushTimer;
    /// <summary>
    /// Set before the first open attempt, so neither a failed setup nor a writer disposed at exit
    /// is ever reopened; later calls reach only the console and the recent buffer.
    /// </summary>
    private static bool _initTried;

    public static void D(params object[] what) => Emit(Lvl.Debug, what);
    public static void I(params object[] what) => Emit(Lvl.Info, what);
    public static void W(params object[] what) => Emit(Lvl.Warn, what);
    public static void E(params object[] what) => Emit(Lvl.Error, what);

    private static void Emit(Lvl lvl, object[] what)
    {
        // Arguments are concatenated with no separator; a null argument becomes "null", and a null
        // or empty array gives an empty message.
        string msg = what == null || what.Length == 0
            ? ""
            : string.Concat(System.Array.ConvertAll(what, o => o?.ToString() ?? "null"));

        // 1) 控制台（ConsoleMin 以下不打印；Warn/Error 走 PrintErr）
        if (lvl >= ConsoleMin)
        {
            if (lvl >= Lvl.Warn) Godot.GD.PrintErr(msg);
            else Godot.GD.Print(msg);
        }

        // 2) 文件
        string line = null;
        // Warn and Error lines are formatted here so the buffered copy and the file copy carry the
        // same timestamp.
        if (lvl >= Lvl.Warn)
        {
            line = $"{System.DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{Tag(lvl)}] {msg}";
            lock (_recentWarnErrorGate)
            {
                // Drops the oldest lines until there is room; with 80 stored, one is dequeued
                // before the new one is added.
                while (_recentWarnErrors.Count >= RECENT_WARN_ERROR_CAPACITY)
                    _recentWarnErrors.Dequeue();
                _recentWarnErrors.Enqueue(line);
            }
        }

        try
        {
            EnsureWriter();
            // No writer means setup failed or the process is exiting; the line then exists only on
            // the console and, for Warn/Error, in the buffer.
            if (_writer == null) return;
            string writedLine = line ?? $"{System.DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{Tag(lvl)}] {msg}";
            lock (_gate)
            {
                _writer.WriteLine(writedLine);
                // Error 立即 flush，避免崩前最后几行丢
                if (lvl >= Lvl.Error) _writer.Flush();
            }
        }
        catch
        {
            // 写日志本身出错不能反过来影响业务
        }
    }

    /// <summary>
    /// Returns the newest maxLines buffered lines, oldest first; e.g. 80 stored and maxLines 10
    /// gives skip 70, so the last 10 are copied. Zero or negative yields an empty array.
    /// </summary>
    public static string[] GetRecentWarnErrors(int maxLines = RECENT_WARN_ERROR_CAPACITY)
    {
        if (maxLines <= 0)
            return System.Array.Empty<string>();
        lock (_recentWarnErrorGate)
        {
            int total = _recentWarnErrors.Count;
            if (total == 0) return System.Array.Empty<string>();
            int take = System.Math.Min(maxLines, total);
            int skip = total - take;
            string[] result = new string[take];
            int dstDst = 0;
            int cur = 0;
            foreach (string line in _recentWarnErrors)
            {
                if (cur++ < skip) continue;
                result[dstDst++] = line;
            }
            return result;
        }
    }

    /// <summary>
    /// Any value other than Debug, Info or Warn is tagged ERR.
    /// </summary>
    private static string Tag(Lvl l) => l switch
    {
        Lvl.Debug => "DBG",
        Lvl.Info => "INF",
        Lvl.Warn => "WRN",
        _ => "ERR",
    };

    private static void EnsureWriter()
    {
        // Checked once without the lock for the common case and again inside it, so concurrent
        // first calls open only one file.
        if (_writer != null || _initTried) return;
        lock (_gate)
        {
            if (_writer != null || _initTried) return;
            _initTried = true;
            try
            {
                // ★ 日志目录约定 **exe 同级 logs/**：开发期 editor feature 落到 <项目>/client/logs/，
                //   导出版落到发布文件夹/logs/。**禁用 user://**（数据目录太深，玩家找不到）。
                string dir;
                if (Godot.OS.HasFeature("editor"))
                    dir = Godot.ProjectSettings.GlobalizePath("res://client/logs");
                else
                {
                    string exeDir = System.IO.Path.GetDirectoryName(Godot.OS.GetExecutablePath());
                    dir = string.IsNullOrEmpty(exeDir)
                        ? Godot.ProjectSettings.GlobalizePath("user://logs")   // 兜底
                        : System.IO.Path.Combine(exeDir, "logs");
                }
                System.IO.Directory.CreateDirectory(dir);

                // Runs before the new file is created, so the current session's log is never a
                // deletion candidate.
                CleanOldFiles(dir, 30);   // 留 30 天

                // Names have one-second resolution; because append is enabled, two launches in the
                // same second write to the same file.
                string name = $"client_{System.DateTime.Now:yyyyMMdd_HHmmss}.log";
                string path = System.IO.Path.Combine(dir, name);
                CurrentPath = path;

                // AutoFlush is off; lines reach disk through the Error flush in Emit, the
                // one-second timer, or the exit handler.
                _writer = new System.IO.StreamWriter(path, append: true) { AutoFlush = false };
                _writer.WriteLine($"==== GameLog 启动 {System.DateTime.Now:yyyy-MM-dd HH:mm:ss} · {path} ====");
                _writer.WriteLine("==== SESSION " + CurrentSessionId + " ====");
                // 写 build 信息：DLL 编译时间 + 程序集版本 + dll 路径
                try
                {
                    var asm = System.Reflection.Assembly.GetExecutingAssembly();
                    string ver = asm.GetName().Version?.ToString() ?? "?";
                    string buildTime = "?";
                    // A non-empty BuildTime metadata value wins; otherwise the DLL's last write
                    // time is used, and "?" remains when neither is available.
                    foreach (var attr in asm.GetCustomAttributes(typeof(System.Reflection.AssemblyMetadataAttribute), false))
                    {
                        if (attr is System.Reflection.AssemblyMetadataAttribute ma && ma.Key == "BuildTime" && !string.IsNullOrEmpty(ma.Value))
                        {
                            buildTime = ma.Value;
                            break;
                        }
                    }
                    // 兜底：csproj 没注入时用 dll 物理修改时间（写入 build 完成）
                    string asmPath = asm.Location;
                    if (buildTime == "?" && !string.IsNullOrEmpty(asmPath) && System.IO.File.Exists(asmPath))
                        buildTime = System.IO.File.GetLastWriteTime(asmPath).ToString("yyyy-MM-dd HH:mm:ss");
                    _writer.WriteLine($"==== BUILD · dll编译时间={buildTime} · 程序集版本={ver} · dll={asmPath} ====");
                }
                catch { _writer.WriteLine("==== BUILD · 取build信息失败 ===="); }
                _writer.Flush();

                // 每 1s 自动 flush，防强退丢尾
                _flushTimer = new System.Threading.Timer(_ =>
                {
                    try { lock (_gate) _writer?.Flush(); } catch { /* ignore */ }
                }, null, 1000, 1000);

                // On exit the writer is flushed, disposed and nulled under _gate, so later Emit
                // calls stop at the null check.
                System.AppDomain.CurrentDomain.ProcessExit += (_, _) =>
                {
                    try { lock (_gate) { _writer?.Flush(); _writer?.Dispose(); _writer = null; } } catch { /* ignore */ }
                };
            }
            catch
            {
                // 初始化失败本次进程不再尝试
                _writer = null;
            }
        }
    }

    private static void CleanOldFiles(string dir, int keepDays)
    {
        try
        {
            var files = new System.Collections.Generic.List<(string Path, System.DateTime ModifiedUtc)>();
            // Only client*.log files in the log directory are considered, dated by local last
            // write time and compared against local now.
            foreach (string f in System.IO.Directory.GetFiles(dir, "client*.log"))
                files.Add((f, File.GetLastWriteTime(f)));
            // Each expired file is deleted separately, so one file that cannot be removed does not
            // stop the rest.
            foreach (string f in LogRetentionPolicy.ExpiredFiles(files, System.DateTime.Now, keepDays))
            {
                try { File.Delete(f); } catch { /* ignore */ }
            }
        }
        catch
        {
            // 老日志清理失败不影响游戏
        }
    }
}
