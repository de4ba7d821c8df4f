/*
 * Saves and loads the client config file by trying a primary path first and a fallback path
 * second, and decides whether a stored ServerUrl should be used. The actual reading and writing is
 * done by delegates the caller passes in, so this class holds no state. Save falls back whenever
 * the primary write throws or reports failure. Load falls back whenever the primary file is
 * missing or fails to load. ResolveEffectiveServerUrl receives the loaded schema and which path
 * was used, and rejects loopback or old-schema URLs that should not override a bundled default.
 */
using System;
using System.IO;

namespace DORSAREN.Network
{
    /// <summary>
    /// 客户端配置读写回退逻辑封装：优先写便携路径（res:// 或 EXE 同目录），写入失败时回退到 user://。
    /// 说明：测试可在 Godot 环境中以回调注入写入/读取行为。
    /// </summary>
    public static class ClientConfigStorage
    {
        /// <summary>回退路径：始终可写的 %APPDATA%/Godot/app_userdata（user://）。</summary>
        public const string FallbackConfigPath = "user://client_config.cfg";

        /// <summary>写入成功后的 ServerUrl 语义版本（meta 写入）。与旧文件比较可回退到 Node 烤入默认。</summary>
        public const int CurrentServerUrlSchema = 2;

        /// <summary>Godot 虚拟文件系统路径无需 Directory.CreateDirectory。</summary>
        public static bool IsVirtualGodotPath(string path)
        {
            // The match ignores case. EnsureParentDirectory skips these paths, and the default
            // existence check in LoadWithFallback treats them as always present.
            return path.StartsWith("user://", StringComparison.OrdinalIgnoreCase)
                || path.StartsWith("res://", StringComparison.OrdinalIgnoreCase);
        }

        public static void EnsureParentDirectory(string path)
        {
            // Blank paths and Godot virtual paths return without touching the disk.
            if (string.IsNullOrWhiteSpace(path) || IsVirtualGodotPath(path))
            {
                return;
            }

            // For a bare file name such as "client_config.cfg" the parent is empty, so no
            // directory is created.
            string? parent = Path.GetDirectoryName(path);
            if (!string.IsNullOrWhiteSpace(parent))
            {
                Directory.CreateDirectory(parent);
            }
        }

        /// <summary>
        /// Calls trySavePath at most twice, first on the primary path and then on the fallback
        /// path, and reports which path was written.
        /// </summary>
        public static SaveResult SaveWithFallback(
            string primaryPath,
            string fallbackPath,
            Func<string, bool> trySavePath,
            Action<string>? logWarning = null,
            Action<string>? ensureDirectory = null)
        {
            if (string.IsNullOrWhiteSpace(primaryPath))
            {
                throw new ArgumentException("primaryPath cannot be empty", nameof(primaryPath));
            }

            if (string.IsNullOrWhiteSpace(fallbackPath))
            {
                throw new ArgumentException("fallbackPath cannot be empty", nameof(fallbackPath));
            }

            if (trySavePath == null)
            {
                throw new ArgumentNullException(nameof(trySavePath));
            }

            // Tests can pass ensureDirectory to replace the real directory creation; otherwise
            // EnsureParentDirectory is used.
            var ensure = ensureDirectory ?? EnsureParentDirectory;

            // Holds either "save_returned_error" or "ExceptionType: message", and is carried into
            // the result even when the fallback write succeeds.
            string? primaryFailure = null;
            try
            {
                // Directory creation runs inside the try, so an exception while creating the
                // folder also counts as a primary failure and sends the save to the fallback path.
                ensure(primaryPath);
                if (trySavePath(primaryPath))
                {
                    return new SaveResult(true, primaryPath, false, null);
                }

                primaryFailure = "save_returned_error";
            }
            catch (Exception ex)
            {
                primaryFailure = $"{ex.GetType().Name}: {ex.Message}";
            }

            // Logged every time the primary write fails, before the fallback is tried.
            logWarning?.Invoke($"[ClientConfig] 写入便携配置失败({primaryPath}, reason={primaryFailure})，自动回退至 {fallbackPath}");

            try
            {
                // An exception from the fallback attempt is logged and then swallowed, so the
                // method ends by returning a failure result instead of throwing.
                ensure(fallbackPath);
                if (trySavePath(fallbackPath))
                {
                    return new SaveResult(true, fallbackPath, true, primaryFailure);
                }
            }
            catch (Exception ex)
            {
                logWarning?.Invoke($"[ClientConfig] 回退写入配置异常({fallbackPath}): {ex.GetType().Name}: {ex.Message}");
            }

            // A failed save still reports fallbackPath and UsedFallback = true, together with the
            // primary failure reason. If the fallback simply returns false, no second warning is
            // logged.
            return new SaveResult(false, fallbackPath, true, primaryFailure);
        }

