/*
 * Reads runtime data files by relative path through a chain of sources: a file in the offline
 * directory if one is resolved, then the in-memory cache, then the verified encrypted disk cache,
 * and last a remote fetch. Each read captures a session snapshot and looks up the file's expected
 * SHA-256 in the manifest of that snapshot's generation; a manifest that exists but lacks the file
 * ends the read with null. Remote fetches are shared through InFlightFetches, try HTTP first and,
 * on the awaited path, fall back to a WebSocket request. Fetched bytes are hashed, checked against
 * the manifest and any server digest, and persisted before a copy is returned.
 */
using DORSAREN.Autoload;
using System;
using System.Runtime.CompilerServices;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using DORSAREN.Network;
using Lordemex.SharedLogic.Network.Dto.Game;

namespace DORSAREN.Net
{
    /// <summary>
    /// 运行时数据访问层：带哈希校验的按需拉取与多线程安全缓存，并主动清除过期缓存。
    /// </summary>
    public static partial class RuntimeDataStore
    {
        /// <summary>
        /// 同步读取运行时数据：命中内存或加密缓存立即返回副本；离线目录命中直接返回文件字节；
        /// 若均未命中则启动后台拉取并立即返回空。本方法不阻塞等待。
        /// </summary>
        public static byte[] TryReadBytes(string relPath)
        {
            // Null or blank paths return null before any cache, manifest or offline lookup.
            if (string.IsNullOrWhiteSpace(relPath)) return null;
            string cleanRel = NormalizeRelPath(relPath);
            
            // 离线测试环境钩子：离线目录中存在文件时直接读取
            string offlineDir = ResolveOfflineDirectory();
            if (offlineDir != null)
            {
                string diskPath = ToOsPath(offlineDir, cleanRel);
                // An offline file is returned as read from disk, with no manifest or hash check.
                if (File.Exists(diskPath)) return File.ReadAllBytes(diskPath);
            }
            // The snapshot is captured after the offline check; every later cache lookup and fetch
            // is tied to this session generation.
            var expectedSnap = SessionGenGuard.Capture();
            // With neither an offline directory nor a session token there is no source left to
            // read from.
            if (offlineDir == null && !expectedSnap.HasToken) return null;

            EnsureDiskManifestLoaded(expectedSnap);
            // expectedSha stays null when no manifest is present for this generation; the fetch
            // paths then skip the expected-hash comparison and rely on the server digest and the
            // manifest check.
            string expectedSha = TryGetExpectedSha(expectedSnap, cleanRel, out bool hasManifest);
            // 已有 manifest 但其中不包含该文件
            if (hasManifest && expectedSha == null) return null;

            // 1) 内存缓存检查
            if (TryReadFromMemoryCache(expectedSnap, cleanRel, expectedSha, out byte[] memBytes))
                return memBytes;

            // 2) 磁盘加密缓存检查
            if (TryReadVerifiedCachedBytesFromCandidates(expectedSnap, cleanRel, expectedSha,
                    out byte[] verifiedBytes, isUnmanifestedFallback: false))
            {
                // A disk hit returns bytes already checked against expectedSha by the candidate
                // reader.
                return verifiedBytes;
            }

            // 3) 未命中：启动后台拉取并立即返回空
            if (IsMainThread())
            {
                // Both branches only log; the miss is handled the same way on any thread.
                LogW("[RuntimeDataStore] 主线程读取未命中内存/加密缓存，已启动后台异步拉取并立即返回空（零阻塞）rel=" + cleanRel);
            }
            else
            {
                LogW("[RuntimeDataStore] 同步读取未命中内存/加密缓存，已启动后台异步拉取并立即返回空（异步等待请用 ReadBytesAsync）rel=" + cleanRel);
            }
            // The returned task is discarded, so this call returns null on every miss. The fetch
            // is HTTP only, with no WebSocket fallback, and a later call can hit only if that
            // fetch persisted the bytes.
            FetchAndCacheHttpOnlyAsync(cleanRel, expectedSha, expectedSnap);
            return null;
        }

