/*
 * Client-side wrapper for the cute-pet RPCs: it fetches and caches the pet catalog, sends select,
 * rename and visibility requests, and folds each successful reply back into local character state.
 * Each sender checks the connection through TryGetOpenNet and resolves a character id, falling
 * back to the first character in ClientStore. It then awaits SendRequestAsync with an 8-second
 * timeout and reports the outcome through Feedback. Two pieces of static state are shared: the
 * catalog cache, and a per-character fallback pet state used when a reply carries a pet state but
 * no full character. GetCurrentState reads character fields first, then wardrobe JSON, then that
 * fallback.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using DORSAREN.Autoload;
using Lordemex.SharedLogic.Network.Dto.Game;
using Lordemex.SharedLogic.Wardrobe;

namespace DORSAREN.Net
{
    /// <summary>
    /// 官方观赏宠物（CutePet）网络发送器。
    /// - get_cutepet_catalog_request / response
    /// - select_cutepet_request / response（ShapeId &lt;= 0 = 卸下）
    /// - rename_cutepet_request / response
    /// - set_cutepet_visible_request / response
    /// </summary>
    public static class CutePetNetClient
    {
        /// <summary>
        /// Timeout in milliseconds for every SendRequestAsync call in this class (8000 = 8 s).
        /// </summary>
        private const int RpcTimeoutMs = 8000;

        /// <summary>
        /// Holds the last successful catalog response or one injected by the preview seed methods,
        /// and is null until one of those happens. A non-forced FetchCatalogAsync returns it
        /// without a request when it has Success and at least one entry.
        /// </summary>
        private static GetCutePetCatalogResponseDto? _catalogCache;
        /// <summary>
        /// Per-character pet state, stored when a reply brings a CutePetStateDto but no full
        /// CharacterDto, or when a catalog reply's state belongs to a leader with no pet shape.
        /// GetCurrentState reads it last, and applying a full character snapshot for that id
        /// removes the entry.
        /// </summary>
        private static readonly Dictionary<long, CutePetStateDto?> _fallbackStateByCharId = new();

        /// <summary>
        /// Raised after the catalog cache is replaced by a seed or by a successful fetch.
        /// </summary>
        public static event Action? CatalogUpdated;
        /// <summary>
        /// Raised after pet state changes locally, either through an applied character or through
        /// the fallback dictionary.
        /// </summary>
        public static event Action? StateUpdated;

        /// <summary>
        /// 取当前已缓存的目录；无缓存则 null。不发 RPC。
        /// </summary>
        public static GetCutePetCatalogResponseDto? GetCachedCatalog()
        {
            return _catalogCache;
        }

        /// <summary>
        /// 按 ShapeId 从当前目录缓存中查 Entry；缓存无该 id 时返回 null。
        /// </summary>
        public static CutePetCatalogEntryDto? FindCatalogEntry(int shapeId)
        {
            // Non-positive ids mean "no pet", as in SelectAsync, so they are rejected before the
            // scan.
            if (shapeId <= 0) return null;
            if (_catalogCache?.Entries == null) return null;
            // Linear scan; if two entries share a ShapeId, the first one wins.
            foreach (var entry in _catalogCache.Entries)
            {
                if (entry.ShapeId == shapeId) return entry;
            }
            return null;
        }

        /// <summary>
        /// 注入本地目录缓存，不经 RPC。
        /// </summary>
        public static void SeedCatalogForPreview(GetCutePetCatalogResponseDto catalog)
        {
            // Overwrites any cached catalog, including a server one. A later non-forced
            // FetchCatalogAsync returns this seed if it is successful and has entries.
            _catalogCache = catalog ?? throw new ArgumentNullException(nameof(catalog));
            CatalogUpdated?.Invoke();
        }

        /// <summary>
        /// 预览快照：直接注入目录 JSON（含 entries 时按原文解析，含 pets 时投影为 Entry），
        /// 再以当前 leader 生成角色快照写入观赏宠物字段并应用。
        /// </summary>
        public static void SeedPreviewSnapshot(string catalogJson, int shapeId, string petName, bool visible)
        {
            // A blank JSON string leaves the catalog cache untouched, and only the character
            // snapshot below is applied. Invalid JSON makes Parse throw before any state changes.
            if (!string.IsNullOrWhiteSpace(catalogJson))
            {
                using var doc = JsonDocument.Parse(catalogJson);
                var root = doc.RootElement;
                // A root "entries" key is taken as the full response shape and deserialized as is;
                // a null result keeps the old cache.
                if (root.TryGetProperty("entries", out _))
                {
                    var parsed = JsonSerializer.Deserialize<GetCutePetCatalogResponseDto>(catalogJson);
                    if (parsed != null)
                    {
                        _catalogCache = parsed;
                    }
                }
                else if (root.TryGetProperty("pets", out var pets) && pets.ValueKind == JsonValueKind.Array)
                {
                    // With a "pets" array instead, each object is projected into an entry by hand
                    // from snake_case keys, and non-object items are skipped.
                    var entries = new List<CutePetCatalogEntryDto>();
                    foreach (var pet in pets.EnumerateArray())
                    {
                        if (pet.ValueKind != JsonValueKind.Object) continue;
                        // A missing or non-integer shape_id becomes 0, which the filter below
                        // drops.
                        var id = pet.TryGetProperty("shape_id", out var shape) && shape.TryGetInt32(out var parsedShape)
                            ? parsedShape
                            : 0;
                        var name = pet.TryGetProperty("name", out var n) ? n.GetString() ?? "" : "";
                        var editorName = pet.TryGetProperty("editor_name", out var en) ? en.GetString() ?? "" : "";
                        var category = pet.TryGetProperty("category", out var cat) ? cat.GetString() ?? "" : "";
                        var description = pet.TryGetProperty("description", out var desc) ? desc.GetString() ?? "" : "";
                        // Only a literal JSON true sets these flags; strings, numbers or absence
                        // count as false.
                        var special = pet.TryGetProperty("is_special_pet", out var sp) && sp.ValueKind == JsonValueKind.True;
                        var dragonGirl = pet.TryGetProperty("is_dragon_girl", out var dg) && dg.ValueKind == JsonValueKind.True;
                        JsonElement? actions = null;
                        var standSha = "";
                        var walkSha = "";
                        if (pet.TryGetProperty("actions", out var a) && a.ValueKind == JsonValueKind.Object)
                        {
                            // Clone keeps the actions element valid after the JsonDocument is
                            // disposed at the end of the enclosing block.
                            actions = a.Clone();
                            // Hashes come from actions.stand.main.sha256 and
                            // actions.walk.main.sha256; any missing step leaves that hash empty.
                            if (a.TryGetProperty("stand", out var stand) && stand.TryGetProperty("main", out var standMain) && standMain.TryGetProperty("sha256", out var standSha256))
                                standSha = standSha256.GetString() ?? "";
                            if (a.TryGetProperty("walk", out var walk) && walk.TryGetProperty("main", out var walkMain) && walkMain.TryGetProperty("sha256", out var walkSha256))
                                walkSha = walkSha256.GetString() ?? "";
                        }
                        // A pet is kept only with a positive id and a stand hash, while an empty
                        // walk hash is allowed. For example, {shape_id: 5, actions: {walk: …}} is
                        // skipped because it has no stand hash.
                        if (id <= 0 || string.IsNullOrEmpty(standSha)) continue;
                        entries.Add(new CutePetCatalogEntryDto
                        {
                            ShapeId = id,
                            Name = name,
                            EditorName = editorName,
                            Category = category,
                            Description = description,
                            IsSpecialPet = special,
                            IsDragonGirl = dragonGirl,
                            StandSha256 = standSha,
                            WalkSha256 = walkSha,
                            Actions = actions,
                        });
                    }
                    // The cache is replaced even if every pet was skipped. The resulting empty
                    // successful catalog is not reused by FetchCatalogAsync without a request.
                    _catalogCache = new GetCutePetCatalogResponseDto
                    {
                        Success = true,
                        Entries = entries,
                    };
                }
            }
            // Without a leader, the snapshot uses fixed default id, name and level, so the preview
            // still has a character to apply.
            var leader = GetCurrentLeader();
            var charId = leader?.Id ?? 90001L;
            var snapshot = new CharacterDto { Id = charId };
            snapshot.Name = leader?.Name ?? "剑侠客";
            snapshot.Level = leader?.Level ?? 69;
            snapshot.CutePetShapeId = shapeId;
            snapshot.CutePetName = petName ?? string.Empty;
            snapshot.CutePetVisible = visible;
            // Level 1 and stamina 100 match the defaults GetCurrentState returns when it has
            // nothing else.
            snapshot.CutePetLevel = 1;
            snapshot.CutePetStamina = 100;
            // Clearing the fallback first means a preview with shapeId <= 0 does not fall through
            // to an older stored state in GetCurrentState.
            _fallbackStateByCharId.Remove(charId);
            StateApplier.ApplyCharacter(snapshot);

            CatalogUpdated?.Invoke();
            StateUpdated?.Invoke();
        }

        /// <summary>
        /// The leader is the first entry of ClientStore's character list; the result is null when
        /// the store is missing or the list is empty.
        /// </summary>
        public static CharacterDto? GetCurrentLeader()
        {
            var list = ClientStore.Instance?.Characters;
            return list is { Count: > 0 } ? list[0] : null;
        }

        /// <summary>
        /// 若传 0 则落回 leader；都没有则返回 0。
        /// </summary>
        public static long ResolveLeaderId(long characterId = 0L)
        {
            // A positive explicit id wins. Zero or negative falls back to the leader's id, or to 0
            // with no leader, which SelectAsync, RenameAsync and SetVisibleAsync reject.
            if (characterId > 0L) return characterId;
            var leader = GetCurrentLeader();
            return leader?.Id ?? 0L;
        }

        /// <summary>
        /// 当前观赏宠物状态：优先从角色字段读取；缺字段则尝试从
        /// official_wardrobe_json 解析；仍没有则回落到本会话缓存。
        /// </summary>
        public static OfficialCutePetSelection.State GetCurrentState(CharacterDto? target = null)
        {
            // With no target and no leader, the empty default state is returned: shape 0, name
            // empty, hidden, level 1, stamina 100.
            target ??= GetCurrentLeader();
            if (target == null)
            {
                return new OfficialCutePetSelection.State(0, string.Empty, false, 1, 100);
            }

            // A positive CutePetShapeId makes the character fields the source. Level below 1 is
            // raised to 1 and stamina is clamped to 0..100, so 130 becomes 100 and -5 becomes 0.
            if (target.CutePetShapeId > 0)
            {
                var visible = target.CutePetVisible;
                var level = target.CutePetLevel > 0 ? target.CutePetLevel : 1;
                return new OfficialCutePetSelection.State(
                    target.CutePetShapeId,
                    target.CutePetName ?? string.Empty,
                    visible,
                    level,
                    Math.Clamp(target.CutePetStamina, 0, 100));
            }

            // Wardrobe JSON is consulted only when the fields carry no shape; a parsed shape id of
            // 0 falls through to the fallback.
            var fromJson = OfficialCutePetSelection.ParseFromWardrobeJson(target.OfficialWardrobeJson);
            if (fromJson.ShapeId > 0) return fromJson;

            // Null fallback entries and those with a non-positive shape are skipped; the others
            // get the same level and stamina normalization as the field path.
            if (_fallbackStateByCharId.TryGetValue(target.Id, out var fallback) && fallback != null && fallback.ShapeId > 0)
            {
                var fbVisible = fallback.Visible;
                var fbLevel = fallback.Level > 0 ? fallback.Level : 1;
                return new OfficialCutePetSelection.State(
                    fallback.ShapeId,
                    fallback.Name ?? string.Empty,
                    fbVisible,
                    fbLevel,
                    Math.Clamp(fallback.Stamina, 0, 100));
            }
            return new OfficialCutePetSelection.State(0, string.Empty, false, 1, 100);
        }

        /// <summary>
        /// 拉取官方观赏宠物目录。已有成功且非空的缓存时直接返回缓存；
        /// 用 forceRefresh = true 强制重新拉取。
        /// </summary>
        public static async Task<GetCutePetCatalogResponseDto?> FetchCatalogAsync(
            long characterId = 0L,
            bool forceRefresh = false)
        {
            // The cache is reused only when it is successful and has at least one entry; an empty
            // or failed cache triggers a request.
            if (!forceRefresh)
            {
                var cached = _catalogCache;
                if (cached is { Success: true, Entries.Count: > 0 })
                {
                    return _catalogCache;
                }
            }

            // When the network is unavailable, whatever is cached is returned, possibly null,
            // after TryGetOpenNet has already shown a notice.
            if (!TryGetOpenNet("观赏宠物", out var net))
            {
                return _catalogCache;
            }

            // Unlike the mutating calls, a charId of 0 is still sent here rather than rejected.
            var charId = ResolveLeaderId(characterId);
            var response = await net.SendRequestAsync<GetCutePetCatalogRequestDto, GetCutePetCatalogResponseDto?>(
                "get_cutepet_catalog_request",
                new GetCutePetCatalogRequestDto { CharacterId = charId },
                RpcTimeoutMs);

            if (response != null && response.Success)
            {
                // Only a successful response replaces the cache, so failures keep the previous
                // catalog.
                _catalogCache = response;
                // The reply's State is kept as fallback only for the current leader, and only when
                // the leader has no pet shape in its own fields.
                if (response.State != null && charId > 0L)
                {
                    var leader = GetCurrentLeader();
                    if (leader?.Id == charId && leader.CutePetShapeId <= 0)
                    {
                        _fallbackStateByCharId[charId] = response.State;
                    }
                }
                CatalogUpdated?.Invoke();
                return response;
            }

            // A failure without a reason produces no message.
            if (!string.IsNullOrEmpty(response?.Reason))
            {
                Feedback.Emit(FeedbackEvent.Fail, "观赏宠物", response!.Reason!);
            }
            // A failed response is returned in preference to the cache; only a null response falls
            // back to the cache.
            return response ?? _catalogCache;
        }

        /// <summary>
        /// 切换官方观赏宠物。shapeId &lt;= 0 表示卸下（不显示）。
        /// </summary>
        public static async Task<SelectCutePetResponseDto?> SelectAsync(
            int shapeId,
            string? name = null,
            bool? visible = null,
            long characterId = 0L)
        {
            if (!TryGetOpenNet("观赏宠物", out var net))
            {
                return null;
            }

            // Unlike FetchCatalogAsync, a missing character stops the call before any request is
            // sent.
            var charId = ResolveLeaderId(characterId);
            if (charId <= 0)
            {
                Feedback.Emit(FeedbackEvent.Fail, "观赏宠物", "当前没有可用角色");
                return null;
            }

            // name and visible are forwarded as given, including null.
            var response = await net.SendRequestAsync<SelectCutePetRequestDto, SelectCutePetResponseDto?>(
                "select_cutepet_request",
                new SelectCutePetRequestDto
                {
                    CharacterId = charId,
                    ShapeId = shapeId,
                    Name = name,
                    Visible = visible,
                },
                RpcTimeoutMs);

            if (response != null && response.Success)
            {
                ApplyMutationResult(charId, response.State, response.Character);
                // The tip prefers the server's State name, then the requested name. With an empty
                // server name and name "Bao", the tip is the "changed to" form quoting Bao.
                var petName = string.IsNullOrWhiteSpace(response.State?.Name)
                    ? name ?? string.Empty
                    : response.State!.Name;
                // shapeId <= 0 is the unequip case and gets its own message whatever the name.
                var tip = shapeId <= 0
                    ? "已卸下观赏宠物"
                    : string.IsNullOrWhiteSpace(petName)
                        ? "已更换观赏宠物"
                        : $"已更换为「{petName}」";
                Feedback.Emit(FeedbackEvent.Success, "观赏宠物", tip, "成功");
                return response;
            }

            // A null response or missing reason falls back to a generic failure text; the response
            // itself is still returned.
            Feedback.Emit(FeedbackEvent.Fail, "更换宠物", response?.Reason ?? "切换观赏宠物失败");
            return response;
        }

        /// <summary>
        /// 改名（空串 / 只有空白 → 直接本地拦截返回 null，不发请求）。
        /// </summary>
        public static async Task<RenameCutePetResponseDto?> RenameAsync(string name, long characterId = 0L)
        {
            // The name is trimmed before both the empty check and the request, so "  Bao " is sent
            // as "Bao" and "   " is rejected locally.
            var trimmed = (name ?? string.Empty).Trim();
            if (string.IsNullOrEmpty(trimmed))
            {
                Feedback.Emit(FeedbackEvent.Fail, "宠物改名", "宠物名字不能为空");
                return null;
            }

            if (!TryGetOpenNet("宠物改名", out var net))
            {
                return null;
            }

            var charId = ResolveLeaderId(characterId);
            if (charId <= 0)
            {
                Feedback.Emit(FeedbackEvent.Fail, "宠物改名", "当前没有可用角色");
                return null;
            }

            var response = await net.SendRequestAsync<RenameCutePetRequestDto, RenameCutePetResponseDto?>(
                "rename_cutepet_request",
                new RenameCutePetRequestDto { CharacterId = charId, Name = trimmed },
                RpcTimeoutMs);

            if (response != null && response.Success)
            {
                ApplyMutationResult(charId, response.State, response.Character);
                // The success message prefers the server-confirmed name over the trimmed input.
                var shown = !string.IsNullOrWhiteSpace(response.State?.Name) ? response.State!.Name : trimmed;
                Feedback.Emit(FeedbackEvent.Success, "宠物改名", $"已改名为「{shown}」", "成功");
                return response;
            }

            Feedback.Emit(FeedbackEvent.Fail, "宠物改名", response?.Reason ?? "改名失败");
            return response;
        }

        /// <summary>
        /// 切换观赏宠物的显示 / 隐藏。
        /// </summary>
        public static async Task<SetCutePetVisibleResponseDto?> SetVisibleAsync(bool visible, long characterId = 0L)
        {
            if (!TryGetOpenNet("观赏宠物", out var net))
            {
                return null;
            }

            var charId = ResolveLeaderId(characterId);
            if (charId <= 0)
            {
                Feedback.Emit(FeedbackEvent.Fail, "观赏宠物", "当前没有可用角色");
                return null;
            }

            var response = await net.SendRequestAsync<SetCutePetVisibleRequestDto, SetCutePetVisibleResponseDto?>(
                "set_cutepet_visible_request",
                new SetCutePetVisibleRequestDto { CharacterId = charId, Visible = visible },
                RpcTimeoutMs);

            if (response != null && response.Success)
            {
                ApplyMutationResult(charId, response.State, response.Character);
                // The message follows the requested flag, not the visibility in the server's
                // returned state.
                Feedback.Emit(
                    FeedbackEvent.Success,
                    "观赏宠物",
                    visible ? "已放出观看" : "已隐藏观赏宠物",
                    "成功");
                return response;
            }

            Feedback.Emit(FeedbackEvent.Fail, "观赏宠物", response?.Reason ?? "切换显示状态失败");
            return response;
        }

        /// <summary>
        /// Gate used by every RPC method here; net is meaningful only when true is returned.
        /// </summary>
        private static bool TryGetOpenNet(string title, out NetworkAutoload net)
        {
            net = NetworkAutoload.Instance!;
            if (net == null)
            {
                Feedback.Emit(FeedbackEvent.Notify, title, "网络未就绪");
                return false;
            }
            // A closed connection starts a reconnect, but this call still fails and the caller has
            // to retry later.
            if (!net.IsOpen)
            {
                net.EnsureReconnect();
                Feedback.Emit(FeedbackEvent.Notify, title, "正在自动重连，请稍后再试");
                return false;
            }
            return true;
        }

        /// <summary>
        /// A full character wins: it is applied and its fallback is removed, so its fields become
        /// the source. With only a state, that state becomes the fallback. With neither, nothing is
        /// stored, yet StateUpdated still fires.
        /// </summary>
        private static void ApplyMutationResult(long charId, CutePetStateDto? state, CharacterDto? character)
        {
            if (character != null)
            {
                _fallbackStateByCharId.Remove(charId);
                StateApplier.ApplyCharacter(character);
            }
            else if (state != null)
            {
                _fallbackStateByCharId[charId] = state;
            }

            StateUpdated?.Invoke();
        }
    }
}