        /// <summary>
        /// 是否为「开发期内嵌/未打包」的环回 WS 直连（与线上 wss:// 等高危泄漏分层判定）。
        /// 覆盖 127.0.0.1 / localhost / [::1]:port。
        /// </summary>
        public static bool IsLoopbackWsUrl(string? rawUrl)
        {
            // Null, empty or whitespace input is never treated as loopback.
            if (string.IsNullOrWhiteSpace(rawUrl))
            {
                return false;
            }

            if (!Uri.TryCreate(rawUrl.Trim(), UriKind.Absolute, out var uri))
            {
                return false;
            }

            string host = uri.Host.Trim().Trim('[', ']');
            return string.Equals(host, "127.0.0.1", StringComparison.OrdinalIgnoreCase)
                   || string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase)
                   || string.Equals(host, "::1", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// ServerUrl 有效值判定（边界收口）：统一规则避免「同一份文件不同判定」与强行覆盖语义缺口。
        /// 优先级自上而下：
        /// 1) <c>loadedFromFallback</c> 且真实文件 schema 为 1 → 视为 stale（旧版便携污染前的落盘）；
        /// 2) 优先加载来自 user://（开发 fallback）且当前 runtime 具有「非 loopback 烤入默认」 → 环回视为 dev 垃圾；
        /// 3) 便携加载但 schema 为 1 且 bundled 非环回、文件=127.0.0.1 → 第二道（老便携写死）拦截；
        /// 4) 其余返回原 URL。
        /// <paramref name="loadedFromFallback"/>：仅在 <c>true</c> 时才会把「user://+bundled=远程+文件 loopback」判为 stale；
        /// 开发环境无 bundle 使用 loopback 仍放行。
        /// </summary>
        public sealed record ServerUrlResolution(string? EffectiveUrl, bool IgnoredStaleValue, string? IgnoreReason);

        /// <summary>
        /// Checks run in a fixed order and the first match wins. A null EffectiveUrl with
        /// IgnoredStaleValue = true means the stored value was rejected, and IgnoreReason gives a
        /// fixed tag for the rule that rejected it.
        /// </summary>
        public static ServerUrlResolution ResolveEffectiveServerUrl(
            string? rawUrl,
            int serverUrlSchema,
            bool loadedFromFallback,
            bool hasBundledDefault)
        {
            // An empty value is reported as absent, not as ignored, so IgnoreReason stays null.
            if (string.IsNullOrWhiteSpace(rawUrl))
            {
                return new ServerUrlResolution(null, false, null);
            }

            string trimmed = rawUrl.Trim();

            // 1) schema=1（或无 meta）不信任，历史上便携可能将首次默认自持久化为 127.0.0.1
            if (loadedFromFallback && serverUrlSchema < CurrentServerUrlSchema)
            {
                return new ServerUrlResolution(null, true, "legacy_user_fallback");
            }

            // 2) 优先打包为「生产/内网域名 wss://…」时，本地残留 127.0.0.1 一律视为历史垃圾，
            // 当前进程改用内嵌默认；不写回文件（本次烤入，下次保存由调用方决定是否覆盖为用户输入）。
            if (loadedFromFallback && hasBundledDefault && IsLoopbackWsUrl(trimmed))
            {
                return new ServerUrlResolution(null, true, "fallback_loopback_with_bundled_default");
            }

            // 3) 便携文件 127.0.0.1 且烤入不是环回：开发机上旧版写死默认；版本号 1 再不采信
            if (!loadedFromFallback && hasBundledDefault
                && serverUrlSchema < CurrentServerUrlSchema
                && IsLoopbackWsUrl(trimmed))
            {
                // On the portable path, a loopback URL is rejected only when the schema is old and
                // a bundled default exists. A schema-2 portable loopback value is kept.
                return new ServerUrlResolution(null, true, "poisoned_portable_loopback");
            }

            // Accepted values are returned trimmed.
            return new ServerUrlResolution(trimmed, false, null);
        }

        /// <summary>
        /// 回退写入视图下（当前加载路径为 user://，便携烤入不可见）：旧副本/开发主机 IP 不得随账号等键迁移进 user://；
        /// 仅显式 Save(网络键) 或业务主动写入新 ServerUrl 时才持久化新地址。实现方：回退开启时内存新键写文件时改写原 schema 与原 ServerUrl。
        /// </summary>
        public static bool ShouldStripServerUrlOnFallbackMigration(bool loadedFromFallback, bool savingNonNetworkKey)
        {
            // True only when the config was loaded from the fallback path and the key being saved
            // is not a network key.
            return loadedFromFallback && savingNonNetworkKey;
        }

        /// <summary>
        /// On failure, EffectivePath is still the fallback path, not the primary one.
        /// </summary>
        public sealed record SaveResult(bool Succeeded, string EffectivePath, bool UsedFallback, string? PrimaryFailureReason);

        /// <summary>
        /// When both loads fail, EffectivePath is null and UsedFallback is false.
        /// </summary>
        public sealed record LoadResult(bool Loaded, string? EffectivePath, bool UsedFallback);

        public static LoadResult LoadWithFallback(
            string primaryPath,
            string fallbackPath,
            Func<string, bool> tryLoadPath,
            Func<string, bool>? primaryExists = null)
        {
            if (string.IsNullOrWhiteSpace(primaryPath))
            {
                throw new ArgumentException("primaryPath cannot be empty", nameof(primaryPath));
            }

            if (string.IsNullOrWhiteSpace(fallbackPath))
            {
                throw new ArgumentException("fallbackPath cannot be empty", nameof(fallbackPath));
            }

            if (tryLoadPath == null)
            {
                throw new ArgumentNullException(nameof(tryLoadPath));
            }

            // By default a virtual Godot path is assumed to exist, so tryLoadPath alone decides,
            // while a real path is checked with File.Exists first.
            Func<string, bool> checkPrimaryExists = primaryExists ?? (path => IsVirtualGodotPath(path) || File.Exists(path));
            // A missing primary file, or a primary load that returns false, falls through to the
            // fallback. Unlike the save path, exceptions from tryLoadPath are not caught here.
            if (checkPrimaryExists(primaryPath))
            {
                if (tryLoadPath(primaryPath))
                {
                    return new LoadResult(true, primaryPath, false);
                }
            }

            if (tryLoadPath(fallbackPath))
            {
                return new LoadResult(true, fallbackPath, true);
            }

            // Both attempts failed, so no path is reported.
            return new LoadResult(false, null, false);
        }
    }
}