        /// <summary>异步读取运行时数据；缓存未命中时等待远程拉取完成。</summary>
        public static async Task<byte[]> ReadBytesAsync(string relPath, CancellationToken ct = default)
        {
            // Cancellation is checked before any disk or manifest work.
            ct.ThrowIfCancellationRequested();
            if (string.IsNullOrWhiteSpace(relPath)) return null;
            string cleanRel = NormalizeRelPath(relPath);
            
            string offlineDir = ResolveOfflineDirectory();
            if (offlineDir != null)
            {
                string diskPath = ToOsPath(offlineDir, cleanRel);
                if (File.Exists(diskPath)) return await File.ReadAllBytesAsync(diskPath, ct).ConfigureAwait(false);
            }
            var expectedSnap = SessionGenGuard.Capture();
            if (offlineDir == null && !expectedSnap.HasToken) return null;
            EnsureDiskManifestLoaded(expectedSnap);
            string expectedSha = TryGetExpectedSha(expectedSnap, cleanRel, out bool hasManifest);
            if (hasManifest && expectedSha == null) return null;

            // 1) 内存缓存检查
            if (TryReadFromMemoryCache(expectedSnap, cleanRel, expectedSha, out byte[] memBytes))
                return memBytes;

            // 2) 磁盘加密缓存检查
            if (TryReadVerifiedCachedBytesFromCandidates(expectedSnap, cleanRel, expectedSha,
                    out byte[] verifiedBytes, isUnmanifestedFallback: false))
            {
                return verifiedBytes;
            }

            // 3) 未命中：等待远程拉取
            byte[] fetched = await FetchAndCacheAsync(cleanRel, expectedSha, expectedSnap)
                .WaitAsync(ct).ConfigureAwait(false);
            // WaitAsync only stops this caller's wait; the shared fetch keeps running under its
            // own session token. The task result is shared by every caller with the same flight
            // key, so each caller gets its own copy.
            return fetched != null ? CloneBytes(fetched) : null;
        }

        /// <summary>
        /// Exposes a filesystem path only for files in the offline directory; cached data is never
        /// handed out as a path.
        /// </summary>
        public static string EnsureFilePath(string relPath)
        {
            string cleanRel = NormalizeRelPath(relPath);
            string offlineDir = ResolveOfflineDirectory();
            if (offlineDir != null)
            {
                string diskPath = ToOsPath(offlineDir, cleanRel);
                if (File.Exists(diskPath)) return diskPath;
            }
            // Thrown whenever the offline directory is absent or lacks the file, even if the data
            // is cached in memory or on disk.
            throw new NotSupportedException($"禁止在默认缓存路径落盘未加密运行时明文文件（rel={cleanRel}）；请改用 TryReadText/TryReadBytes/ReadBytesAsync，或在离线测试中设置 {OfflineEnvVar}。");
        }

