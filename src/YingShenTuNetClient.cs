/*
 * Keeps a client-side cache of the YingShenTu catalog and turns it into view state for the codex
 * panel. A fetch registers the push handlers, requests the catalog, and ingests model data. It
 * then replaces or merges the cache and applies the resulting state to the panel. A failed fetch
 * falls back to the cache with a status note. Both push handlers defer their UI work to Godot's
 * idle time with CallDeferred: unlock notices update the cache, the panel and a toast, while
 * gate-blocked pushes show a modal or a toast.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DORSAREN.Autoload;
using Godot;
using Lordemex.SharedLogic.Network;
using Lordemex.SharedLogic.Network.Dto.Game;
using DORSAREN;

/// <summary>影神图协议客户端：服务端失败则沿用 <see cref="_cachedCatalog"/>。</summary>
public static class YingShenTuNetClient
{
    /// <summary>
    /// The network instance the handlers were last registered on. A different instance, or one that
    /// is no longer valid, triggers registration again.
    /// </summary>
    private static NetworkAutoload? _registeredNet;
    private static YingShenTuCatalogResponseDto? _cachedCatalog;

    public static void EnsurePushHandlersRegistered()
    {
        var net = NetworkAutoload.Instance;
        if (net is null) return;
        if (_registeredNet == net && GodotObject.IsInstanceValid(net)) return;
        net.RegisterPushHandler<YingShenTuUnlockNotifyDto>(
            "ying_shen_tu_unlock_notify",
            OnUnlockNotify);
        net.RegisterPushHandler<PassTicketGateBlockedPushDto>(
            "pass_ticket_gate_blocked_push",
            OnPassTicketGateBlockedPush);
        _registeredNet = net;
        GameLog.D("[YingShenTuNetClient] 注册 ying_shen_tu_unlock_notify + pass_ticket_gate_blocked_push 完成");
    }

    public static async Task<YingShenTuCodexViewState> FetchCatalogAsync(string? volume = null)
    {
        EnsurePushHandlersRegistered();
        var net = NetworkAutoload.Instance;
        if (net is null)
        {
            // Offline state is never marked synced. It still shows cached entries if any exist.
            var offline = BuildViewState(_cachedCatalog, false, "网络通道未连接");
            YingShenTuCodexPanel.Instance?.ApplyViewState(offline);
            return offline;
        }

        try
        {
            var resp = await net.SendRequestAsync<YingShenTuCatalogRequestDto, YingShenTuCatalogResponseDto>(
                "ying_shen_tu_catalog_request",
                new YingShenTuCatalogRequestDto
                {
                    Volume = string.IsNullOrWhiteSpace(volume) ? null : volume,
                    ForceAdminPreviewAll = ClientStore.Instance?.IsAdmin == true,
                });

            if (resp is null || !resp.Success)
            {
                var note = resp?.Message ?? "拉取影神图目录失败";
                GameLog.D($"[YingShenTuNetClient] 拉取失败：{note}");
                // The fallback is marked synced whenever a cache exists, and the server message or
                // a default becomes the note.
                var fallback = BuildViewState(_cachedCatalog, _cachedCatalog is not null, note);
                YingShenTuCodexPanel.Instance?.ApplyViewState(fallback);
                return fallback;
            }

            BaseModelHd.Ingest(resp.ModelBindings,
                resp.Entries.Where(e => e.ModelView is not null).Select(e => e.ModelView!),
                isOnDemand: false);
            // A full fetch, or any fetch with no cache yet, replaces the cache. A partial fetch
            // with no cache therefore leaves the cache holding only that volume.
            if (string.IsNullOrWhiteSpace(volume) || _cachedCatalog is null)
                _cachedCatalog = resp;
            else
                MergeVolumeEntries(_cachedCatalog, resp, volume);
            // An empty message makes BuildViewState show the unlocked/total summary instead.
            var state = BuildViewState(_cachedCatalog, isSynced: true, resp.Message ?? string.Empty);
            YingShenTuCodexPanel.Instance?.ApplyViewState(state);
            GameLog.D($"[YingShenTuNetClient] 拉取成功 total={resp.TotalCount} unlocked={resp.UnlockedCount} entries={resp.Entries.Count}");
            return state;
        }
        catch (Exception ex)
        {
            GameLog.E($"[YingShenTuNetClient] FetchCatalogAsync 异常：{ex.Message}");
            var fallback = BuildViewState(_cachedCatalog, false, ex.Message);
            YingShenTuCodexPanel.Instance?.ApplyViewState(fallback);
            return fallback;
        }
    }

    /// <summary>
    /// Replaces one volume's entries in the cache with those from a partial response, matching
    /// volumes after normalization. Example: 10 cached entries, 4 of them in volume A, plus a
    /// partial response with 5 entries gives 11. The total is never lowered, the unlocked count is
    /// recounted from the entries, and eligibility is taken from the partial response.
    /// </summary>
    private static void MergeVolumeEntries(
        YingShenTuCatalogResponseDto cache,
        YingShenTuCatalogResponseDto partial,
        string volume)
    {
        var norm = YingShenTuVolumes.Normalize(volume);
        cache.Entries.RemoveAll(e => string.Equals(YingShenTuVolumes.Normalize(e.Volume), norm, StringComparison.Ordinal));
        cache.Entries.AddRange(partial.Entries);
        cache.TotalCount = Math.Max(cache.TotalCount, partial.TotalCount);
        cache.UnlockedCount = cache.Entries.Count(e => e.Unlocked);
        cache.JingAnEligible = partial.JingAnEligible;
    }

    private static void OnUnlockNotify(YingShenTuUnlockNotifyDto dto)
    {
        if (dto is null) return;
        // Model data is ingested immediately, while the cache, panel and toast updates run
        // deferred.
        BaseModelHd.IngestView(dto.Entry?.ModelView, dto.ModelBindings, isOnDemand: false);
        BaseModelHd.RegisterEntityAlias(dto.Entry?.PortraitModel, dto.Entry?.ModelView);
        Callable.From(() =>
        {
            // 先把 entry 合并进目录缓存并刷新面板，避免停顿过长给"无反馈"的错觉
            if (dto.Entry is not null && !string.IsNullOrEmpty(dto.Entry.EntryId))
            {
                // A push arriving before any fetch creates a cache holding just this entry.
                _cachedCatalog ??= new YingShenTuCatalogResponseDto { Success = true };
                var idx = _cachedCatalog.Entries.FindIndex(e =>
                    string.Equals(e.EntryId, dto.Entry.EntryId, StringComparison.Ordinal));
                // Matches by entry id and replaces in place, or appends if the id is new.
                if (idx >= 0) _cachedCatalog.Entries[idx] = dto.Entry;
                else _cachedCatalog.Entries.Add(dto.Entry);
                _cachedCatalog.TotalCount = Math.Max(_cachedCatalog.TotalCount, _cachedCatalog.Entries.Count);
                _cachedCatalog.UnlockedCount = _cachedCatalog.Entries.Count(x => x.Unlocked);
                var state = BuildViewState(_cachedCatalog, true, dto.ToastText ?? string.Empty);
                YingShenTuCodexPanel.Instance?.ApplyViewState(state);
            }
            // Explicit toast text wins. Otherwise a title-based toast is shown, with its suffix
            // chosen by IsYinAnnotationNew. Without either, no toast appears.
            if (!string.IsNullOrWhiteSpace(dto.ToastText))
                ToastManager.Instance?.ShowToast("影神图", dto.ToastText!, 4.0f, 0.4f, true);
            else if (dto.Entry is not null && !string.IsNullOrWhiteSpace(dto.Entry.Title))
            {
                var suffix = dto.IsYinAnnotationNew ? "背面【阴册朱批】显影" : "新录入册";
                ToastManager.Instance?.ShowToast("影神图", $"《{dto.Entry.Title}》{suffix}", 3.8f, 0.4f, true);
            }
        }).CallDeferred();
    }

    private static void OnPassTicketGateBlockedPush(PassTicketGateBlockedPushDto dto)
    {
        if (dto is null) return;
        Callable.From(() =>
        {
            // Example: gate "G" with npc "N" gives "G · N". Without an npc, a blank gate name
            // falls back to a default title.
            var title = !string.IsNullOrWhiteSpace(dto.NpcName)
                ? $"{dto.GateName} · {dto.NpcName}"
                : (string.IsNullOrWhiteSpace(dto.GateName) ? "关隘阻拦" : dto.GateName);
            // Blank lines are dropped. If every line is blank, the body is an empty string rather
            // than the default text.
            var body = dto.Lines is { Count: > 0 }
                ? string.Join("\n\n", dto.Lines.Where(l => !string.IsNullOrWhiteSpace(l)))
                : "守关将士按剑而立，未见通关勘合，不得放行。";
            var hint = string.IsNullOrWhiteSpace(dto.UnlockHint)
                ? body
                : $"{body}\n\n【通关线索】{dto.UnlockHint}";
            // Uses a modal alert when the HUD layer exists, and a toast otherwise.
            if (UIManager.Instance?.HudLayer is not null)
            {
                DORSAREN.UI.OfficialKit.OfficialModalHelper.ShowAlert(title, hint, null, "谨遵关令");
            }
            else
            {
                ToastManager.Instance?.ShowToast(title, hint, 5.0f, 0.4f, true);
            }
            GameLog.D($"[PassTicketGate] gate={dto.GateId} from={dto.FromMapId} to={dto.TargetMapId} npc={dto.NpcName}");
        }).CallDeferred();
    }

    private static YingShenTuCodexViewState BuildViewState(
        YingShenTuCatalogResponseDto? catalog, bool isSynced, string note)
    {
        // A null catalog produces a state that carries only the sync flag and the note.
        if (catalog is null)
            return new YingShenTuCodexViewState { IsSynced = isSynced, StatusNoteZh = note };

        var items = new List<YingShenTuEntryViewItem>(catalog.Entries.Count);
        foreach (var e in catalog.Entries)
        {
            // Example of stage derivation: UnlockStage 0, Unlocked false and IsTriggered true give
            // stage 1. At stage 1 the title and chapter hint appear, and the hint falls back to
            // the volume title. At stage 0 the title is masked and the subtitle, hint and unlock
            // hint are empty.
            var vol = YingShenTuVolumes.Normalize(e.Volume);
            // 服务端有时未填 UnlockStage，退回旧的 bool 语义：Unlocked=>已收录；IsTriggered=>触发未收
            var stage = e.UnlockStage > 0
                ? e.UnlockStage
                : (e.Unlocked ? 2 : (e.IsTriggered ? 1 : 0));
            var chapterHint = stage <= 0
                ? string.Empty
                : (!string.IsNullOrWhiteSpace(e.ChapterHintZh)
                    ? e.ChapterHintZh!
                    : YingShenTuVolumes.TitleZh(vol));
            items.Add(new YingShenTuEntryViewItem
            {
                EntryId = e.EntryId,
                VolumeKey = vol,
                TitleZh = stage <= 0 ? "？？？？" : (string.IsNullOrWhiteSpace(e.Title) ? e.EntryId : e.Title!),
                SubtitleZh = stage <= 0 ? string.Empty : (e.Subtitle ?? string.Empty),
                ChapterHintZh = chapterHint,
                UnlockStage = stage,
                IsTriggered = stage >= 1 || e.IsTriggered,
                IsUnlocked = stage >= 2 || e.Unlocked,
                IsNew = false,
                SortOrder = e.SortOrder,
                YangTitleZh = "阳册 · 官文实录",
                YangBodyZh = e.YangOfficialText ?? string.Empty,
                YangUnlocked = e.YangUnlocked,
                YinTitleZh = "阴册 · 兰台朱批",
                YinBodyZh = e.YinAnnotationText ?? string.Empty,
                YinUnlocked = e.YinAnnotationUnlocked,
                UnlockHintZh = stage <= 0 ? string.Empty : (e.UnlockHint ?? string.Empty),
            });
        }

        // With an empty note, the status reads unlocked / max(total, entry count). TotalCount
        // likewise never drops below the number of view items.
        return new YingShenTuCodexViewState
        {
            IsSynced = isSynced,
            StatusNoteZh = string.IsNullOrEmpty(note)
                ? $"已收录 {catalog.UnlockedCount} / {Math.Max(catalog.TotalCount, catalog.Entries.Count)}"
                : note,
            TotalCount = Math.Max(catalog.TotalCount, items.Count),
            UnlockedCount = catalog.UnlockedCount,
            Entries = items,
        };
    }
}
