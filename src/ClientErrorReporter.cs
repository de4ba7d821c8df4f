using Godot;
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using DORSAREN.Autoload;
using FileAccess = System.IO.FileAccess;
using HttpClient = System.Net.Http.HttpClient;

/// <summary>
/// 客户端异常自动上报（autoload 名：ClientErrorReporter）。
///
/// 设计：
/// - 监听 BattleLogClient.BattleError → 自动上报
/// - 提供 ReportManualAsync(reason) → CleanRoomPanel 的「我卡住了」按钮调用
/// - 打包：godot.log + client_*.log + captured_error.txt + meta.json（内存中打包）
/// - POST · /crash-report · multipart/form-data · field=file
/// - 限流：30s 内只上报一次（fatal 除外 · 避免 BattleError 狂刷）
///
/// 故意不持 userdata 整盘 · 只 zip logs/ 子目录内最近的两份（godot + client）≤ 5MB tail。
/// </summary>
public partial class ClientErrorReporter : Node
{
    public static ClientErrorReporter Instance { get; private set; }

    /// <summary>限流窗口（窗口内最多上报一次，fatal 除外）。</summary>
    private static readonly TimeSpan RateLimitWindow = TimeSpan.FromSeconds(30);
    private readonly object _rateGate = new();
    private DateTime _lastReportAt = DateTime.MinValue;
    /// <summary>单条日志/附件读取上限 · 防大文件炸内存。</summary>
    private const long MaxLogTailBytes = 5L * 1024 * 1024;
    /// <summary>静态 HttpClient（另由每次请求的 CancellationTokenSource 控制超时）。</summary>
    private static readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(15) };

    /// <summary>待补报 zip 根目录（user://logs/pending_crash_reports）</summary>
    private string _pendingDir = string.Empty;
    private const double PendingRetryIntervalSec = 10.0;
    /// <summary>待补报文件数上限 · 达到上限后删最老的包</summary>
    private const int MaxPendingReportsOnDisk = 20;

    /// <summary>429 窗口截止时间（UTC）· 退避中不发起重复请求 · fatal 即将退出除外</summary>
    private DateTimeOffset _rateLimitedUntilUtc = DateTimeOffset.MinValue;

#if GODOT4_5_OR_GREATER
    /// <summary>Godot 引擎级拦截。持引用以便 _ExitTree 时 OS.RemoveLogger。</summary>
    private CrashGodotLogger? _godotLogger;