        /// <summary>
        /// 后台预热常用文件：限制并发，会话失效或取消时停止。
        /// </summary>
        private static async Task PrewarmAsync(SessionGenSnapshot expectedSnap, CancellationToken ct = default)
        {
            // The finally flushes the verified index after early returns too, unless cancellation
            // was requested.
            try
            {
                if (ct.IsCancellationRequested || !SessionGenGuard.IsCurrent(expectedSnap)) return;
                IReadOnlyDictionary<string, string> manifest;
                // The manifest is taken only if its generation matches the snapshot; the
                // dictionary reference is read under the lock and then used outside it.
                lock (ManifestGate) manifest = _manifestGeneration == expectedSnap.Generation ? _manifestFiles : null;
                if (manifest == null || manifest.Count == 0) return;

        // At most six fetches run at once. The semaphore is disposed only after WhenAll, when no
        // task can still use it.
        using (var sem = new SemaphoreSlim(6, 6))
            {
                var tasks = new List<Task>();
                foreach (string rel in PrewarmPaths)
                {
                    // Stops queuing new work on cancellation or session change; tasks already
                    // queued re-check the same conditions themselves.
                    if (ct.IsCancellationRequested || !SessionGenGuard.IsCurrent(expectedSnap)) break;
                    // Only paths listed in the manifest are prewarmed, and the manifest hash is
                    // passed on so fetched bytes must match it. Memory-cache hits are skipped.
                    if (manifest.TryGetValue(rel, out string sha) && !TryReadFromMemoryCache(expectedSnap, rel, sha, out _))
                    {
                        // A verified disk-cache hit needs no fetch either.
                        if (TryReadVerifiedCachedBytesFromCandidates(expectedSnap, rel, sha, out _, isUnmanifestedFallback: false)) continue;
                        string captureRel = rel; string captureSha = sha;
                        tasks.Add(Task.Run(async () =>
                        {
                            if (ct.IsCancellationRequested || !SessionGenGuard.IsCurrent(expectedSnap)) return;
                            // The wait sits outside the try whose finally releases, so a cancelled
                            // wait returns without releasing a slot it never took.
                            try { await sem.WaitAsync(ct).ConfigureAwait(false); }
                            catch (OperationCanceledException) { return; }
                            try
                            {
                                // Re-checked after acquiring a slot, since the wait may outlast
                                // the session.
                                if (ct.IsCancellationRequested || !SessionGenGuard.IsCurrent(expectedSnap)) return;
                                // Uses the full fetch, HTTP then WebSocket; a prewarmed file
                                // shares the in-flight task with any concurrent ReadBytesAsync for
                                // the same key.
                                await FetchAndCacheAsync(captureRel, captureSha, expectedSnap).WaitAsync(ct).ConfigureAwait(false);
                            }
                            catch (OperationCanceledException) when (ct.IsCancellationRequested) { return; }
                            catch (Exception e) { LogW("[RuntimeDataStore] 异步预热文件失败 rel=" + captureRel + ": " + e.Message); }
                            finally { sem.Release(); }
                        }, ct));
                    }
                }
                // Each task catches its own failures; the catch here covers tasks cancelled
                // through ct before they started.
                try { await Task.WhenAll(tasks).ConfigureAwait(false); }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
            }
            } finally
            {
                 // Skipped on cancellation, so a cancelled prewarm leaves the index unflushed.
                 if (!ct.IsCancellationRequested) FlushVerifiedIndexIfDirty(expectedSnap);
            }
        }

        // ===== 拉取与校验 =====
        private static Task<byte[]> FetchAndCacheHttpOnlyAsync(string cleanRel, string expectedSha, SessionGenSnapshot snap)
        {
            // Without a sync scope for this session the caller gets a completed task holding null.
            if (!TryGetSyncScopeForSession(snap, ResolveOfflineDirectory() != null, out SessionSyncScope syncScope)) return Task.FromResult<byte[]>(null);
            // Built with false where FetchAndCacheAsync passes true, from the snapshot, path and
            // expected hash.
            string flightKey = RuntimeManifestMembershipEvaluator.BuildInFlightKey(false, snap, cleanRel, expectedSha);
            Lazy<Task<byte[]>> created = null;
            // ExecutionAndPublication lets only one thread run the factory, so one Lazy starts at
            // most one task. GetOrAdd may build several Lazy objects in a race, but only the
            // stored one has Value read, so one fetch runs per key.
            created = new Lazy<Task<byte[]>>(() =>
            {
                // The Lazy captures itself so the finally removes exactly this entry. The
                // key-value TryRemove of ConcurrentDictionary removes only while the stored value
                // is still this Lazy, so a newer entry under the same key survives.
                var entry = created;
                return Task.Run(async () =>
                {
                    try
                    {
                        // The token comes from the session's sync scope, not from any caller, so
                        // one caller cancelling does not stop the shared fetch. Cancellation ends
                        // as a null result.
                        return await FetchViaHttpInternalAsync(cleanRel, expectedSha, snap, syncScope.Cts.Token).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException) { return null; }
                    finally { InFlightFetches.TryRemove(new KeyValuePair<string, Lazy<Task<byte[]>>>(flightKey, entry)); }
                });
            }, LazyThreadSafetyMode.ExecutionAndPublication);
            return InFlightFetches.GetOrAdd(flightKey, created).Value;
        }

