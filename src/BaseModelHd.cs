/*
 * Keeps a process-wide registry of model bindings keyed by handle, and entity views keyed by
 * entity key, actor file, shape id and model alias; Ingest and TryIngestIf fill it, and
 * ClearSessionBindings empties it. Lookups turn a key or alias into a view, an action name into a
 * normalized slot, and the slot into a handle through the view's handle dictionaries and fallback
 * chains. TryLoadHandle turns a live, unexpired binding into a decoded WasReader, cached per
 * handle and dye key. Every shared collection is touched only while holding Gate; decoding runs
 * outside it, and its result is stored only if the same binding object is still present and
 * unexpired.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Lordemex.SharedLogic.Network.Dto.Game;

/// <summary>
/// BaseModelHd 门面：句柄字典 + 模型别名/实体视图缓存 + .was 解析链入口。
/// </summary>
public static class BaseModelHd
{
    /// <summary>槽位名归一化：去掉路径和 .was 后缀、必要时解析中文别名。</summary>
    public static string NormalizeSlot(string actionOrStem)
    {
        // Null, empty or whitespace input maps to the "stand" slot, so callers that pass no action
        // get the base pose.
        if (string.IsNullOrWhiteSpace(actionOrStem))
        {
            return "stand";
        }

        var s = actionOrStem.Trim();
        // The extension is stripped before the path. For example "actors/hero/Attack.was" becomes
        // "actors/hero/Attack", then "Attack", and the case-insensitive alias lookup returns
        // "attack".
        if (s.EndsWith(".was", System.StringComparison.OrdinalIgnoreCase))
        {
            s = s[..^4];
        }

        // Both separator kinds count. The slash + 1 < Length guard leaves input that ends in a
        // separator, such as "dir/", unchanged instead of producing an empty name.
        var slash = System.Math.Max(s.LastIndexOf('/'), s.LastIndexOf('\\'));
        if (slash >= 0 && slash + 1 < s.Length)
        {
            s = s[(slash + 1)..];
        }

        // The table ignores case, so "ATTACK3" yields "attackb". Names not in the table fall
        // through lower-cased, so "Run" becomes "run".
        if (SlotAliases.TryGetValue(s, out var canon))
        {
            return canon;
        }

        return s.ToLowerInvariant();
    }

    /// <summary>
    /// Maps English and Chinese action names onto the canonical slots, and every target value
    /// appears in CanonicalActionOrder. Numbered and lettered names are offset by one: attack2 and
    /// attacka share a slot, attack3 maps to attackb, and so on up to attack7 mapping to attackf.
    /// </summary>
    private static readonly Dictionary<string, string> SlotAliases = new(System.StringComparer.OrdinalIgnoreCase)
    {
        ["stand"] = "stand", ["站立"] = "stand",
        ["walk"] = "walk", ["行走"] = "walk",
        ["idle"] = "idle", ["guard"] = "idle", ["stand2"] = "idle", ["wait"] = "idle",
        ["待机"] = "idle", ["待战"] = "idle",
        ["attack"] = "attack", ["攻击"] = "attack", ["暴击"] = "attack",
        ["attack2"] = "attack2", ["attacka"] = "attack2", ["攻击二"] = "attack2", ["攻击2"] = "attack2",
        ["attackb"] = "attackb", ["attack3"] = "attackb", ["攻击三"] = "attackb", ["攻击3"] = "attackb",
        ["attackc"] = "attackc", ["attack4"] = "attackc", ["攻击四"] = "attackc", ["攻击4"] = "attackc",
        ["attackd"] = "attackd", ["attack5"] = "attackd", ["攻击五"] = "attackd", ["攻击5"] = "attackd",
        ["attacke"] = "attacke", ["attack6"] = "attacke",
        ["attackf"] = "attackf", ["attack7"] = "attackf",
        ["magic"] = "magic", ["cast"] = "magic", ["施法"] = "magic",
        ["magic2"] = "magic2", ["magica"] = "magic2", ["施法二"] = "magic2", ["施法2"] = "magic2",
        ["defend"] = "defend", ["防御"] = "defend",
        ["hit"] = "hit", ["挨打"] = "hit",
        ["die"] = "die", ["death"] = "die", ["死亡"] = "die",
        ["move"] = "move", ["rusha"] = "move", ["移动"] = "move", ["跑去"] = "move",
        ["back"] = "back", ["rushb"] = "back", ["返回"] = "back"
    };

    /// <summary>半角括号转全角（（））。</summary>
    public static string ToFullWidthParen(string text)
    {
        // Null or empty text is returned as is. Alias registration and lookup use this together
        // with ToHalfWidthParen so that both bracket styles reach the same entry.
        return string.IsNullOrEmpty(text) ? text : text.Replace('(', '（').Replace(')', '）');
    }

    /// <summary>全角（）转半角 ()。</summary>
    public static string ToHalfWidthParen(string text)
    {
        return string.IsNullOrEmpty(text) ? text : text.Replace('（', '(').Replace('）', ')');
    }

    /// <summary>
    /// 方向映射：count&lt;=1 恒 0；count==2 时 dir%8∈{2,3,4} 取 0、其余取 1；
    /// count==4 按 dir%8 映射四向；其他 dir % count。
    /// </summary>
    public static int NativeDirection(int direction, int count)
    {
        // Worked cases: with count 2, direction 3 gives 0 and direction 5 gives 1; with count 4,
        // direction 6 gives 2 and direction 7 gives 3; with count 8, direction 10 gives 10 % 8 =
        // 2.
        if (count <= 1) return 0;
        return count switch
        {
            2 => (direction % 8) switch { 2 or 3 or 4 => 0, _ => 1 },
            4 => (direction % 8) switch { 0 or 4 => 0, 1 or 5 => 1, 2 or 6 => 2, _ => 3 },
            _ => direction % count
        };
    }

    /// <summary>清空所有本会话绑定。</summary>
    public static void ClearSessionBindings()
    {
        // Taking Gate means the clear cannot interleave with an ingest or with the cache checks in
        // TryLoadHandle.
        lock (Gate)
        {
            ClearSessionBindingsLocked();
        }
    }

    /// <summary>
    /// 清空本会话绑定并在同一把锁内执行调用方的同步清理。
    /// </summary>
    public static void ClearSessionBindingsWith(System.Action synchronizedCleanup)
    {
        // The caller's cleanup runs after the clear while Gate is still held, so other code that
        // takes Gate sees either the state before both steps or the state after both.
        lock (Gate)
        {
            ClearSessionBindingsLocked();
            synchronizedCleanup?.Invoke();
        }
    }

    /// <summary>在 BaseModelHd.Gate 临界区内执行调用方的操作。</summary>
    public static void ExecuteUnderBindingLock(System.Action action)
    {
        // A null action returns without taking the lock. C# lock is reentrant on the same thread,
        // so the action may call the public methods here that also lock Gate.
        if (action == null) return;
        lock (Gate) { action(); }
    }

    /// <summary>
    /// The caller must hold Gate. This clears all ten collections, including the three statistics
    /// sets, so GetStats reports zeros afterwards.
    /// </summary>
    private static void ClearSessionBindingsLocked()
    {
        BindingsByHandle.Clear();
        ViewsByEntityKey.Clear();
        ViewsByActorFile.Clear();
        ViewsByShape.Clear();
        ViewsByModelAlias.Clear();
        ShapeByModelAlias.Clear();
        ReaderCache.Clear();
        RenderedHandles.Clear();
        EntityPushHandles.Clear();
        OnDemandHandles.Clear();
    }

    /// <summary>
    /// 把下发的绑定与实体视图登记进字典。
    /// </summary>
    public static void Ingest(IEnumerable<ModelBindingDto> bindings, IEnumerable<ModelEntityViewDto> views = null, bool isOnDemand = false)
    {
        // The time is read once, before the lock, so every binding in the batch is checked against
        // the same instant.
        long nowUnix = System.DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        int newBindings;
        lock (Gate)
        {
            newBindings = IngestLocked(bindings, views, isOnDemand, nowUnix);
        }
        // Stats are logged outside the lock, and only for on-demand batches that added at least
        // one previously unknown handle.
        if (isOnDemand && newBindings > 0)
        {
            LogStats("on_demand");
        }
    }

    /// <summary>
    /// 在 BaseModelHd.Gate 内串行判定 predicate 与本包字典写入；
    /// onCommittedLocked 在同一把锁内于写入后执行。
    /// </summary>
    public static bool TryIngestIf(System.Func<bool> predicate, IEnumerable<ModelBindingDto> bindings,
        IEnumerable<ModelEntityViewDto> views = null, bool isOnDemand = false, System.Action onCommittedLocked = null)
    {
        // A null predicate returns false without ingesting anything.
        if (predicate == null) return false;
        long nowUnix = System.DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        int newBindings;
        lock (Gate)
        {
            // Because the predicate runs under Gate, the check and the writes are atomic with
            // respect to other Gate holders. A false result returns before any write, and the
            // callback does not run.
            if (!predicate()) return false;
            newBindings = IngestLocked(bindings, views, isOnDemand, nowUnix);
            // The callback runs only after a successful ingest, still inside the lock.
            onCommittedLocked?.Invoke();
        }
        if (isOnDemand && newBindings > 0)
        {
            LogStats("on_demand");
        }
        // True means the predicate passed, even when the batch added no new handles.
        return true;
    }

    /// <summary>
    /// 同 handle 再 ingest 时使旧解码缓存失效。
    /// </summary>
    private static void EvictReaderCacheForHandleLocked(string handle)
    {
        if (ReaderCache.Count == 0 || string.IsNullOrWhiteSpace(handle))
        {
            return;
        }

        // Matching keys are collected first and removed after the loop, because removing entries
        // from a Dictionary while enumerating it throws. Entries for every dye key of the handle
        // are dropped.
        List<(string Hd, string DyeKey)> stale = null;
        foreach (var key in ReaderCache.Keys)
        {
            if (string.Equals(key.Hd, handle, System.StringComparison.Ordinal))
            {
                (stale ??= new List<(string, string)>()).Add(key);
            }
        }

        if (stale != null)
        {
            foreach (var key in stale)
            {
                ReaderCache.Remove(key);
            }
        }
    }

    /// <summary>
    /// The caller must hold Gate. Returns how many handles were not in BindingsByHandle before this
    /// batch.
    /// </summary>
    private static int IngestLocked(IEnumerable<ModelBindingDto> bindings,
        IEnumerable<ModelEntityViewDto> views, bool isOnDemand, long nowUnix)
    {
        var newBindings = 0;
        if (bindings != null)
        {
            foreach (var dto in bindings)
            {
                // Null DTOs, blank handles and already-expired bindings are skipped silently and
                // do not count.
                if (dto == null || string.IsNullOrWhiteSpace(dto.Handle) ||
                    IsExpiredLocked(dto.ExpiresAt, nowUnix))
                {
                    continue;
                }

                // Existence is checked before the overwrite, so replacing a known handle is not
                // counted as new.
                var existed = BindingsByHandle.ContainsKey(dto.Handle);
                // The last DTO for a handle wins. A handle that appears twice in one batch is
                // counted once.
                BindingsByHandle[dto.Handle] = dto;
                // Dropping the cached readers ensures that readers decoded from the replaced
                // binding are not served for the new one.
                EvictReaderCacheForHandleLocked(dto.Handle);
                if (dto.PaletteColors != null)
                {
                    OfficialModelAssembly.RegisterInlinePalettes(dto.PaletteColors);
                }

                // A handle pushed both ways ends up in both sets. The sets only grow until the
                // session is cleared.
                if (isOnDemand)
                {
                    OnDemandHandles.Add(dto.Handle);
                }
                else
                {
                    EntityPushHandles.Add(dto.Handle);
                }

                if (!existed)
                {
                    newBindings++;
                }
            }
        }

        // Views are indexed after all bindings in the batch have been stored.
        if (views != null)
        {
            foreach (var view in views)
            {
                IndexViewLocked(view);
            }
        }

        return newBindings;
    }

    /// <summary>登记单个视图（可附带绑定）。</summary>
    public static void IngestView(ModelEntityViewDto view, IEnumerable<ModelBindingDto> bindings = null, bool isOnDemand = false)
    {
        // Returns without touching the lock when there is nothing to ingest.
        if (view == null && bindings == null)
        {
            return;
        }

        // Wraps the single view in an array and delegates, so the same rules for expiry, eviction
        // and merging apply.
        Ingest(bindings, view == null ? null : new[] { view }, isOnDemand);
    }

    public static void IngestViews(IReadOnlyDictionary<string, ModelEntityViewDto> views,
        IEnumerable<ModelBindingDto> bindings = null, bool isOnDemand = false)
    {
        if (views == null && bindings == null)
        {
            return;
        }

        // Only the dictionary values are used; the keys are ignored, and each view is indexed
        // under its own EntityKey.
        Ingest(bindings, views == null ? null : views.Values, isOnDemand);
    }

    /// <summary>登记视图并以给定名称作为别名，不写入句柄字典。</summary>
    public static void RegisterEntityAlias(string modelOrAlias, ModelEntityViewDto view)
    {
        if (string.IsNullOrWhiteSpace(modelOrAlias) || view == null)
        {
            return;
        }

        lock (Gate)
        {
            // The view is indexed under its entity key first. The trimmed name is then registered
            // with overwrite allowed, so an explicit alias replaces earlier mappings for that
            // name. The alias points at the view object passed in, not at any merged result stored
            // under its entity key.
            IndexViewLocked(view);
            RegisterAliasLocked(modelOrAlias.Trim(), view, true);
        }
    }

    private static void IndexViewLocked(ModelEntityViewDto view)
    {
        // Views without an entity key are ignored entirely, including for the actor-file and shape
        // indexes.
        if (view == null || string.IsNullOrWhiteSpace(view.EntityKey))
        {
            return;
        }

        // 同一 entity_key 多次下发时合并，而不是整体覆盖旧视图。
        ModelEntityViewDto finalView;
        // A repeat entity key is merged with MergeViewLocked, where incoming fields take priority.
        if (ViewsByEntityKey.TryGetValue(view.EntityKey, out var existing) && existing != null)
        {
            finalView = MergeViewLocked(existing, view);
        }
        else
        {
            finalView = view;
        }

        // Stored under the merged view's key. The dictionary ignores case, so keys that differ
        // only in case share one entry.
        ViewsByEntityKey[finalView.EntityKey] = finalView;

        if (!string.IsNullOrWhiteSpace(finalView.ActorFileId))
        {
            // Normalization strips separators and the known prefix, so different spellings of one
            // actor file share an entry.
            var actorKey = NormalizeActorFileKey(finalView.ActorFileId);
            if (!string.IsNullOrEmpty(actorKey))
            {
                ModelEntityViewDto toStore = finalView;
                // The actor-file index uses its own merge, in which existing fields take priority,
                // unlike the entity-key merge above.
                if (ViewsByActorFile.TryGetValue(actorKey, out var existingActor) && existingActor != null)
                {
                    toStore = MergeActorFileViewLocked(existingActor, finalView);
                }
                ViewsByActorFile[actorKey] = toStore;
                // 同时登记无 .json 后缀的键。
                if (actorKey.EndsWith(".json", System.StringComparison.OrdinalIgnoreCase))
                {
                    // "hero.json" is also stored as "hero", and both keys point at the same
                    // object.
                    ViewsByActorFile[actorKey[..^5]] = toStore;
                }
            }
        }

        // The shape index has no merge: the last view with a given positive shape wins, and zero
        // or negative shapes are not indexed.
        if (finalView.ShapeId > 0)
        {
            ViewsByShape[finalView.ShapeId] = finalView;
        }

        // A qualified key registers its alias only if the name is still free, while an unqualified
        // key always overwrites. For example "kind:Guard|2" claims "Guard" only when nothing holds
        // it yet, whereas "kind:Guard" replaces it.
        if (TryExtractModelAliasFromEntityKey(finalView.EntityKey, out var alias, out var qualified))
        {
            RegisterAliasLocked(alias, finalView, !qualified);
        }
    }

    /// <summary>actor_file 字典的合并：已有值优先，动作句柄按键合并。</summary>
    private static ModelEntityViewDto MergeActorFileViewLocked(ModelEntityViewDto existing, ModelEntityViewDto incoming)
    {
        // If the incoming view has no actor file, or the existing view names a different
        // normalized actor file, the incoming view replaces the stored one outright.
        if (string.IsNullOrWhiteSpace(incoming.ActorFileId) ||
            (!string.IsNullOrWhiteSpace(existing.ActorFileId) &&
             !string.Equals(NormalizeActorFileKey(existing.ActorFileId), NormalizeActorFileKey(incoming.ActorFileId),
                 System.StringComparison.OrdinalIgnoreCase)))
        {
            return incoming;
        }

        // 已有视图为 actor: 键而新视图不是时，新视图只补空槽。
        bool incomingWide = existing.EntityKey.StartsWith("actor:", System.StringComparison.Ordinal)
                            && !incoming.EntityKey.StartsWith("actor:", System.StringComparison.Ordinal);
        // Existing handles are copied first. Incoming handles then overwrite per key, except for a
        // wide incoming view, which only fills missing keys. For example, existing actor view
        // {stand:A} plus incoming {stand:B, walk:C} gives {stand:A, walk:C}, and the entity key
        // stays the actor key.
        var mergedActions = new Dictionary<string, string>(System.StringComparer.Ordinal);
        if (existing.ActionHandles != null)
        {
            foreach (var kv in existing.ActionHandles)
            {
                mergedActions[kv.Key] = kv.Value;
            }
        }
        if (incoming.ActionHandles != null)
        {
            foreach (var kv in incoming.ActionHandles)
            {
                // 宽包只补空槽，不覆盖已登记槽位
                if (incomingWide && mergedActions.ContainsKey(kv.Key))
                {
                    continue;
                }
                mergedActions[kv.Key] = kv.Value;
            }
        }

        // The remaining fields prefer the existing value. AvailableActions keeps the longer array,
        // and a tie keeps the existing one.
        return new ModelEntityViewDto
        {
            EntityKey = incomingWide ? existing.EntityKey : incoming.EntityKey,
            EntityToken = !string.IsNullOrWhiteSpace(existing.EntityToken) ? existing.EntityToken : incoming.EntityToken,
            ShapeId = existing.ShapeId > 0 ? existing.ShapeId : incoming.ShapeId,
            AdvancedShapeId = existing.AdvancedShapeId ?? incoming.AdvancedShapeId,
            ActorFileId = !string.IsNullOrWhiteSpace(existing.ActorFileId) ? existing.ActorFileId : incoming.ActorFileId,
            AvailableActions = (existing.AvailableActions?.Length ?? 0) >= (incoming.AvailableActions?.Length ?? 0)
                ? existing.AvailableActions
                : incoming.AvailableActions,
            NativeAbsentActions = existing.NativeAbsentActions ?? incoming.NativeAbsentActions,
            ActionHandles = mergedActions.Count > 0 ? mergedActions : existing.ActionHandles ?? incoming.ActionHandles,
            WeaponActionHandles = existing.WeaponActionHandles ?? incoming.WeaponActionHandles,
            SecondaryWeaponActionHandles = existing.SecondaryWeaponActionHandles ?? incoming.SecondaryWeaponActionHandles,
            AvatarSmallRef = existing.AvatarSmallRef ?? incoming.AvatarSmallRef,
            AvatarMediumRef = existing.AvatarMediumRef ?? incoming.AvatarMediumRef,
            AvatarLargeRef = existing.AvatarLargeRef ?? incoming.AvatarLargeRef,
            PortraitRef = existing.PortraitRef ?? incoming.PortraitRef,
            PortraitPpRef = existing.PortraitPpRef ?? incoming.PortraitPpRef,
            Emotes = existing.Emotes ?? incoming.Emotes
        };
    }

    /// <summary>
    /// Incoming values win field by field here, which is the reverse of the actor-file merge.
    /// </summary>
    private static ModelEntityViewDto MergeViewLocked(ModelEntityViewDto existing, ModelEntityViewDto incoming)
    {
        // 形象切换：两侧都有 shape 且不同。
        bool shapeChanged = incoming.ShapeId > 0 && existing.ShapeId > 0 && incoming.ShapeId != existing.ShapeId;
        // 形象切换或句柄冲突时整段替换动作句柄，否则按键叠加。
        var conflictingLayerHandles = shapeChanged || HasConflictingHandle(existing.ActionHandles, incoming.ActionHandles);
        // One flag governs all three layers, so a conflict in the base handles also replaces the
        // weapon layers wholesale. For example, existing {stand:A, walk:B} plus incoming {stand:C}
        // conflicts and gives {stand:C}; incoming {run:D} does not conflict and gives {stand:A,
        // walk:B, run:D}.
        var mergedActions = MergeHandleDict(existing.ActionHandles, incoming.ActionHandles, conflictingLayerHandles);
        var mergedWeapon = MergeHandleDict(existing.WeaponActionHandles, incoming.WeaponActionHandles, conflictingLayerHandles);
        var mergedSecondary = MergeHandleDict(existing.SecondaryWeaponActionHandles, incoming.SecondaryWeaponActionHandles, conflictingLayerHandles);
        var mergedEmotes = existing.Emotes;
        var incomingEmotes = incoming.Emotes;
        // An empty incoming emote dictionary counts as absent and keeps the old emotes, unless the
        // shape changed.
        if (incomingEmotes != null && incomingEmotes.Count > 0)
        {
            // 有新表情集时整张替换。
            mergedEmotes = new Dictionary<string, OfficialAssetRefDto>(incoming.Emotes, System.StringComparer.Ordinal);
        }
        else if (shapeChanged)
        {
            // 形象切换且未下发表情时清除旧形象表情。
            mergedEmotes = null;
        }

        // On a shape change, shape-specific fields that the incoming view omits (avatars,
        // portraits, voice and native-absent actions) are cleared rather than inherited. A missing
        // cosmetic summary is always inherited.
        return new ModelEntityViewDto
        {
            EntityKey = incoming.EntityKey,
            EntityToken = !string.IsNullOrWhiteSpace(incoming.EntityToken) ? incoming.EntityToken : existing.EntityToken,
            ShapeId = incoming.ShapeId > 0 ? incoming.ShapeId : existing.ShapeId,
            AdvancedShapeId = incoming.AdvancedShapeId ?? existing.AdvancedShapeId,
            ActorFileId = !string.IsNullOrWhiteSpace(incoming.ActorFileId) ? incoming.ActorFileId : existing.ActorFileId,
            AvailableActions = incoming.AvailableActions != null && incoming.AvailableActions.Length > 0 ? incoming.AvailableActions : existing.AvailableActions,
            NativeAbsentActions = incoming.NativeAbsentActions != null && incoming.NativeAbsentActions.Length > 0 ? incoming.NativeAbsentActions : (shapeChanged ? null : existing.NativeAbsentActions),
            ActionHandles = mergedActions,
            WeaponActionHandles = mergedWeapon,
            SecondaryWeaponActionHandles = mergedSecondary,
            AvatarSmallRef = incoming.AvatarSmallRef ?? (shapeChanged ? null : existing.AvatarSmallRef),
            AvatarMediumRef = incoming.AvatarMediumRef ?? (shapeChanged ? null : existing.AvatarMediumRef),
            AvatarLargeRef = incoming.AvatarLargeRef ?? (shapeChanged ? null : existing.AvatarLargeRef),
            PortraitRef = incoming.PortraitRef ?? (shapeChanged ? null : existing.PortraitRef),
            PortraitPpRef = incoming.PortraitPpRef ?? (shapeChanged ? null : existing.PortraitPpRef),
            Emotes = mergedEmotes,
            VoiceShapeId = incoming.VoiceShapeId ?? (shapeChanged ? null : existing.VoiceShapeId),
            CosmeticSummary = incoming.CosmeticSummary ?? existing.CosmeticSummary
        };
    }

    private static bool HasConflictingHandle(Dictionary<string, string> existing, Dictionary<string, string> incoming)
    {
        // A side that is missing or empty can never conflict.
        if (existing == null || existing.Count == 0 || incoming == null || incoming.Count == 0)
        {
            return false;
        }

        foreach (var kv in incoming)
        {
            // A conflict needs both values to be non-empty and to differ ordinally. New keys and
            // empty incoming values do not count.
            if (!string.IsNullOrEmpty(kv.Value) && existing.TryGetValue(kv.Key, out var prior) &&
                !string.IsNullOrEmpty(prior) && !string.Equals(prior, kv.Value, System.StringComparison.Ordinal))
            {
                return true;
            }
        }

        return false;
    }

    private static Dictionary<string, string> MergeHandleDict(
        Dictionary<string, string> existing,
        Dictionary<string, string> incoming,
        bool replaceOnIncoming)
    {
        // When there is nothing incoming, the existing dictionary instance itself is returned, so
        // the merged view shares it with the previous view.
        if (incoming == null || incoming.Count == 0)
        {
            return existing;
        }

        // 需替换或无旧值时整段替换；否则按键叠加，保留未列出的槽位。
        if (replaceOnIncoming || existing == null || existing.Count == 0)
        {
            // Builds a new dictionary, so the stored view does not share the incoming DTO's
            // dictionary instance.
            return new Dictionary<string, string>(incoming, System.StringComparer.Ordinal);
        }

        // In additive mode, empty incoming values are skipped and cannot blank an existing slot.
        var merged = new Dictionary<string, string>(existing, System.StringComparer.Ordinal);
        foreach (var kv in incoming)
        {
            if (!string.IsNullOrEmpty(kv.Value))
            {
                merged[kv.Key] = kv.Value;
            }
        }

        return merged;
    }

    private static void RegisterAliasLocked(string alias, ModelEntityViewDto view, bool allowOverwrite)
    {
        if (string.IsNullOrWhiteSpace(alias))
        {
            return;
        }

        var trimmed = alias;
        var halfWidth = ToHalfWidthParen(trimmed);
        var fullWidth = ToFullWidthParen(trimmed);
        // The three keys often coincide. For "Bow(2)" they are "Bow(2)", "Bow(2)" and "Bow（2）";
        // writing the same key twice is harmless.
        string[] keys = { trimmed, halfWidth, fullWidth };
        foreach (var key in keys)
        {
            if (string.IsNullOrWhiteSpace(key))
            {
                continue;
            }

            // Without overwrite, the first view registered under a key keeps it.
            if (allowOverwrite || !ViewsByModelAlias.ContainsKey(key))
            {
                ViewsByModelAlias[key] = view;
            }

            // A shape is recorded only when positive, so an alias can keep a shape from an earlier
            // view while ViewsByModelAlias is updated.
            if (view.ShapeId > 0 && (allowOverwrite || !ShapeByModelAlias.ContainsKey(key)))
            {
                ShapeByModelAlias[key] = view.ShapeId;
            }
        }
    }

    /// <summary>从 entity_key（kind:value，value 可带 |限定）提取模型别名；
    /// 纯数字 object_id 不作别名；isQualified 表示含 | 限定段。</summary>
    private static bool TryExtractModelAliasFromEntityKey(string entityKey, out string alias, out bool isQualified)
    {
        alias = string.Empty;
        isQualified = false;
        // A colon at index 0, or as the last character, means there is no kind or no value, so no
        // alias is produced.
        var colon = entityKey.IndexOf(':');
        if (colon <= 0 || colon + 1 >= entityKey.Length)
        {
            return false;
        }

        var kind = entityKey[..colon];
        var value = entityKey[(colon + 1)..];
        // For the listed kinds, a purely numeric value is an object id, so "char:1024" yields no
        // alias.
        if ((kind == "char" || kind == "pet" || kind == "map_player" || kind == "battle_unit" || kind == "content_npc")
            && value.IndexOf(':') <= 0 && long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out _))
        {
            return false; // 纯 object_id 形态无需别名
        }

        // For example "kind:Name|x" sets isQualified and reduces the value to "Name".
        var qualifierIndex = value.IndexOf('|');
        if (qualifierIndex >= 0)
        {
            isQualified = true;
            value = value[..qualifierIndex];
        }
        // Numeric values of any kind are rejected once the qualifier is removed, for example
        // "item:77|a".
        if (string.IsNullOrWhiteSpace(value) ||
            long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out _))
        {
            return false;
        }

        alias = value;
        return true;
    }

    /// <summary>actor_file_id 字典键：统一斜杠、去掉前缀与空白。</summary>
    private static string NormalizeActorFileKey(string actorFileId)
    {
        // Backslashes become slashes, then surrounding whitespace and leading slashes are removed.
        // For example "/official_battle/actors/hero.json" becomes "hero.json". The prefix match
        // ignores case, and other prefixes are kept.
        var key = actorFileId.Replace('\\', '/').Trim().TrimStart('/');
        if (key.StartsWith("official_battle/actors/", System.StringComparison.OrdinalIgnoreCase))
        {
            key = key["official_battle/actors/".Length..];
        }

        return key;
    }

    /// <summary>按 entity_key 或别名取视图元数据，不触发下载。</summary>
    public static bool TryGetView(string entityKey, out ModelEntityViewDto view)
    {
        if (string.IsNullOrWhiteSpace(entityKey))
        {
            view = null;
            return false;
        }

        lock (Gate)
        {
            // Tries the exact entity key, then the alias as given. Unlike TryFindViewLocked, it
            // does not try bracket variants or shape ids.
            if (ViewsByEntityKey.TryGetValue(entityKey, out view))
            {
                return true;
            }

            if (ViewsByModelAlias.TryGetValue(entityKey, out view))
            {
                return true;
            }
        }

        view = null;
        return false;
    }

    /// <summary>按 entity_key→别名 查本地缓存的 ShapeId。</summary>
    public static bool TryGetCachedShape(string modelOrKey, out int shapeId)
    {
        shapeId = 0;
        if (string.IsNullOrWhiteSpace(modelOrKey))
        {
            return false;
        }

        lock (Gate)
        {
            // The entity-key view counts only if its shape is positive. Otherwise alias shapes are
            // tried with the key as given, then in half-width form, then in full-width form.
            if (ViewsByEntityKey.TryGetValue(modelOrKey, out var view) && view.ShapeId > 0)
            {
                shapeId = view.ShapeId;
                return true;
            }

            if (ShapeByModelAlias.TryGetValue(modelOrKey, out shapeId) && shapeId > 0)
            {
                return true;
            }

        // 半角/全角括号双向兼容
        if (ShapeByModelAlias.TryGetValue(ToHalfWidthParen(modelOrKey), out shapeId) && shapeId > 0)
        {
            return true;
        }

        if (ShapeByModelAlias.TryGetValue(ToFullWidthParen(modelOrKey), out shapeId) && shapeId > 0)
        {
            return true;
        }
        }

        return false;
    }

    /// <summary>返回本地缓存视图的 available_actions，无网络请求。</summary>
    public static string[] GetCachedAvailableActions(string modelOrKey)
    {
        if (string.IsNullOrWhiteSpace(modelOrKey))
        {
            return System.Array.Empty<string>();
        }

        lock (Gate)
        {
            // A null AvailableActions becomes an empty array. When present, the view's own array
            // is returned.
            if (TryFindViewLocked(modelOrKey, out var view)) return view.AvailableActions ?? System.Array.Empty<string>();
        }

        return System.Array.Empty<string>();
    }

    /// <summary>该动作是否在视图的 native_absent_actions 中。</summary>
    public static bool IsNativeAbsent(string entityKey, string actionOrSlot)
    {
        if (string.IsNullOrWhiteSpace(entityKey) || string.IsNullOrWhiteSpace(actionOrSlot))
        {
            return false;
        }

        // Both the normalized slot and the raw name are compared, ignoring case, so a list holding
        // "attack" matches input "Attack.was".
        var slot = NormalizeSlot(actionOrSlot);
        lock (Gate)
        {
            if (TryFindViewLocked(entityKey, out var view) && view.NativeAbsentActions is { Length: > 0 } absent)
            {
                for (var i = 0; i < absent.Length; i++)
                {
                    if (string.Equals(absent[i], slot, System.StringComparison.OrdinalIgnoreCase)
                        || string.Equals(absent[i], actionOrSlot, System.StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
            }
        }

        return false;
    }

    /// <summary>
    /// The caller must hold Gate. Lookup order is entity key, alias as given, alias in half-width
    /// form, alias in full-width form, and finally numeric input as a shape id; "4012" can resolve
    /// through ViewsByShape when no key or alias matches.
    /// </summary>
    private static bool TryFindViewLocked(string key, out ModelEntityViewDto view)
    {
        if (ViewsByEntityKey.TryGetValue(key, out view)) return true;
        if (ViewsByModelAlias.TryGetValue(key, out view)) return true;
        // 半角/全角括号双向兼容
        if (ViewsByModelAlias.TryGetValue(ToHalfWidthParen(key), out view)) return true;
        if (ViewsByModelAlias.TryGetValue(ToFullWidthParen(key), out view)) return true;
        if (int.TryParse(key, NumberStyles.Integer, CultureInfo.InvariantCulture, out var shape) && ViewsByShape.TryGetValue(shape, out view))
        {
            return true;
        }

        view = null;
        return false;
    }

    /// <summary>按句柄取绑定（含过期检查）。</summary>
    public static bool TryGetBinding(string handle, out ModelBindingDto dto)
    {
        if (string.IsNullOrWhiteSpace(handle))
        {
            dto = null;
            return false;
        }

        // Read before the lock, so the expiry check uses the time of the call.
        long nowUnix = System.DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        lock (Gate)
        {
            if (!BindingsByHandle.TryGetValue(handle, out dto))
            {
                return false;
            }

            // Expired bindings are removed lazily on read. Cached readers for the handle stay in
            // place until TryLoadHandle hits them.
            if (IsExpiredLocked(dto.ExpiresAt, nowUnix))
            {
                BindingsByHandle.Remove(handle);
                dto = null;
                return false;
            }

            return true;
        }
    }

    /// <summary>动作槽 → 句柄。按 ActionHandles 的实际键解析（武器层解析 WeaponActionHandles）。</summary>
    public static bool TryResolveActionHandle(ModelEntityViewDto view, string actionOrSlot, out string handle, bool weaponLayer = false, bool secondaryWeapon = false)
    {
        handle = string.Empty;
        if (view == null)
        {
            return false;
        }

        // When both flags are set, the secondary weapon layer wins over the weapon layer.
        var handles = secondaryWeapon ? view.SecondaryWeaponActionHandles : weaponLayer ? view.WeaponActionHandles : view.ActionHandles;
        if (handles == null || handles.Count == 0)
        {
            return false;
        }

        // Lookup order is: normalized slot, raw name exactly, a case-insensitive scan over the raw
        // name, then the fallback chain. The scan covers dictionaries whose comparer is
        // case-sensitive.
        var slot = NormalizeSlot(actionOrSlot);
        if (handles.TryGetValue(slot, out var h) && !string.IsNullOrEmpty(h))
        {
            handle = h;
            return true;
        }

        if (!string.IsNullOrEmpty(actionOrSlot) && handles.TryGetValue(actionOrSlot, out h) && !string.IsNullOrEmpty(h))
        {
            handle = h;
            return true;
        }

        if (!string.IsNullOrEmpty(actionOrSlot))
        {
            foreach (var kv in handles)
            {
                if (!string.IsNullOrEmpty(kv.Value) && string.Equals(kv.Key, actionOrSlot, System.StringComparison.OrdinalIgnoreCase))
                {
                    handle = kv.Value;
                    return true;
                }
            }
        }

        // 缺动作时回退基础动作链
        string[] fallbacks = slot switch
        {
            "stand" => new[] { "idle" },
            "idle" => new[] { "stand" },
            "move" => new[] { "walk", "stand", "idle" },
            "back" => new[] { "walk", "idle", "stand" },
            "attack2" => new[] { "attack", "magic", "idle", "stand" },
            "attackb" or "attackc" or "attackd" or "attacke" or "attackf" => new[] { "attack", "attack2", "magic", "idle", "stand" },
            "magic2" => new[] { "magic", "attack", "idle", "stand" },
            "die" => new[] { "hit", "idle", "stand" },
            _ => System.Array.Empty<string>()
        };
        // The chain is chosen from the normalized slot only, and the first non-empty handle wins.
        // For example "attack5" maps to attackd; if that is missing, it tries attack, attack2,
        // magic, idle and then stand. Slots such as walk, hit and defend have no fallback.
        foreach (var fb in fallbacks)
        {
            if (handles.TryGetValue(fb, out h) && !string.IsNullOrEmpty(h))
            {
                handle = h;
                return true;
            }
        }

        return false;
    }

    /// <summary>实体视图 + 动作/武器层 → 加载动作 WasReader。</summary>
    internal static bool TryLoadEntityAction(string entityKey, string actionOrSlot, float[] dyeBands, out WasReader reader, bool weaponLayer = false, bool secondaryWeapon = false)
    {
        reader = null;
        if (string.IsNullOrWhiteSpace(entityKey))
        {
            return false;
        }

        ModelEntityViewDto view;
        lock (Gate)
        {
            // Only the view lookup happens under the lock. Handle resolution and decoding use the
            // view object after the lock is released.
            TryFindViewLocked(entityKey, out view);
        }

        if (view == null)
        {
            return false;
        }

        if (!TryResolveActionHandle(view, actionOrSlot, out var handle, weaponLayer, secondaryWeapon))
        {
            return false;
        }

        return TryLoadHandle(handle, dyeBands, out reader);
    }

    /// <summary>模型键 → 加载动作 WasReader。键形态："handle:" 前缀的句柄串，或 entity_key/别名。</summary>
    internal static bool TryLoadByModelKey(string modelKey, string actionOrSlot, float[] dyeBands, out WasReader reader)
    {
        reader = null;
        if (string.IsNullOrWhiteSpace(modelKey))
        {
            return false;
        }

        // "handle:abc" loads handle "abc" directly and ignores actionOrSlot.
        if (modelKey.StartsWith("handle:", System.StringComparison.Ordinal))
        {
            return TryLoadHandle(modelKey["handle:".Length..], dyeBands, out reader);
        }

        return TryLoadEntityAction(modelKey, actionOrSlot, dyeBands, out reader);
    }

    /// <summary>actor_file_id → 动作句柄（兼容带 .json 后缀的写法）。</summary>
    public static bool TryGetActorSlotHandle(string actorFileId, string actionOrSlot, out string handle)
    {
        handle = string.Empty;
        if (string.IsNullOrWhiteSpace(actorFileId))
        {
            return false;
        }

        var actorKey = NormalizeActorFileKey(actorFileId);
        ModelEntityViewDto view;
        lock (Gate)
        {
            // Tries the normalized key first, then the same key without ".json".
            if (!ViewsByActorFile.TryGetValue(actorKey, out view) && actorKey.EndsWith(".json", System.StringComparison.OrdinalIgnoreCase))
            {
                ViewsByActorFile.TryGetValue(actorKey[..^5], out view);
            }
        }

        // A view that is not found, or a slot that resolves nowhere, both yield false with handle
        // left empty.
        return view != null && TryResolveActionHandle(view, actionOrSlot, out handle);
    }

    /// <summary>组装键（官服组装/actor/{actor_file}/{slot}.was）→ 动作句柄。</summary>
    public static bool TryResolveAssemblyKey(string assemblyKey, out string handle)
    {
        handle = string.Empty;
        if (string.IsNullOrWhiteSpace(assemblyKey))
        {
            return false;
        }

        // Separators are normalized like actor file keys. The prefix check is ordinal and the
        // ".was" check ignores case. For a key of the prefix followed by "a/b/walk.was", the body
        // is "a/b/walk".
        var key = assemblyKey.Replace('\\', '/').Trim().TrimStart('/');
        if (!key.StartsWith("官服组装/actor/", System.StringComparison.Ordinal) || !key.EndsWith(".was", System.StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var body = key["官服组装/actor/".Length..^4];
        var slash = body.LastIndexOf('/');
        // At least one character must sit on each side of the last slash, so the body above splits
        // into actor file "a/b" and slot "walk".
        if (slash <= 0 || slash + 1 >= body.Length)
        {
            return false;
        }

        return TryGetActorSlotHandle(body[..slash], body[(slash + 1)..], out handle);
    }

    /// <summary>组装键 → 绑定。</summary>
    public static bool TryResolveAssemblyBinding(string assemblyKey, out ModelBindingDto dto)
    {
        dto = null;
        // The binding lookup also enforces expiry, so a resolvable but expired handle returns
        // false.
        return TryResolveAssemblyKey(assemblyKey, out var handle) && TryGetBinding(handle, out dto);
    }

    /// <summary>actor_file_id + 动作槽加载 WasReader，同时返回绑定。</summary>
    public static bool TryLoadActorSlot(string actorFileId, string actionOrSlot, out WasReader reader, out ModelBindingDto binding, float[] dyeBands = null)
    {
        reader = null;
        binding = null;
        // The binding is fetched here so it can be returned to the caller; TryLoadHandle then
        // checks it again for the cache.
        if (!TryGetActorSlotHandle(actorFileId, actionOrSlot, out var handle))
        {
            return false;
        }

        if (!TryGetBinding(handle, out binding))
        {
            return false;
        }

        return TryLoadHandle(handle, dyeBands, out reader);
    }

    /// <summary>entity_key（或回退查询键）→ WasReader；都未命中时请求补发并返回占位 reader。</summary>
    internal static bool TryLoadOrPlaceholder(string entityKey, string fallbackQueryKey, string actionOrSlot, float[] dyeBands, out WasReader reader, out bool isPlaceholder, System.Action onReady = null)
    {
        // A real load is tried with the entity key first, then with the fallback key.
        if (!string.IsNullOrWhiteSpace(entityKey) && TryLoadEntityAction(entityKey, actionOrSlot, dyeBands, out reader)) { isPlaceholder = false; return true; }
        if (!string.IsNullOrWhiteSpace(fallbackQueryKey) && TryLoadEntityAction(fallbackQueryKey, actionOrSlot, dyeBands, out reader)) { isPlaceholder = false; return true; }

        // 请求源：优先回退查询键，其次合法的 entity_key。
        string placeholderSource = !string.IsNullOrWhiteSpace(fallbackQueryKey) ? fallbackQueryKey
            : (!string.IsNullOrWhiteSpace(entityKey) && DORSAREN.Net.ModelBindingClient.IsValidBusinessKey(entityKey) ? entityKey : null);
        // The request names the normalized slot and passes onReady through. When neither key is
        // usable, no request is made, but a placeholder is still returned.
        if (!string.IsNullOrEmpty(placeholderSource))
        {
            DORSAREN.Net.ModelBindingClient.Request(placeholderSource, new[] { NormalizeSlot(actionOrSlot) }, onReady);
        }

        reader = PlaceholderSpriteFactory.GetOrCreatePlaceholderReader();
        isPlaceholder = true;
        return true;
    }

    /// <summary>按句柄加载 WasReader：命中内部缓存返回已解码实例。</summary>
    public static bool TryLoadHandle(string handle, float[] dyeBands, out WasReader reader)
    {
        reader = null;
        if (string.IsNullOrWhiteSpace(handle))
        {
            return false;
        }

        // The dye key separates cached decodes of one handle; null and empty bands share the same
        // key.
        string dyeKey = BuildDyeKey(dyeBands);
        ModelBindingDto dto;
        long nowUnix;
        lock (Gate)
        {
            nowUnix = System.DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // On a cache hit whose binding is missing or expired, both the cache entry and the
            // binding are removed and false is returned without trying to rebuild.
            if (ReaderCache.TryGetValue((handle, dyeKey), out var cached))
            {
                // 缓存命中须先核验绑定仍存在且未过期。
                if (BindingsByHandle.TryGetValue(handle, out var owner) && !IsExpiredLocked(owner.ExpiresAt, nowUnix))
                {
                    RenderedHandles.Add(handle);
                    reader = cached;
                    return true;
                }

                ReaderCache.Remove((handle, dyeKey));
                BindingsByHandle.Remove(handle);
                return false;
            }

            if (!BindingsByHandle.TryGetValue(handle, out dto))
            {
                return false;
            }

            if (IsExpiredLocked(dto.ExpiresAt, nowUnix))
            {
                BindingsByHandle.Remove(handle);
                return false;
            }
        }

        // Decoding runs outside the lock so a slow decode does not block other Gate users, which
        // means the binding may be replaced in the meantime.
        WasReader built;
        try
        {
            built = BuildReaderFromBinding(dto, dyeBands);
        }
        catch (System.Exception ex)
        {
            // Any decode exception, including a bad base64 payload, is logged as a warning and
            // turned into false.
            GameLog.W($"[BaseModelHd] 句柄解码失败 handle={handle} sha={dto.Sha256}: {ex.Message}");
            return false;
        }

        // Invalid or zero-frame results are not cached, so the next call tries the decode again.
        if (built == null || !built.IsValid || built.FrameNum == 0)
        {
            return false;
        }

        // 写入前复核绑定仍是同一实例且未过期。
        nowUnix = System.DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        lock (Gate)
        {
            // If the handle was re-ingested during the decode, the dictionary now holds a
            // different DTO instance. The reader built from the old data is then discarded, and
            // the ingest has already evicted older cache entries.
            if (!BindingsByHandle.TryGetValue(handle, out var currentOwner) || !ReferenceEquals(currentOwner, dto)
                || IsExpiredLocked(currentOwner.ExpiresAt, nowUnix))
            {
                return false;
            }

            ReaderCache[(handle, dyeKey)] = built;
            RenderedHandles.Add(handle);
        }

        reader = built;
        return true;
    }

    /// <summary>
    /// Tuple order is known handles, rendered handles, entity-push handles and on-demand handles.
    /// </summary>
    public static ValueTuple<int, int, long, long> GetStats()
    {
        lock (Gate)
        {
            return (BindingsByHandle.Count, RenderedHandles.Count, EntityPushHandles.Count, OnDemandHandles.Count);
        }
    }

    public static void LogStats(string stage)
    {
        var stats = GetStats();
        // Reads the counts under the lock through GetStats and logs them after releasing it.
        GameLog.I($"[BaseModelHd.Stats] stage={stage} unique_handles={stats.Item1} rendered_handles={stats.Item2} entity_push_bindings={stats.Item3} on_demand_bindings={stats.Item4}");
    }

    /// <summary>由绑定构建 WasReader：有图层时走 OfficialModelAssembly 组装，否则读取单个资产；
    /// 下发 FrameTimings 时以其覆盖基础播放时序与方向映射。</summary>
    private static WasReader BuildReaderFromBinding(ModelBindingDto dto, float[] dyeBands)
    {
        // Inline palettes are registered before assembly so that palette lookups by reference can
        // find them.
        if (dto.PaletteColors != null)
        {
            OfficialModelAssembly.RegisterInlinePalettes(dto.PaletteColors);
        }

        WasReader assembled;
        // Layered bindings go through assembly. The MaxFrames cap applies only on the single-asset
        // path.
        if (dto.Layers is { Length: > 0 })
        {
            assembled = OfficialModelAssembly.LoadFromModelBinding(dto, dyeBands);
        }
        else
        {
            var data = OfficialAssetLibrary.Read(OfficialAssetLibrary.Describe(dto.Sha256));
            var palette = ResolveInlineOrRegisteredPalette(dto);
            // With a resolved palette, the official-palette reader is used; otherwise the raw
            // bytes are read with the dye bands only.
            assembled = palette != null
                ? WasReader.WithOfficialPalette(data, palette, dyeBands, null)
                : WasReader.FromBytes(data, dyeBands);
            if (dto.MaxFrames > 0)
            {
                assembled = WasReader.WithFrameCap(assembled, dto.MaxFrames);
            }
        }

        // Sent timings replace base playback on both the layered and the single-asset path.
        if (dto.FrameTimings is { Length: > 0 })
        {
            var frames = new WasReader.DescriptionFrame[dto.FrameTimings.Length];
            for (var i = 0; i < dto.FrameTimings.Length; i++)
            {
                var ft = dto.FrameTimings[i];
                // Values are clamped into the byte and ushort ranges: Frame 300 becomes 255 and
                // WaitTime -1 becomes 0.
                frames[i] = new WasReader.DescriptionFrame(
                    (byte)System.Math.Clamp(ft.Frame, 0, 255),
                    (byte)System.Math.Clamp(ft.WaitTime, 0, 255),
                    (ushort)System.Math.Clamp(ft.Attributes, 0, 65535),
                    (ushort)System.Math.Clamp(ft.Reserved, 0, 65535),
                    null,
                    null);
            }

            var extra = string.IsNullOrEmpty(dto.ExtraDataBase64)
                ? System.Array.Empty<byte>()
                : System.Convert.FromBase64String(dto.ExtraDataBase64);
            var baseDesc = new WasReader.AnimationDescription(frames, extra, 0);
            // The direction map is sized against the built reader's direction count.
            var dirMap = ResolveDirectionMap(dto, assembled.DirectionNum);
            assembled = WasReader.WithBasePlayback(assembled, baseDesc, dirMap);
        }

        return assembled;
    }

    /// <summary>取调色板：优先绑定内联颜色，否则查已登记的调色板。</summary>
    private static uint[] ResolveInlineOrRegisteredPalette(ModelBindingDto dto)
    {
        // PaletteRef is preferred; otherwise the Palettes entry with key 0 is used.
        var paletteRef = dto.PaletteRef;
        if (string.IsNullOrEmpty(paletteRef) && dto.Palettes != null)
        {
            dto.Palettes.TryGetValue(0, out paletteRef);
        }

        if (string.IsNullOrEmpty(paletteRef))
        {
            return null;
        }

        // Inline colours must be non-empty to be used; otherwise the registered palettes are
        // queried.
        if (dto.PaletteColors != null && dto.PaletteColors.TryGetValue(paletteRef, out var inline) && inline != null && inline.Length > 0)
        {
            return inline;
        }

        return OfficialModelAssembly.TryGetPalette(paletteRef, out var palette) ? palette : null;
    }

    /// <summary>direction_map 满 8 槽时原样返回；否则逐槽取下发值（缺位用槽号）对资产方向数取模。</summary>
    private static int[] ResolveDirectionMap(ModelBindingDto dto, int readerDirectionCount)
    {
        // A reader direction count below 1 is treated as 1, so the modulus never divides by zero.
        var rotCount = System.Math.Max(1, readerDirectionCount);
        // An array of 8 or more entries is returned as is and is not reduced modulo the direction
        // count.
        if (dto.DirectionMap is { Length: >= 8 })
        {
            return dto.DirectionMap;
        }

        var map = new int[8];
        for (var i = 0; i < 8; i++)
        {
            // For example, map {0,1,2} with 4 directions gives {0,1,2,3,0,1,2,3}; a sent value of
            // 5 becomes 1.
            map[i] = dto.DirectionMap != null && i < dto.DirectionMap.Length
                ? dto.DirectionMap[i] % rotCount
                : i % rotCount;
        }

        return map;
    }

    /// <summary>从读取器的基础描述时序生成站立动作快照（等待帧按 1/30 秒换算）。</summary>
    public static bool TryStandAction(WasReader reader, out OfficialModelAliases.StandAction action)
    {
        // Placeholder readers and readers without base timings yield no stand action.
        if (reader == null || PlaceholderSpriteFactory.IsPlaceholder(reader)
            || reader.BaseDescription == null || reader.BaseDescription.Frames.Length == 0)
        {
            action = default;
            return false;
        }

        // Wait times are counted in thirtieths of a second, so a wait of 3 becomes 0.1 seconds.
        action = new OfficialModelAliases.StandAction(
            reader.BaseDescription.Frames.Select(f => (int)f.Frame).ToArray(),
            reader.BaseDescription.Frames.Select(f => f.WaitTime * (1.0 / 30.0)).ToArray());
        return true;
    }

    private static bool IsExpiredLocked(long expiresAt, long nowUnix)
    {
        // Zero or negative means the binding never expires.
        if (expiresAt <= 0)
        {
            return false;
        }

        // 大于 1e12 视为毫秒时间戳。
        var cacheExpiredAt = expiresAt > 1000000000000L ? expiresAt / 1000L : expiresAt;
        // For example 1000000000001 is read as milliseconds and becomes 1000000000 seconds. A
        // binding counts as expired once that time is less than or equal to now.
        return cacheExpiredAt <= nowUnix;
    }

    private static string BuildDyeKey(float[] dyeBands)
    {
        if (dyeBands == null || dyeBands.Length == 0)
        {
            return string.Empty;
        }

        // Uses invariant culture, joined with commas, so bands {0.5, 1} give "0.5,1".
        return string.Join(",", dyeBands.Select(v => v.ToString("R", CultureInfo.InvariantCulture)));
    }

    /// <summary>
    /// Lists the canonical slots in a fixed order; the set is the same as the target values of the
    /// alias table.
    /// </summary>
    public static readonly string[] CanonicalActionOrder =
    {
        "stand", "walk", "idle", "attack", "attack2", "attackb", "attackc", "attackd",
        "attacke", "attackf", "magic", "magic2", "defend", "hit", "die", "move", "back"
    };

    /// <summary>
    /// Guards every collection below; none of them may be read or written without holding it.
    /// </summary>
    private static readonly object Gate = new();
    /// <summary>
    /// Handles are compared ordinally and are case-sensitive, unlike the view indexes.
    /// </summary>
    private static readonly Dictionary<string, ModelBindingDto> BindingsByHandle =
        new(System.StringComparer.Ordinal);
    /// <summary>
    /// Entity keys, actor-file keys and aliases are all compared case-insensitively.
    /// </summary>
    private static readonly Dictionary<string, ModelEntityViewDto> ViewsByEntityKey = new(System.StringComparer.OrdinalIgnoreCase);
    private static readonly Dictionary<string, ModelEntityViewDto> ViewsByActorFile = new(System.StringComparer.OrdinalIgnoreCase);
    private static readonly Dictionary<int, ModelEntityViewDto> ViewsByShape = new();
    private static readonly Dictionary<string, ModelEntityViewDto> ViewsByModelAlias = new(System.StringComparer.OrdinalIgnoreCase);
    private static readonly Dictionary<string, int> ShapeByModelAlias = new(System.StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Each handle can hold one decoded reader per distinct dye key.
    /// </summary>
    private static readonly Dictionary<(string Hd, string DyeKey), WasReader> ReaderCache = new();
    /// <summary>
    /// These three sets feed only the statistics, and are emptied only by the session clear.
    /// </summary>
    private static readonly HashSet<string> RenderedHandles = new(System.StringComparer.Ordinal);
    private static readonly HashSet<string> EntityPushHandles = new(System.StringComparer.Ordinal);
    private static readonly HashSet<string> OnDemandHandles = new(System.StringComparer.Ordinal);
}