#endif

    public override void _EnterTree()
    {
        Instance = this;

        // 0) 待补报路径
        try
        {
            _pendingDir = Path.Combine(OS.GetUserDataDir(), "logs", "pending_crash_reports");
        }
        catch
        {
            _pendingDir = ProjectSettings.GlobalizePath("user://logs/pending_crash_reports");
        }

#if GODOT4_5_OR_GREATER
        // 1) Godot 引擎级拦截（Logger / OS.AddLogger 自 Godot 4.5 起才有）
        _godotLogger = new CrashGodotLogger(this);
        OS.AddLogger(_godotLogger);
#endif

        // 补 AppDomain 兜底（线程池/fire-and-forget 异常） + 未观察的 Task 异常（Unobserved）。
        System.AppDomain.CurrentDomain.UnhandledException += OnAppDomainUnhandled;
        System.Threading.Tasks.TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;
    }

    private NetworkAutoload? _hookedNet;

    public override void _Ready()
    {
        Instance = this;
        if (BattleLogClient.Instance != null)
        {
            BattleLogClient.Instance.BattleError += OnBattleError;
            GameLog.D("[ClientErrorReporter] hook BattleLogClient.BattleError ✅");
        }
        else GameLog.E("[ClientErrorReporter] BattleLogClient.Instance null · 0 hook · 检查 autoload 顺序");

        // 断网期间落盘的 pending 报告，重连后补报。
        _hookedNet = NetworkAutoload.Instance;
        if (_hookedNet != null) _hookedNet.Reconnected += OnNetworkReconnected;

        // 1) 启动时先清理过期/超限报包
        PruneStalePendingReports();

        // 2) 扫描是否有待补报的 zip：有才开 _Process 轮询并尝试上传
        _hasPendingReports = HasPendingReportsOnDisk();
        // Per-frame polling runs only when pending packages exist. _Process turns itself off again
        // once none remain.
        SetProcess(_hasPendingReports);
        if (_hasPendingReports)
        {
            // Uploading waits for an open connection. Otherwise the next 10s tick or the
            // Reconnected event retries.
            if (_hookedNet?.IsOpen == true)
            {
                _ = FlushPendingReportsAsync();
            }
        }

        GameLog.D($"[ClientErrorReporter] 启动完成 · 异常自动上报 → {GetReportUrl()}"
            + (_hasPendingReports ? "（检测到待补报崩溃包）" : ""));
    }

    private bool _hasPendingReports;
    private double _pendingRetryAccum;
    private int _flushingPending;

    public override void _ExitTree()
    {
#if GODOT4_5_OR_GREATER
        if (_godotLogger != null)
        {
            OS.RemoveLogger(_godotLogger);
            _godotLogger = null;
        }
#endif
        System.AppDomain.CurrentDomain.UnhandledException -= OnAppDomainUnhandled;
        System.Threading.Tasks.TaskScheduler.UnobservedTaskException -= OnUnobservedTaskException;
        if (BattleLogClient.Instance != null)
            BattleLogClient.Instance.BattleError -= OnBattleError;
        if (_hookedNet != null)
        {
            _hookedNet.Reconnected -= OnNetworkReconnected;
            _hookedNet = null;
        }
        // Instance is cleared only if it still points here, so a newer instance set by its own
        // _EnterTree keeps its value.
        if (Instance == this) Instance = null;
    }

    public override void _Process(double delta)
    {
        // 没有待补报草稿 · 立刻关掉轮询
        if (!_hasPendingReports) { SetProcess(false); return; }
        _pendingRetryAccum += delta;
        if (_pendingRetryAccum < PendingRetryIntervalSec) return;
        _pendingRetryAccum = 0;
        // 429 退避窗口内跳过本次轮询
        if (DateTimeOffset.UtcNow < _rateLimitedUntilUtc) return;
        if (NetworkAutoload.Instance?.IsOpen == true) _ = FlushPendingReportsAsync();
    }

    private void OnNetworkReconnected()
    {
        if (_hasPendingReports || HasPendingReportsOnDisk())
            _ = FlushPendingReportsAsync();
    }

    #region ====== 游戏层订阅 ======

    private void OnBattleError(string level, string message)
    {
        // Only the "Error" level is reported. Other BattleError levels are ignored, and the
        // message preview is capped at 80 chars.
        if (level != "Error") return;
        // fire-and-forget · 不阻塞主线程
        var preview = message.Length > 80 ? message.Substring(0, 80) : message;
        _ = ReportAsync($"BattleError_{preview}", isFatal: false);
    }

    /// <summary>CLR 未捕获异常 · 最接近进程崩溃的一层（补 Godot logger 与 fire-and-forget 的盲区）。</summary>
    private void OnAppDomainUnhandled(object? sender, UnhandledExceptionEventArgs e)
    {
        var ex = e.ExceptionObject as Exception;
        var exType = ex?.GetType().Name ?? "UnhandledException";
        var detail = ex?.ToString() ?? exType;
        // fatal · 尽量在进程死前同步发出（最长等 10s）
        try { ReportAsync($"AppDomainUnhandled_{exType}", isFatal: true, extraDetail: detail).Wait(TimeSpan.FromSeconds(10)); }
        catch (Exception ex2) { GameLog.E($"[ClientErrorReporter·UnhandledHook] 上报失败 · {ex2.Message}"); }
    }

    /// <summary>Task.Run / async 里没被 await 的异常（Unobserved Task Exception）。记日志并上报 · 不阻塞。</summary>
    private void OnUnobservedTaskException(object? sender, UnobservedTaskExceptionEventArgs e)
    {
        // Marking the exception observed stops the runtime from escalating it. It has to run
        // before anything here that could throw.
        e.SetObserved(); // 标记为已观察 · 避免进程被判死
        var ex = e.Exception?.GetBaseException() ?? e.Exception;
        var exType = ex?.GetType().Name ?? "UnobservedTaskException";
        var detail = ex?.ToString() ?? exType;
        GameLog.E($"[ClientErrorReporter·UnobservedTask] {detail}");
        // fire-and-forget · 不阻塞当前线程（Unobserved Task Exception 线程未知 · 不可 Wait）
        _ = ReportAsync($"UnobservedTask_{exType}", isFatal: false, extraDetail: detail);
    }

    /// <summary>CrashGodotLogger → 异步上报。</summary>
    private Task OnGodotCapturedErrorAsync(string reason, string detail)
    {
        GameLog.E($"[ClientErrorReporter·GodotHook] {reason}\n{detail}");
        return ReportAsync(reason, isFatal: false, extraDetail: detail);
    }

    /// <summary>手动上报入口 · 给 CleanRoomPanel「我卡住了」按钮用。</summary>
    public Task ReportManualAsync(string reason)
        => ReportAsync($"Manual_{reason}", isFatal: false);

    /// <summary>线程安全地读取 429 退避截止时间。</summary>
    private DateTimeOffset GetRateLimitedUntilUtc()
    {
        lock (_rateGate) return _rateLimitedUntilUtc;
    }

    /// <summary>线程安全地记录 429 退避 · 取 max 覆盖更长窗口。</summary>
    private long RecordRateLimitBackoff(int backoffSeconds)
    {
        // Clamped to at least 1s, so a Retry-After of 0 or a negative value still opens a short
        // window. Example: backoff -5 gives now+1s.
        var until = DateTimeOffset.UtcNow.AddSeconds(System.Math.Max(1, backoffSeconds));
        lock (_rateGate)
        {
            // Only a later deadline replaces the stored one. A short 429 never shortens a longer
            // window already recorded, including one restored from disk.
            if (until > _rateLimitedUntilUtc) _rateLimitedUntilUtc = until;
            return _rateLimitedUntilUtc.ToUnixTimeSeconds();
        }
    }
    #endregion

    #region ====== 核心打包+POST ======

    /// <summary>原子落盘草稿 meta（先写临时文件再 Move · 防止进程异常退出留下半截 JSON）。</summary>
    private static void WriteMetaAtomically(string metaPath, PendingCrashMeta meta)
    {
        var tmp = metaPath + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(meta));
        // The rename with overwrite replaces the target in one step, so readers see either the old
        // meta or the new one, never a half-written file.
        File.Move(tmp, metaPath, overwrite: true);
    }

    /// <summary>崩溃上报地址 · 跟随联网模块当前服务器地址（不再写死 IP · 换服务器自动对）。
    /// 未初始化时兜底到默认地址。</summary>
    private static string GetReportUrl()
    {
        try
        {
            var baseUrl = NetworkAutoload.Instance?.ServerHttpBaseUrl;
            if (!string.IsNullOrWhiteSpace(baseUrl)) return baseUrl.TrimEnd('/') + "/crash-report";
        }
        catch { /* 联网模块未初始化 · 用兜底 */ }
        // Fallback used only when NetworkAutoload is absent or has no base URL, for example during
        // early startup crashes.
        return "http://203.0.113.10:5000/crash-report";
    }


    /// <summary>核心 · 打包 zip + POST multipart（限流 30s）。</summary>
    private async Task ReportAsync(string reason, bool isFatal, string? extraDetail = null)
    {
        var now = DateTime.UtcNow;
        lock (_rateGate)
        {
            // Fatal reports skip the cooldown and never read _lastReportAt, but they still stamp
            // it. So a fatal report opens a fresh 30s window that suppresses the non-fatal reports
            // after it.
            if (!isFatal && (now - _lastReportAt) < RateLimitWindow)
            {
                GameLog.D($"[ClientErrorReporter·RateLimit] reason={reason} skipped(30s cooldown)");
                return;
            }
            // The timestamp is set before packaging and POST. A report that later fails still
            // counts against the window, and concurrent callers racing here let at most one
            // non-fatal report through.
            _lastReportAt = now;
        }

        // This method is often discarded with "_ =", so any exception that escaped would surface
        // as an unobserved task exception. That event re-enters ReportAsync through
        // OnUnobservedTaskException.
        try // fire-and-forget 兜底（POST/打包 任何异常 → 吃掉）
        {
            var clientLog = GameLog.CurrentPath;
            var godotLog = ResolveGodotLogPath();
            var hasClientLog = !string.IsNullOrEmpty(clientLog) && File.Exists(clientLog);
            var hasGodotLog = !string.IsNullOrEmpty(godotLog) && File.Exists(godotLog);
            var hasCaptured = !string.IsNullOrWhiteSpace(extraDetail);
            if (!hasClientLog && !hasGodotLog && !hasCaptured)
            {
                GameLog.E($"[ClientErrorReporter·NoLog] client_*.log + godot.log 均找不到 · clientLog={clientLog}");
                return;
            }

            // 1) tail read 5MB · 不整盘读
            var clientBytes = Array.Empty<byte>();
            // When client_*.log is missing, the godot.log tail takes the primary slot. The byte
            // count passed to the meta builder then reflects godot.log instead.
            if (hasClientLog) clientBytes = ReadTailBytes(clientLog!, MaxLogTailBytes);
            else if (hasGodotLog) clientBytes = ReadTailBytes(godotLog!, MaxLogTailBytes);

            // 2) meta.json
            var version = GetGameVersion();
            var os = OS.GetName();
            var accountId = GetAccountId();
            var sessionId = GameLog.CurrentSessionId ?? "";
            var metaStr = Lordemex.SharedLogic.Diagnostics.CrashMetaBuilder.Build(
                accountId, version, os, reason, sessionId, clientBytes.Length);

            // 3) zip 在内存中打包
            byte[] zipBytes;
            using (var ms = new MemoryStream())
            {
                // leaveOpen is true, so the MemoryStream survives disposal of the archive. The
                // archive must be disposed before ToArray so the central directory is written;
                // reading inside the inner using would yield a truncated zip.
                using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
                {
                    if (hasClientLog || hasGodotLog)
                    {
                        var primaryName = hasClientLog ? "client.log" : "godot.log";
                        using (var es = zip.CreateEntry(primaryName, CompressionLevel.Optimal).Open())
                            es.Write(clientBytes, 0, clientBytes.Length);
                    }
                    // godot.log only gets its own entry when client.log already holds the primary
                    // slot. This avoids writing the same godot.log bytes twice under one name.
                    if (hasClientLog && hasGodotLog)
                    {
                        var godotBytes = ReadTailBytes(godotLog!, MaxLogTailBytes);
                        using var es = zip.CreateEntry("godot.log", CompressionLevel.Optimal).Open();
                        es.Write(godotBytes, 0, godotBytes.Length);
                    }
                    if (hasCaptured)
                    {
                        using var es = zip.CreateEntry("captured_error.txt", CompressionLevel.Optimal).Open();
                        var detailBytes = Encoding.UTF8.GetBytes(extraDetail!);
                        es.Write(detailBytes, 0, detailBytes.Length);
                    }
                    using (var es = zip.CreateEntry("meta.json", CompressionLevel.Optimal).Open())
                    {
                        var metaBytes = Encoding.UTF8.GetBytes(metaStr);
                        es.Write(metaBytes, 0, metaBytes.Length);
                    }
                }
                zipBytes = ms.ToArray();
            }

            // Local time plus 6 hex chars of a GUID keeps names unique within one second. The name
            // is also the multipart filename and the key pairing the zip with its .json.
            var zipFileName = $"crash_{DateTime.Now:yyyyMMddHHmmss}_{Guid.NewGuid().ToString("N").Substring(0, 6)}.zip";

            // fatal 或正处于退避窗口的非 fatal 包：落盘防丢
            string? savedZipPath = null;
            string? savedMetaPath = null;
            // Fatal reports are written to disk before the POST starts. If the process dies during
            // the upload, the pair on disk is still retried on the next launch.
            if (isFatal)
            {
                (savedZipPath, savedMetaPath) = TrySavePendingReport(
                    zipFileName, zipBytes, accountId, version, os, reason);
            }
            var rateLimitedUntil = GetRateLimitedUntilUtc();
            // While a 429 backoff is active, non-fatal reports are queued with next_retry_unix_sec
            // set to the backoff end and are not posted. Fatal ones still try once because the
            // process is about to exit.
            if (!isFatal && DateTimeOffset.UtcNow < rateLimitedUntil)
            {
                TrySavePendingReport(
                    zipFileName, zipBytes, accountId, version, os, reason,
                    retryCount: 0, nextRetryUnixSec: rateLimitedUntil.ToUnixTimeSeconds());
                GameLog.W($"[ClientErrorReporter·BackoffQueued] 当前处于 429 退避窗口至 {rateLimitedUntil:O}，已落盘排队: {zipFileName}");
                return;
            }

            // 4) POST 提交（fatal 用更短超时）
            var result = await TryPostCrashZipAsync(
                GetReportUrl(), zipFileName, zipBytes, accountId, version, os, reason,
                timeoutSec: isFatal ? 6 : 15);

            if (result.Success)
            {
                DeletePendingPair(savedZipPath, savedMetaPath);
                return;
            }

            // A backoffUntil of 0 means no 429 window was recorded. Pending flush treats
            // next_retry_unix_sec <= 0 as retry on the next pass.
            long backoffUntil = 0;
            if (result.StatusCode == 429 && result.RetryAfterSeconds is int backoff)
            {
                backoffUntil = RecordRateLimitBackoff(backoff);
            }

            // The fatal pair already exists on disk. Only its meta is rewritten with retry_count
            // 1, so the zip is not written a second time while the process is exiting.
            if (isFatal && !string.IsNullOrEmpty(savedMetaPath))
            {
                try
                {
                    var retryMeta = new PendingCrashMeta(
                        accountId, version, os, reason, zipFileName,
                        retry_count: 1, next_retry_unix_sec: backoffUntil);
                    WriteMetaAtomically(savedMetaPath!, retryMeta);
                }
                catch { /* fatal 即将退出 · 不再折腾 */ }
            }
            else if (!isFatal)
            {
                TrySavePendingReport(
                    zipFileName, zipBytes, accountId, version, os, reason,
                    retryCount: 1, nextRetryUnixSec: backoffUntil);
            }
        }
        catch (Exception e)
        {
            GameLog.E($"[ClientErrorReporter·SelfError] {e.GetType().Name}: {e.Message}");
            // fire-and-forget · 吃掉 · 不冒泡到上游
        }
    }

    /// <summary>发起单次 POST 并分类结果。timeoutSec 由调用方按 fatal/非 fatal 决定。</summary>
    private async Task<CrashUploadResult> TryPostCrashZipAsync(
        string url, string zipFileName, byte[] zipBytes,
        long accountId, string version, string os, string reason, int timeoutSec = 15)
    {
        try
        {
            using var content = new MultipartFormDataContent();
            var fileContent = new ByteArrayContent(zipBytes);
            fileContent.Headers.ContentType = new MediaTypeHeaderValue("application/zip");
            content.Add(fileContent, "file", zipFileName);
            content.Add(new StringContent(accountId.ToString()), "account_id");
            content.Add(new StringContent(version), "version");
            content.Add(new StringContent(os), "os");
            content.Add(new StringContent(reason), "reason");

            using var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(timeoutSec));
            var resp = await _http.PostAsync(url, content, cts.Token);
            var body = await resp.Content.ReadAsStringAsync(cts.Token);
            var statusCode = (int)resp.StatusCode;
            if (resp.IsSuccessStatusCode)
            {
                GameLog.D($"[ClientErrorReporter·OK] url={url} reason={reason} zipSize={zipBytes.Length} resp={body}");
                return new CrashUploadResult(true, statusCode, null);
            }

            if (statusCode == 429)
            {
                // Only the first Retry-After value is used. A null value lets the shared policy
                // fall back to the body and then the 60s default.
                string? retryVal = null;
                if (resp.Headers.TryGetValues("Retry-After", out var vals))
                {
                    foreach (var v in vals)
                    {
                        retryVal = v;
                        break;
                    }
                }

                var backoff = Lordemex.SharedLogic.Diagnostics.CrashReportRetryPolicy.ParseRetryAfterSeconds(
                    retryVal, body, DateTimeOffset.UtcNow, 60);
                GameLog.W($"[ClientErrorReporter·RateLimited429] url={url} reason={reason} backoff={backoff}s body={body}");
                return new CrashUploadResult(false, statusCode, backoff);
            }

            GameLog.E($"[ClientErrorReporter·HttpFail] url={url} reason={reason} status={statusCode} body={body}");
            return new CrashUploadResult(false, statusCode, null);
        }
        catch (Exception e)
        {
            GameLog.W($"[ClientErrorReporter·PostFail] url={url} reason={reason} err={e.GetType().Name}: {e.Message}");
            // Status 0 marks a transport failure or timeout, never an HTTP reply. Callers only
            // start a backoff on 429.
            return new CrashUploadResult(false, 0, null);
        }
    }

    /// <summary>同步落盘 zip+meta.json 至 user://logs/pending_crash_reports · 返回实际保存的路径 (zipPath, metaPath)。
    /// 失败不冒泡。</summary>
    private (string? zipPath, string? metaPath) TrySavePendingReport(
        string zipFileName, byte[] zipBytes, long accountId, string version, string os, string reason,
        int retryCount = 0, long nextRetryUnixSec = 0)
    {
        try
        {
            if (string.IsNullOrEmpty(_pendingDir))
                _pendingDir = ProjectSettings.GlobalizePath("user://logs/pending_crash_reports");
            Directory.CreateDirectory(_pendingDir);
            // Pruning runs before the new file is written, so the cap of 20 counts existing files
            // only. One extra slot is freed for the file about to be added.
            PruneOldPendingReports();

            var zipPath = Path.Combine(_pendingDir, zipFileName);
            // The meta sits next to the zip with the same stem, for example crash_x.zip and
            // crash_x.json. Every prune and delete path relies on this pairing.
            var metaPath = Path.ChangeExtension(zipPath, ".json");
            File.WriteAllBytes(zipPath, zipBytes);
            var meta = new PendingCrashMeta(accountId, version, os, reason, zipFileName, retryCount, nextRetryUnixSec);
            WriteMetaAtomically(metaPath, meta);
            _hasPendingReports = true;
            // This method may run on a thread-pool thread. SetProcess has to be called on the main
            // thread, so it is deferred.
            CallDeferred(MethodName.SetPendingRetryProcess, true);
            GameLog.W($"[ClientErrorReporter·PendingSaved] 已落盘待联网补报: {zipPath}");
            return (zipPath, metaPath);
        }
        catch (Exception e)
        {
            GameLog.E($"[ClientErrorReporter·PendingSaveFail] {e.GetType().Name}: {e.Message}");
            return (null, null);
        }
    }

    /// <summary>启动/补报前清理过期、超限或历史 worktree 遗留的待补报包 · 防磁盘无限堆积。
    /// 同时从 meta 恢复 429 退避截止时间。</summary>
    private void PruneStalePendingReports()
    {
        try
        {
            if (string.IsNullOrEmpty(_pendingDir) || !Directory.Exists(_pendingDir)) return;
            var now = DateTimeOffset.UtcNow;
            var dirInfo = new DirectoryInfo(_pendingDir);
            foreach (var zipInfo in dirInfo.GetFiles("*.zip"))
            {
                var metaPath0 = Path.ChangeExtension(zipInfo.FullName, ".json");
                string? reason = null;
                int retryCount = 0;
                string? metaRawText = null;
                if (File.Exists(metaPath0))
                {
                    try
                    {
                        metaRawText = File.ReadAllText(metaPath0);
                        var doc = JsonSerializer.Deserialize<PendingCrashMeta>(metaRawText);
                        if (doc != null)
                        {
                            reason = doc.reason;
                            retryCount = doc.retry_count;
                            if (doc.next_retry_unix_sec > 0)
                            {
                                var until0 = DateTimeOffset.FromUnixTimeSeconds(doc.next_retry_unix_sec);
                                lock (_rateGate)
                                {
                                    // Backoff deadlines saved by an earlier session are restored
                                    // into memory. The _Process and flush checks then respect them
                                    // across restarts.
                                    if (until0 > _rateLimitedUntilUtc) _rateLimitedUntilUtc = until0;
                                }
                            }
                        }
                    }
                    catch { /* meta 坏了 · 让 age 判定兜底 */ }
                }

                // The later of the write and creation times is used, since copies and moves can
                // change either one.
                var writeTime = new DateTimeOffset(zipInfo.LastWriteTimeUtc > zipInfo.CreationTimeUtc
                    ? zipInfo.LastWriteTimeUtc : zipInfo.CreationTimeUtc, TimeSpan.Zero);
                // 先按 meta 判定 · 不需清理时再抽 zip 内代表条目样本补判
                string? zipSample = null;
                // The first check runs without a zip sample, so the zip is only opened when the
                // meta alone does not already decide a purge.
                if (!Lordemex.SharedLogic.Diagnostics.CrashReportRetryPolicy.ShouldPurgePendingReport(
                    writeTime, now, retryCount, zipInfo.FullName, reason, metaRawText))
                {
                    zipSample = TryReadZipMarkerSample(zipInfo.FullName);
                }
                var shouldPurge = Lordemex.SharedLogic.Diagnostics.CrashReportRetryPolicy.ShouldPurgePendingReport(
                    writeTime, now, retryCount, zipInfo.FullName, reason, metaRawText, zipSample);
                if (shouldPurge)
                {
                    DeletePendingPair(zipInfo.FullName, metaPath0);
                    GameLog.I($"[ClientErrorReporter·PendingPruned] 清理过期/超限/历史worktree待报包: {zipInfo.Name} retries={retryCount}");
                }
            }
        }
        catch { /* 磁盘遍历失败不影响游戏 */ }
    }

    /// <summary>读取 zip 内代表条目文本样本（meta.json/captured_error.txt/client.log 前 4KB）· 供历史 worktree 标记二判。</summary>
    private static string? TryReadZipMarkerSample(string zipPath)
    {
        try
        {
            using var zip = ZipFile.OpenRead(zipPath);
            // Stops at the first entry whose 4096-char head contains the worktree marker. If none
            // match, the result is null and the zip is judged on its meta alone.
            foreach (var name in new[] { "meta.json", "captured_error.txt", "client.log" })
            {
                var entry = zip.GetEntry(name);
                if (entry == null) continue;
                using var stream = entry.Open();
                using var reader = new StreamReader(stream);
                var buf = new char[4096];
                var read = reader.ReadBlock(buf, 0, buf.Length);
                if (read > 0)
                {
                    var text = new string(buf, 0, read);
                    if (Lordemex.SharedLogic.Diagnostics.CrashReportRetryPolicy.ContainsWorktreeMarker(new[] { text }))
                        return text;
                }
            }
        }
        catch { /* 读失败就作普通包处理 */ }
        return null;
    }

    /// <summary>达到上限时删最老 zip+meta 对 · 防止磁盘堆积。</summary>
    private void PruneOldPendingReports()
    {
        try
        {
            PruneStalePendingReports();
            if (string.IsNullOrEmpty(_pendingDir) || !Directory.Exists(_pendingDir)) return;
            var files = new DirectoryInfo(_pendingDir).GetFiles("*.zip");
            if (files.Length < MaxPendingReportsOnDisk) return;

            Array.Sort(files, (a, b) => a.CreationTimeUtc.CompareTo(b.CreationTimeUtc));
            // Example: with 20 files this removes 1, leaving 19 so the new file brings the total
            // back to 20. Files are ordered oldest first by creation time.
            var removeCount = files.Length - MaxPendingReportsOnDisk + 1;
            for (int i = 0; i < removeCount; i++)
            {
                DeletePendingPair(files[i].FullName, Path.ChangeExtension(files[i].FullName, ".json"));
            }
        }
        catch { /* 遍历失败静默 */ }
    }

    /// <summary>遍历待补报目录 · 逐包补上传 · 成功自动 DeletePendingPair · 失败保留。</summary>
    private async Task FlushPendingReportsAsync()
    {
        // The backoff is checked before taking the flag so a throttled call returns without
        // touching the flag. It is checked again after pruning, which may restore a later deadline
        // from disk.
        if (DateTimeOffset.UtcNow < GetRateLimitedUntilUtc()) return;
        // The flag guard lets only one flush run at a time. _Process, Reconnected and _Ready can
        // all start one.
        if (Interlocked.CompareExchange(ref _flushingPending, 1, 0) != 0) return;
        try // fire-and-forget · 任何读盘/POST 异常都吃掉
        {
            PruneStalePendingReports();
            if (DateTimeOffset.UtcNow < GetRateLimitedUntilUtc()) return;

            if (string.IsNullOrEmpty(_pendingDir) || !Directory.Exists(_pendingDir))
            {
                _hasPendingReports = false;
                CallDeferred(MethodName.SetPendingRetryProcess, false);
                return;
            }

            var zipFiles = new DirectoryInfo(_pendingDir).GetFiles("*.zip");
            if (zipFiles.Length == 0)
            {
                _hasPendingReports = false;
                CallDeferred(MethodName.SetPendingRetryProcess, false);
                return;
            }

            Array.Sort(zipFiles, (a, b) => a.CreationTimeUtc.CompareTo(b.CreationTimeUtc));
            var url = GetReportUrl();

            foreach (var zipInfo in zipFiles)
            {
                // 每个包发送前复查：WS 可能在遍历过程中断开，剩余草稿继续保留。
                if (NetworkAutoload.Instance?.IsOpen != true) break;
                var now = DateTimeOffset.UtcNow;
                if (now < GetRateLimitedUntilUtc()) break;

                var metaPath = Path.ChangeExtension(zipInfo.FullName, ".json");
                var accountId = GetAccountId();
                var version = GetGameVersion();
                var os = OS.GetName();
                // This fallback reason is used only when the meta is missing, corrupt or has an
                // empty reason. It keeps the file stem so the upload can still be matched.
                var reason = $"PendingCrash_{Path.GetFileNameWithoutExtension(zipInfo.Name)}";
                int retryCount = 0;
                long nextRetryUnixSec = 0;
                if (File.Exists(metaPath))
                {
                    try
                    {
                        var doc = JsonSerializer.Deserialize<PendingCrashMeta>(File.ReadAllText(metaPath));
                        if (doc != null)
                        {
                            accountId = doc.account_id;
                            if (!string.IsNullOrEmpty(doc.version)) version = doc.version;
                            if (!string.IsNullOrEmpty(doc.os)) os = doc.os;
                            if (!string.IsNullOrEmpty(doc.reason)) reason = doc.reason;
                            retryCount = doc.retry_count;
                            nextRetryUnixSec = doc.next_retry_unix_sec;
                        }
                    }
                    catch { /* meta 损坏用默认兜底 */ }
                }

                // 到达最大重试上限的草稿 · 直接丢弃防无限重试 + 防磁盘堆积
                if (Lordemex.SharedLogic.Diagnostics.CrashReportRetryPolicy.HasExceededMaxRetries(retryCount))
                {
                    DeletePendingPair(zipInfo.FullName, metaPath);
                    GameLog.W($"[ClientErrorReporter·PendingDropped] 已达最大重试上限({retryCount})，放弃并清理: {zipInfo.Name}");
                    continue;
                }

                // 还没到下次允许重试的时间 · 跳过本轮不读 zip
                if (nextRetryUnixSec > 0 && now.ToUnixTimeSeconds() < nextRetryUnixSec) continue;

                var zipBytes = File.ReadAllBytes(zipInfo.FullName);
                var result = await TryPostCrashZipAsync(url, zipInfo.Name, zipBytes, accountId, version, os, reason);

                if (result.Success)
                {
                    DeletePendingPair(zipInfo.FullName, metaPath);
                    GameLog.I($"[ClientErrorReporter·PendingFlushed] 补报成功并已清理: {zipInfo.Name}");
                }
                else
                {
                    int nextRetryCount = retryCount + 1;
                    long backoffUntil = 0;
                    if (result.StatusCode == 429 && result.RetryAfterSeconds is int backoff)
                    {
                        backoffUntil = RecordRateLimitBackoff(backoff);
                    }
                    // 失败也达到最大重试次数 · 直接丢弃不存盘
                    if (Lordemex.SharedLogic.Diagnostics.CrashReportRetryPolicy.HasExceededMaxRetries(nextRetryCount))
                    {
                        DeletePendingPair(zipInfo.FullName, metaPath);
                        GameLog.W($"[ClientErrorReporter·PendingDropped] 补报失败达 {nextRetryCount} 次上限，已清理: {zipInfo.Name}");
                        // Any failure ends the pass, so one bad package holds back newer ones
                        // until the next 10s tick or reconnect.
                        break;
                    }

                    // 失败则更新 meta 里的重试计数与退避截止时间 · 下一轮再发
                    try
                    {
                        var nextMeta = new PendingCrashMeta(accountId, version, os, reason, zipInfo.Name,
                            retry_count: nextRetryCount, next_retry_unix_sec: backoffUntil);
                        WriteMetaAtomically(metaPath, nextMeta);
                    }
                    catch { }
                    break;
                }
            }

            // Re-scanning the disk decides whether polling continues, because packages may have
            // been deleted, skipped or added while the pass ran.
            var stillHasPending = HasPendingReportsOnDisk();
            _hasPendingReports = stillHasPending;
            CallDeferred(MethodName.SetPendingRetryProcess, stillHasPending);
        }
        catch (Exception ex)
        {
            GameLog.W($"[ClientErrorReporter·PendingFlushError] {ex.GetType().Name}: {ex.Message}");
        }
        finally
        {
            Interlocked.Exchange(ref _flushingPending, 0);
        }
    }

    /// <summary>后台线程只能 CallDeferred；真正切换轮询放到主线程 deferred 阶段执行。</summary>
    private void SetPendingRetryProcess(bool enabled)
    {
        // A deferred call can arrive after the node has left the tree, where SetProcess must not
        // change state.
        if (IsInsideTree())
            SetProcess(enabled);
    }

    /// <summary>检查待补报目录是否存在且至少有一个 zip 文件。</summary>
    private bool HasPendingReportsOnDisk()
    {
        try
        {
            return !string.IsNullOrEmpty(_pendingDir)
                && Directory.Exists(_pendingDir)
                && Directory.GetFiles(_pendingDir, "*.zip").Length > 0;
        }
        catch { return false; }
    }

    /// <summary>成对删除 zip + meta.json（失败不冒泡）。</summary>
    private static void DeletePendingPair(string? zipPath, string? metaPath)
    {
        try { if (!string.IsNullOrEmpty(zipPath) && File.Exists(zipPath)) File.Delete(zipPath); }
        catch { /* 吃掉 */ }
        try { if (!string.IsNullOrEmpty(metaPath) && File.Exists(metaPath)) File.Delete(metaPath); }
        catch { /* 吃掉 */ }
    }
    #endregion

    #region ====== 工具方法 ======

    /// <summary>
    /// 解析 Godot 全局日志路径 · godot.log 由引擎自写 · 不受 GameLog 文件独占影响。
    /// 依次查 user://logs/godot.log 与 user://godot.log
    /// 按优先级返第一个真实存在的路径
    /// </summary>
    private static string? ResolveGodotLogPath()
    {
        try
        {
            var userDataDir = OS.GetUserDataDir();
            // 1) user://logs/godot.log（Godot 4.x 默认）
            var logsPath = Path.Combine(userDataDir, "logs", "godot.log");
            if (File.Exists(logsPath)) return logsPath;
            // 2) user://godot.log（旧版/父级）
            var parentPath = Path.Combine(userDataDir, "godot.log");
            if (File.Exists(parentPath)) return parentPath;
            return null;
        }
        catch { return null; }
    }

    /// <summary>读取文件尾部 maxBytes · 不整盘读。FileShare.ReadWrite 容 GameLog 正在写入。</summary>
    private static byte[] ReadTailBytes(string path, long maxBytes)
    {
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        // Only the last maxBytes are kept. Example: a 7MB file with a 5MB cap skips the first 2MB.
        var skip = System.Math.Max(0, fs.Length - maxBytes);
        fs.Seek(skip, SeekOrigin.Begin);
        var remain = fs.Length - skip;
        var buf = new byte[remain];
        int read = 0;
        while (read < remain)
        {
            var n = fs.Read(buf, read, (int)(remain - read));
            // The file can be truncated by its writer while being read. A zero-length read ends
            // the loop and the buffer is trimmed to what was actually read.
            if (n == 0) break;
            read += n;
        }
        if (read < remain) Array.Resize(ref buf, read);
        return buf;
    }

    private static string GetGameVersion()
    {
        try
        {
            return ProjectSettings.GetSetting("application/config/version").AsString() ?? "unknown";
        }
        catch { return "unknown"; }
    }

    private static long GetAccountId()
    {
        // ClientStore 可能为 null（Unhandled 场景可能在 autoload 加载早期触发）
        return ClientStore.Instance?.AccountId ?? 0;
    }
    #endregion

    /// <summary>待补报草稿 · 落盘 meta.json 内容（含重试次数与下次重试时间）。</summary>
    private sealed record PendingCrashMeta(
        long account_id, string version, string os, string reason, string zip_name,
        int retry_count = 0, long next_retry_unix_sec = 0);

    /// <summary>
    /// 上报单次提交结果 · 供 429 退避落盘判定。
    /// </summary>
    /// <param name="Success">是否 2xx</param>
    /// <param name="StatusCode">HTTP 状态码 · 0 = 网络异常</param>
    /// <param name="RetryAfterSeconds">429 时解析的等待秒数</param>
    private readonly record struct CrashUploadResult(bool Success, int StatusCode, int? RetryAfterSeconds);

    #region ====== Godot 引擎级拦截 ======