        /// <summary>
        /// Like the HTTP-only variant, but falls back to a WebSocket request when HTTP yields
        /// nothing.
        /// </summary>
        private static Task<byte[]> FetchAndCacheAsync(string cleanRel, string expectedSha, SessionGenSnapshot snap)
        {
            if (!TryGetSyncScopeForSession(snap, ResolveOfflineDirectory() != null, out SessionSyncScope syncScope)) return Task.FromResult<byte[]>(null);
            string flightKey = RuntimeManifestMembershipEvaluator.BuildInFlightKey(true, snap, cleanRel, expectedSha);
            Lazy<Task<byte[]>> created = null;
            created = new Lazy<Task<byte[]>>(() =>
            {
                var entry = created;
                return Task.Run(async () =>
                {
                    CancellationToken fetchCt = syncScope.Cts.Token;
                    try
                    {
                        // 优先 HTTP 拉取，失败后回退到 WebSocket 请求
                        byte[] httpBytes = await FetchViaHttpInternalAsync(cleanRel, expectedSha, snap, fetchCt, true).ConfigureAwait(false);
                        // A cancelled HTTP attempt returns without trying WebSocket. Because
                        // rethrowPayloadLimitExceeded is true, an oversized HTTP payload throws to
                        // the catch below and also skips the fallback.
                        if (httpBytes != null || fetchCt.IsCancellationRequested) return httpBytes;

                        if (!snap.HasToken && ResolveOfflineDirectory() == null) return null;
                        // The session may have changed while HTTP ran, so it is checked again
                        // before any WebSocket request.
                        if (!SessionGenGuard.IsCurrent(snap)) return null;
                        // The request is made only over a live connection matching this snapshot;
                        // otherwise the result is null.
                        if (TryGetMatchingLiveWs(snap, out NetworkAutoload ws))
                        {
                            var resp = await ws.SendRequestAsync<OfficialRuntimeDataFileRequestDto, OfficialRuntimeDataFileResponseDto>(
                                "official_runtime_data_file_request",
                                new OfficialRuntimeDataFileRequestDto { RelPath = cleanRel },
                                20000, fetchCt, snap.ExternalConnectionGen).ConfigureAwait(false);
                            // A response counts only if it reports the file found and carries
                            // non-empty base64 content.
                            if (!fetchCt.IsCancellationRequested && resp != null && resp.Found && resp.ContentBase64 is { Length: > 0 })
                            {
                                if (!SessionGenGuard.IsCurrent(snap)) return null;
                                byte[] rawBytes = Convert.FromBase64String(resp.ContentBase64);
                                // The size limit is applied here only to uncompressed payloads;
                                // compressed ones skip it and go to DecompressGzip.
                                if (!resp.GzipCompressed && rawBytes.Length > MaxDecompressedPayloadBytes)
                                {
                                    LogE($"[RuntimeDataStore] WS 响应负载超过解压上限({MaxDecompressedPayloadBytes}B)，跳过 SHA 与落盘 rel={cleanRel} size={rawBytes.Length}");
                                    return null;
                                }
                                byte[] bytes = resp.GzipCompressed ? DecompressGzip(rawBytes) : rawBytes;
                                string actualSha = ComputeSha256Hex(bytes);
                                // Checked against the manifest hash captured at read time, when
                                // one exists.
                                if (!string.IsNullOrEmpty(expectedSha) && !string.Equals(actualSha, expectedSha, StringComparison.OrdinalIgnoreCase))
                                {
                                    LogE($"[RuntimeDataStore] WS 校验失败 rel={cleanRel} expected={expectedSha} actual={actualSha}");
                                    return null;
                                }
                                // Also checked against the digest the server sent, when it sent
                                // one.
                                if (!string.IsNullOrEmpty(resp.Sha256) && !string.Equals(actualSha, resp.Sha256, StringComparison.OrdinalIgnoreCase))
                                {
                                    LogE("[RuntimeDataStore] WS 摘要不匹配 rel=" + cleanRel);
                                    return null;
                                }
                                // The manifest may have been replaced during the request; bytes no
                                // longer listed with this hash are dropped, not cached.
                                if (!MatchesCurrentManifestLocked(snap, cleanRel, actualSha))
                                {
                                    LogW("[RuntimeDataStore] WS 回包已被更新 manifest 取代或删除，丢弃过期版本 rel=" + cleanRel + " actual=" + actualSha);
                                    return null;
                                }
                                if (fetchCt.IsCancellationRequested) return null;
                                // A failed persist returns null, so callers never get bytes that
                                // were not stored.
                                if (!PersistVerified(snap, cleanRel, bytes, actualSha))
                                    return null;
                                // The caller gets a copy; the verified bytes are not handed out
                                // directly.
                                return CloneBytes(bytes);
                            }
                        }
                        return null;
                    }
                    catch (RuntimePayloadTooLargeException ex) { LogE("[RuntimeDataStore] WS 解压负载超限，跳过 SHA 与落盘 rel=" + cleanRel + ": " + ex.Message); return null; }
                    catch (OperationCanceledException) when (fetchCt.IsCancellationRequested) { return null; }
                    finally { InFlightFetches.TryRemove(new KeyValuePair<string, Lazy<Task<byte[]>>>(flightKey, entry)); }
                });
            }, LazyThreadSafetyMode.ExecutionAndPublication);
            return InFlightFetches.GetOrAdd(flightKey, created).Value;
        }

