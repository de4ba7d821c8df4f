/*
 * Resolves the small corner icon for a buff. It first tries a texture addressed by the sha of a
 * cached buff visual, and asks the visual cache for that visual in the background when it is
 * missing. Next it tries skill icons looked up by a list of candidate names, and finally a
 * built-in circle texture. A shared version counter is bumped on cache clear and on visual
 * updates, and late icon callbacks captured under an older version are dropped. Update
 * notifications are deferred to Godot's main thread.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using DORSAREN.Data;
using Godot;
using Lordemex.Client.Battle.Data;
using Lordemex.Client.Battle.Visual;
using Lordemex.SharedLogic.Network.Dto.Game;

/// <summary>
/// 官方 buff 左下角小图标加载：优先走官方 buffVisualMap 导出的 sha，
/// 回退到按来源技能名/状态名/显示名查技能图标。
/// </summary>
public static class OfficialBuffIconLoader
{
    /// <summary>
    /// Read through Volatile and bumped through Interlocked, so threads that deliver callbacks see
    /// the latest value when comparing.
    /// </summary>
    private static int _cacheVersion;

    public static event Action? BuffVisualsUpdated;

    public static int CacheVersion => Volatile.Read(ref _cacheVersion);

    /// <summary>状态名的别名：原名、去掉“态/中”后缀的名字、显示名及其去后缀形式。</summary>
    internal static IEnumerable<string> EnumerateStatusAliases(string statusName)
    {
        if (string.IsNullOrWhiteSpace(statusName))
        {
            yield break;
        }

        var primary = statusName.Trim();
        // Ordinal set so that at most four distinct aliases are yielded, even when a display name
        // equals the status name.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        if (seen.Add(primary))
        {
            yield return primary;
        }

        // TrimEnd strips any trailing run of these characters, so "X态中" becomes "X"; a name made
        // only of them becomes empty and is skipped.
        var stripped = primary.TrimEnd('态', '中');
        if (!string.IsNullOrEmpty(stripped) && seen.Add(stripped))
        {
            yield return stripped;
        }

        var meta = ClientStatusCatalog.Get(primary);
        if (!string.IsNullOrWhiteSpace(meta?.DisplayName))
        {
            var dn = meta.DisplayName.Trim();
            if (seen.Add(dn))
            {
                yield return dn;
            }

            var dnStripped = dn.TrimEnd('态', '中');
            if (!string.IsNullOrEmpty(dnStripped) && seen.Add(dnStripped))
            {
                yield return dnStripped;
            }
        }
    }

    public static bool TryGetBuffVisual(string statusName, out BuffVisualViewDto? dto)
    {
        dto = null;
        if (string.IsNullOrWhiteSpace(statusName))
        {
            return false;
        }

        if (BattleVisualCache.TryGetBuffVisual(statusName, out var visual))
        {
            dto = visual;
            return true;
        }

        return false;
    }

    public static BuffVisualViewDto? LookupOrRequestBuffVisual(string statusName)
    {
        if (string.IsNullOrWhiteSpace(statusName))
        {
            return null;
        }

        if (TryGetBuffVisual(statusName, out var cached) && cached != null)
        {
            return cached;
        }

        // On a miss this fires a request for every alias without awaiting it and returns null at
        // once.
        BattleVisualCache.RequestBuffVisualsAsync(EnumerateStatusAliases(statusName));
        return null;
    }

    public static Texture2D? Load(string statusName, int sourceSkillId = 0, bool allowFallback = true)
        => LoadOrRequest(statusName, sourceSkillId, allowFallback, onAsyncLoaded: null);

    public static Texture2D? LoadOrRequest(
        string statusName,
        int sourceSkillId = 0,
        bool allowFallback = true,
        Action<Texture2D>? onAsyncLoaded = null)
    {
        if (string.IsNullOrWhiteSpace(statusName))
        {
            // Empty or blank name: the circle texture, or null when fallback is disabled.
            return allowFallback ? OfficialUiTextureLoader.LoadByUiTex(OfficialStaticUiAssets.UiTex.BattleBorderCircle) : null;
        }

        var trimmed = statusName.Trim();
        var visualDto = LookupOrRequestBuffVisual(trimmed);
        // The sha path wins when it yields a texture; a failed sha load falls through to the
        // skill-icon lookup.
        if (visualDto != null && !string.IsNullOrWhiteSpace(visualDto.Sha256))
        {
            var shaTex = OfficialUiTextureLoader.LoadBySha(visualDto.Sha256);
            if (shaTex != null)
            {
                return shaTex;
            }
        }

        var meta = ClientStatusCatalog.Get(trimmed);
        var aliases = new List<string>(4);
        // Candidates are tried in this order: the source skill (only when the status has no
        // identity of its own), the skill named by sourceSkillId, the trimmed name, then a
        // differing display name. That gives at most four entries.
        if (meta != null && !meta.OwnIdentity && !string.IsNullOrWhiteSpace(meta.SourceSkill))
        {
            aliases.Add(meta.SourceSkill);
        }

        if (sourceSkillId > 0)
        {
            var info = SkillDisplayRegistry.GetById(sourceSkillId);
            if (info != null && !string.IsNullOrWhiteSpace(info.Name))
            {
                aliases.Add(info.Name);
            }
        }

        aliases.Add(trimmed);
        if (!string.IsNullOrWhiteSpace(meta?.DisplayName)
            && !string.Equals(meta.DisplayName, trimmed, StringComparison.Ordinal))
        {
            aliases.Add(meta.DisplayName);
        }

        // Captured so a texture arriving after ClearCache or a visual update is discarded instead
        // of handed to the caller.
        int capturedVersion = CacheVersion;
        var tex = OfficialSkillIconLoader.LoadOrRequest(
            aliases,
            asyncTex =>
            {
                if (CacheVersion != capturedVersion)
                {
                    return;
                }

                onAsyncLoaded?.Invoke(asyncTex);
            });
        if (tex != null)
        {
            return tex;
        }

        // 最后回退到内置圆点，确保一定能显示一个小图标。
        return allowFallback ? OfficialUiTextureLoader.LoadByUiTex(OfficialStaticUiAssets.UiTex.BattleBorderCircle) : null;
    }

    public static void RequestBuffVisuals(IEnumerable<string> statusNames)
    {
        // A null sequence is a no-op. Aliases from all names are deduplicated into one batched
        // request, and nothing is sent if none remain.
        if (statusNames == null)
        {
            return;
        }

        var aliases = new List<string>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var statusName in statusNames)
        {
            foreach (var alias in EnumerateStatusAliases(statusName))
            {
                if (seen.Add(alias))
                {
                    aliases.Add(alias);
                }
            }
        }

        if (aliases.Count > 0)
        {
            BattleVisualCache.RequestBuffVisualsAsync(aliases);
        }
    }

    public static void ClearCache()
    {
        // Only bumps the version, which makes pending async callbacks from LoadOrRequest be
        // ignored.
        Interlocked.Increment(ref _cacheVersion);
    }

    internal static void NotifyBuffVisualsUpdated()
    {
        // Bumped on the calling thread before dispatch, so callbacks landing before the deferred
        // call runs are already stale.
        Interlocked.Increment(ref _cacheVersion);
        DispatchMainThread(() =>
        {
            // A throwing subscriber is logged so the cache's own notification below still runs.
            try { BuffVisualsUpdated?.Invoke(); }
            catch (Exception ex) { GameLog.W($"[OfficialBuffIconLoader] BuffVisualsUpdated subscriber error: {ex.Message}"); }
            BattleVisualCache.InvokeBuffVisualsUpdatedInternal();
        });
    }

    private static void DispatchMainThread(Action action)
    {
        try
        {
            // CallDeferred queues the action for the main thread's idle time; if queuing throws,
            // the action is dropped and only a warning is logged.
            Callable.From(action).CallDeferred();
        }
        catch (Exception ex)
        {
            GameLog.W($"[OfficialBuffIconLoader] MainThread dispatch skipped: {ex.Message}");
        }
    }
}