#if GODOT4_5_OR_GREATER

    /// <summary>Godot 引擎级日志拦截器 · 持 _owner 引用转交上报。
    /// errorType == 1（Warning）的条目跳过 · 只上报错误。</summary>
    private sealed partial class CrashGodotLogger : Logger
    {
        private readonly ClientErrorReporter _owner;
        /// <summary>串行化 backtrace 格式化（_LogError 可能跨线程调用）。</summary>
        private readonly object _gate = new();
        public CrashGodotLogger(ClientErrorReporter owner) => _owner = owner;

        public override void _LogError(string function, string file, int line, string code, string rationale,
            bool editorNotify, int errorType, Godot.Collections.Array<ScriptBacktrace> scriptBacktraces)
        {
            // 过滤自身诊断输出（GameLog 输出也会走 _LogError · 防无限递归）
            if (ContainsSelfTag(function) || ContainsSelfTag(file) || ContainsSelfTag(code) || ContainsSelfTag(rationale)) return;

            // 跳过 Warning · 只上报错误
            if (errorType == 1) return;

            var msg = !string.IsNullOrWhiteSpace(rationale) ? rationale : code;
            var preview = msg.Length > 100 ? msg.Substring(0, 100) : msg;
            var typeStr = ((ErrorType)errorType).ToString();

            string backtraceText = string.Empty;
            // scriptBacktraces 仅补脚本堆栈细节 · 加锁串行化
            lock (_gate)
            {
            if (scriptBacktraces != null && scriptBacktraces.Count > 0)
            {
                try
                {
                    var parts = new System.Collections.Generic.List<string>(scriptBacktraces.Count);
                    foreach (var bt in scriptBacktraces)
                    {
                        if (bt == null) continue;
                        var f = bt.Format(0, 0);
                        if (!string.IsNullOrWhiteSpace(f)) parts.Add(f);
                    }
                    if (parts.Count > 0) backtraceText = string.Join("\n", parts);
                }
                catch { /* 拿不到也不 throw */ }
            }
            }

            var detail = $"[{typeStr}] {function} ({file}:{line})\ncode: {code}\nrationale: {rationale}"
                + (string.IsNullOrEmpty(backtraceText) ? "" : "\nbacktrace:\n" + backtraceText);

            // Task.Run 投递 · 不阻塞调用线程
            var reasonFinal = "Godot" + typeStr + "_" + preview;
            // The reporter runs on the thread pool. The engine thread calling _LogError never
            // waits on file or network work, and the 30s cooldown limits how much repeated errors
            // can trigger.
            System.Threading.Tasks.Task.Run(() => _owner.OnGodotCapturedErrorAsync(reasonFinal, detail));
        }

        public override void _LogMessage(string message, bool error)
        {
            if (!error || string.IsNullOrWhiteSpace(message)) return;
            if (ContainsSelfTag(message)) return;
            bool suspicious =
                message.Contains("Unhandled exception", StringComparison.OrdinalIgnoreCase) ||
                message.Contains("UnhandledException", StringComparison.OrdinalIgnoreCase)  ||
                message.Contains("SCRIPT ERROR", StringComparison.OrdinalIgnoreCase) ||
                message.Contains("Fatal error", StringComparison.OrdinalIgnoreCase) ||
                message.Contains("FATAL", StringComparison.Ordinal);
            if (!suspicious) return;
            var preview = message.Trim();
            if (preview.Length > 100) preview = preview.Substring(0, 100);
            System.Threading.Tasks.Task.Run(() => _owner.OnGodotCapturedErrorAsync("GodotStderr_" + preview, message));
        }

        private static bool ContainsSelfTag(string? text)
        {
            if (string.IsNullOrEmpty(text)) return false;
            return text.Contains("[ClientErrorReporter", StringComparison.Ordinal);
        }
    }
#endif
    #endregion
}