        /// <summary>
        /// Every failure ends as null, except an oversized payload when rethrowPayloadLimitExceeded
        /// is set.
        /// </summary>
        private static async Task<byte[]> FetchViaHttpInternalAsync(
            string cleanRel,
            string expectedSha,
            SessionGenSnapshot expectedSnap,
            CancellationToken ct = default,
            bool rethrowPayloadLimitExceeded = false)
        {
            if (ct.IsCancellationRequested) return null;
            if (ResolveOfflineDirectory() == null && !expectedSnap.HasToken) return null;
            string httpBase = expectedSnap.HttpBaseUrl;
            // The snapshot's base URL must still match the bound HTTP origin; a changed origin
            // blocks the request.
            if (string.IsNullOrEmpty(httpBase) || !IsBoundHttpOriginStillMatching(httpBase)) return null;
            string bearerToken = expectedSnap.SessionToken ?? string.Empty;
            // Without a bearer token no request is made.
            if (string.IsNullOrEmpty(bearerToken)) return null;
            if (!SessionGenGuard.IsCurrent(expectedSnap)) return null;

            // Each segment is escaped on its own so slashes stay separators: for example "a
            // b/c.json" becomes "a%20b/c.json".
            string encodedRel = string.Join("/", cleanRel.Split('/')
                .Select(Uri.EscapeDataString));
            string url = httpBase + "/runtime-data/file/" + encodedRel;
            try
            {
                // Takes a factory rather than one message, since an HttpRequestMessage can be sent
                // only once and each send needs a fresh one.
                var (status, resHash, content) = await HttpGetWithStallTimeoutAsync(() => new HttpRequestMessage(HttpMethod.Get, url)
                {
                    Headers = { Authorization = new AuthenticationHeaderValue("Bearer", bearerToken) }
                }, 2, ct).ConfigureAwait(false);
                if (ct.IsCancellationRequested) return null;
                if (status == System.Net.HttpStatusCode.Unauthorized)
                {
                    // Passes the generation, token and base URL used for this request; the fetch
                    // returns null.
                    HandleUnauthorized("file/" + cleanRel, expectedSnap.Generation, bearerToken, httpBase);
                    return null;
                }
                // Any non-2xx status or missing body yields null here.
                if ((int)status < 200 || (int)status >= 300 || content == null) return null;
                if (!SessionGenGuard.IsCurrent(expectedSnap)) return null;

                string actualSha = ComputeSha256Hex(content);
                // A mismatch against the manifest hash rejects the body; with no expected hash
                // this check is skipped.
                if (!string.IsNullOrEmpty(expectedSha) && !string.Equals(actualSha, expectedSha, StringComparison.OrdinalIgnoreCase))
                {
                    LogE($"[RuntimeDataStore] HTTP SHA-256 校验失败 rel={cleanRel} expected={expectedSha} actual={actualSha}");
                    return null;
                }
                // The hash from the response, when present, must also match the computed one.
                if (!string.IsNullOrEmpty(resHash) && !string.Equals(actualSha, resHash, StringComparison.OrdinalIgnoreCase))
                {
                    LogE("[RuntimeDataStore] HTTP 响应头摘要不匹配 rel=" + cleanRel);
                    return null;
                }
                // A newer manifest that no longer lists this hash for the path makes the body
                // stale, so it is dropped.
                if (!MatchesCurrentManifestLocked(expectedSnap, cleanRel, actualSha))
                {
                    LogW("[RuntimeDataStore] HTTP 回包已被更新 manifest 取代，丢弃过期版本 rel=" + cleanRel + " actual=" + actualSha);
                    return null;
                }
                // Nothing is returned unless the bytes were persisted, and cancellation at this
                // point also discards them.
                if (ct.IsCancellationRequested || !PersistVerified(expectedSnap, cleanRel, content, actualSha)) return null;
                return CloneBytes(content);
            }
            catch (RuntimePayloadTooLargeException ex)
            {
                LogE("[RuntimeDataStore] HTTP 解压负载超限，跳过重试/SHA/落盘 rel=" + cleanRel + ": " + ex.Message);
                // Rethrown only for FetchAndCacheAsync, which then skips its WebSocket fallback.
                if (rethrowPayloadLimitExceeded) throw;
                return null;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                return null;
            }
            catch (Exception e)
            {
                // Any other failure, network errors included, is logged as a warning and ends as
                // null.
                LogW("[RuntimeDataStore] HTTP 拉取失败 rel=" + cleanRel + ": " + e.Message);
                return null;
            }
        }

        // ===== manifest 检查 =====

        private static bool MatchesCurrentManifestLocked(SessionGenSnapshot expectedSnap, string cleanRel, string actualSha)
        {
            // The manifest dictionary and its generation are read under one lock so they always
            // come from the same manifest.
            lock (ManifestGate)
            {
                return RuntimeManifestMembershipEvaluator.MatchesCurrentManifest(_manifestFiles, _manifestGeneration, expectedSnap.Generation, cleanRel, actualSha);
            }
        }

        /// <summary>
        /// A linear, case-insensitive scan of the manifest keys; false when no manifest exists for
        /// the snapshot's generation.
        /// </summary>
        private static bool HasManifestKeyCaseInsensitiveLocked(SessionGenSnapshot expectedSnap, string cleanRel)
        {
            lock (ManifestGate)
            {
                if (_manifestFiles == null || _manifestGeneration != expectedSnap.Generation) return false;
        foreach (string k in _manifestFiles.Keys)
                    if (string.Equals(k, cleanRel, StringComparison.OrdinalIgnoreCase)) return true;
                return false;
            }
        }

        /// <summary>
        /// Runs the action under a named mutex derived from the account directory, so it is
        /// serialized across threads and processes that use the same name.
        /// </summary>
        private static bool TryExecuteWithAccountCacheMutex(string acctDir, int timeoutMs, Action action)
        {
            string mutexName = BuildVerifiedIndexMutexName(acctDir);
            using (var mutex = new Mutex(false, mutexName))
            {
                bool locked = false;
                try
                {
                    // An abandoned mutex still counts as acquired, so the action runs.
                    try { locked = mutex.WaitOne(timeoutMs); }
                    catch (AbandonedMutexException) { locked = true; }

                    if (!locked)
                    {
                        // On timeout the action is skipped and false tells the caller it did not
                        // run.
                        return false;
                    }

                    // An exception from the action propagates after the finally releases the
                    // mutex.
                    action();
                    return true;
                }
                finally { if (locked) try { mutex.ReleaseMutex(); } catch { } }
            }
        }

        private static bool IsRunningOnMainThread()
        {
            int mainId = Volatile.Read(ref _mainManagedThreadId);
            // Zero means no main thread id is recorded yet, so every thread reports false.
            if (mainId == 0) return false;
            return Environment.CurrentManagedThreadId == mainId;
        }

        private static bool TryGetCurrentManifestShaLocked(SessionGenSnapshot expectedSnap, string cleanRel, out bool hasManifest, out string currentSha)
        {
            lock (ManifestGate)
            {
                currentSha = RuntimeManifestMembershipEvaluator.TryGetExpectedSha(_manifestFiles, _manifestGeneration, expectedSnap.Generation, cleanRel, out hasManifest);
                // True only for a non-empty hash; hasManifest tells "no manifest" apart from
                // "manifest without this path".
                return !string.IsNullOrEmpty(currentSha);
            }
        }

        // ===== 缓存命中 =====
        private static bool TryReadFromMemoryCache(SessionGenSnapshot expectedSnap, string cleanRel, string expectedSha, out byte[] bytes)
        {
            // On a miss the out value is an empty array, not null.
            bytes = Array.Empty<byte>();
            if (!SessionGenGuard.IsCurrent(expectedSnap)) return false;
            if (!MemoryCache.TryGetValue(cleanRel, out MemoryCacheEntry entry) || entry == null) return false;
            // Expired entries are removed only if a re-check still sees them expired, so an entry
            // refreshed in between stays.
            if (DateTime.UtcNow.Ticks >= entry.ExpiresAtUtcTicks)
            {
                SessionGenGuard.ExecuteIfCurrent(expectedSnap, () =>
                {
                    if (MemoryCache.TryGetValue(cleanRel, out MemoryCacheEntry current) && DateTime.UtcNow.Ticks < current.ExpiresAtUtcTicks) return;
                    MemoryCache.TryRemove(cleanRel, out _);
                });
                return false;
            }
            // With no expected hash the entry is returned without a hash check. Otherwise it must
            // match expectedSha and still be the current manifest's hash for the path.
            if (!string.IsNullOrEmpty(expectedSha)
                && (!string.Equals(entry.VerifiedSha, expectedSha, StringComparison.OrdinalIgnoreCase)
                    || !MatchesCurrentManifestLocked(expectedSnap, cleanRel, entry.VerifiedSha)))
            {
                // Evicted unless a re-check finds the current entry valid for the manifest and not
                // expired.
                SessionGenGuard.ExecuteIfCurrent(expectedSnap, () =>
                {
                    if (MemoryCache.TryGetValue(cleanRel, out MemoryCacheEntry current)
                        && MatchesCurrentManifestLocked(expectedSnap, cleanRel, current.VerifiedSha)
                        && DateTime.UtcNow.Ticks < current.ExpiresAtUtcTicks) return;
                    MemoryCache.TryRemove(cleanRel, out _);
                });
                return false;
            }
            // Checked again so no bytes are returned for a session that ended during the checks
            // above.
            if (!SessionGenGuard.IsCurrent(expectedSnap)) return false;
            // Returns a copy so callers cannot change the cached array.
            bytes = CloneBytes(entry.Bytes);
            return true;
        }

        private static DiskIndexCheck CheckDiskFileAgainstIndex(SessionGenSnapshot expectedSnap, string cleanRel,
            string diskPath, string expectedSha, out long diskSize, out long diskTicks,
            bool isUnmanifestedFallback = false,long? expectedInitialSize = null, long? expectedInitialTicks = null,
            bool preserveVerifiedIndexOnDelete = false, bool readOnlyNoDelete = false)
        {
            // Outputs are zeroed first, so early returns report size and ticks of 0.
            diskSize = 0; diskTicks = 0;
            // A superseded session reports MissingFile, so callers treat the file as absent.
            if (!SessionGenGuard.IsCurrent(expectedSnap)) return DiskIndexCheck.MissingFile;
            if (!TryGetAccountCacheDirectory(expectedSnap, out string acctDir)) return DiskIndexCheck.TransientReadFailure;

            string trustedAnchor = ResolveTrustedCacheAnchorDirectory();
            // The probe fills this buffer with the file's first bytes; headerCount says how many
            // it read.
            var headerBytes = new byte[21];

            // Reads size, last-write ticks and header only for a regular file within the account
            // directory, checked against the anchor directory.
            if (!RuntimeCachePathBoundaryGuard.TryProbeRegularFileMetadataWithinRoot(acctDir, diskPath, trustedAnchor,
                    out diskSize, out diskTicks, out var probeStatus, headerBytes, out int headerCount))
            {
                if (probeStatus == RuntimeCachePathBoundaryGuard.SafeRegularFileReadStatus.NotFound)
                {
                    // The index entry is removed only when deletion is allowed and a second
                    // metadata read confirms the file or its directory is gone; other errors leave
                    // the index as it is.
                    if (!preserveVerifiedIndexOnDelete && !readOnlyNoDelete)
                    {
                        bool removed = false;
                        SessionGenGuard.ExecuteIfCurrent(expectedSnap, () =>
                        {
                            try
                            {
                                // 在判定为文件不存在之前，再次读取元数据确认文件是否存在
                                File.GetAttributes(diskPath);
                            }
                            catch (Exception fnfEx) when (fnfEx is FileNotFoundException || fnfEx is DirectoryNotFoundException)
                            {
                                removed = RemoveVerifiedIndexLocked(expectedSnap, cleanRel, null, null, false);
                            }
                            catch { }
                        });

                        // The flush is scheduled only outside a sync batch, where the depth
                        // counter is zero.
                        if (removed && Volatile.Read(ref _syncBatchDepth) == 0)
                        {
                            ScheduleVerifiedIndexFlush();
                        }
                    }
                    return DiskIndexCheck.MissingFile;
                }
                // Any probe failure other than NotFound is transient, so nothing is deleted.
                return DiskIndexCheck.TransientReadFailure;
            }

            // When the caller passes an earlier stamp, any change in size or ticks means the file
            // was rewritten meanwhile.
            if (expectedInitialSize.HasValue && expectedInitialTicks.HasValue &&
                (diskSize != expectedInitialSize.Value || diskTicks != expectedInitialTicks.Value))
            {
                return DiskIndexCheck.ConcurrentChange;
            }

            if (isUnmanifestedFallback)
            {
                // Fallback reads need an index entry with exactly the expected hash; otherwise it
                // is reported as a concurrent change.
                if (!TryGetVerifiedIndexEntry(expectedSnap, cleanRel, out VerifiedEntry idxEntry) ||
                    !string.Equals(idxEntry.Sha256, expectedSha, StringComparison.OrdinalIgnoreCase))
                {
                    return DiskIndexCheck.ConcurrentChange;
                }
            }

            EnvelopeHeaderCheckResult headerCheck = EvaluateEnvelopeHeaderBytes(new ReadOnlySpan<byte>(headerBytes), headerCount);

            if (headerCheck == EnvelopeHeaderCheckResult.TransientReadFailure)
            {
                return DiskIndexCheck.TransientReadFailure;
            }

            // Invalid or expired headers lead to deletion, except in read-only mode. The caller's
            // initial stamp is used when given, so only the file the caller saw is deleted.
            if (headerCheck == EnvelopeHeaderCheckResult.InvalidOrExpired)
            {
                if (readOnlyNoDelete) return DiskIndexCheck.ConcurrentChange;
                return DeleteStaleDiskFile(expectedSnap, cleanRel, diskPath, expectedInitialSize ?? diskSize, expectedInitialTicks ?? diskTicks, expectedSha, false,
                           isUnmanifestedFallback ? expectedSha : null, false, preserveVerifiedIndexOnDelete)
                       ? DiskIndexCheck.HitStale
                       : DiskIndexCheck.ConcurrentChange;
            }

            // The index entry counts only if its size and ticks match the probed file exactly.
            if (TryGetVerifiedIndexEntry(expectedSnap, cleanRel, out VerifiedEntry entry)
                && entry.Size == diskSize && entry.LastWriteUtcTicks == diskTicks)
            {
                if (string.Equals(entry.Sha256, expectedSha, StringComparison.OrdinalIgnoreCase))
                {
                    bool hitAccepted = false;
                    long capturedSize = diskSize;
                    long capturedTicks = diskTicks;
                    // The hit is confirmed only for a current session whose manifest still lists
                    // this hash and whose file stamp has not changed since the probe; a stale
                    // session leaves hitAccepted false.
                    SessionGenGuard.ExecuteIfCurrent(expectedSnap, delegate()
                    {
                        if (!MatchesCurrentManifestLocked(expectedSnap, cleanRel, entry.Sha256)) return;
                        if (!FileStampMatches(diskPath, capturedSize, capturedTicks)) return;
                        hitAccepted = true;
                    });
                    return hitAccepted ? DiskIndexCheck.HitValid : DiskIndexCheck.ConcurrentChange;
                }
                // A matching stamp but different hash deletes the file, except on fallback or
                // read-only checks.
                if (isUnmanifestedFallback || readOnlyNoDelete) return DiskIndexCheck.ConcurrentChange;
                return DeleteStaleDiskFile(expectedSnap, cleanRel, diskPath, diskSize, diskTicks, expectedSha, false, null, false, preserveVerifiedIndexOnDelete)
                    ? DiskIndexCheck.HitStale
                    : DiskIndexCheck.ConcurrentChange;
            }

            // No index entry matches this file's stamp, so the caller must hash the contents
            // itself.
            return DiskIndexCheck.NeedVerify;
        }
    }
}
