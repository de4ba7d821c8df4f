/*
 * Picks a real, cached character model to stand in for an actor whose own model cannot play a
 * requested action. TryResolveSubstituteEmoteAction drives the work. It builds an ordered chain of
 * substitute shape ids from the source id, the actor name and the candidate keys. It then expands
 * each id into lookup keys and asks OfficialModelLoader for the action. A first pass tries the
 * requested slots, but only on shapes whose cached action list permits them. A second pass retries
 * every shape with base actions chosen by emote type.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Lordemex.SharedLogic.MovieScript;
using Godot;

/// <summary>
/// 电影角色模型序列化降级解析器。
/// 核心目标：角色入场时绝不渲染六边形等占位符，一律使用已缓存的真角色模型按动作序列化降级。
/// </summary>
public static class MovieActorFallbackModelResolver
{
    /// <summary>
    /// 解析替代的全动作角色体型；无法解析时兜底为逍遥生。
    /// </summary>
    public static int ResolveSubstituteShapeId(int shapeId, string actorName = null, IReadOnlyList<string> candidateKeys = null)
    {
        // When shapeId is not positive, the id comes from the first numeric candidate key instead,
        // so a caller holding only a key such as "npc:2145" still gets a resolution.
        int resolved = MovieScriptConstants.ResolveSubstituteFullActionShape(
            shapeId > 0 ? shapeId : ExtractShapeIdFromCandidateKeys(candidateKeys),
            actorName);
        // Any non-positive result falls through to shape 1, including when neither shapeId nor the
        // keys yield an id.
        if (resolved > 0) return resolved;
        // 兜底：逍遥生(1)
        return 1;
    }

    /// <summary>
    /// 构建有序替代候选链：优先几何近似，随后按体型/动作类型降级。
    /// </summary>
    public static int[] BuildSubstituteShapeChain(int sourceShapeId, string actorName = null, IReadOnlyList<string> candidateKeys = null)
    {
        // Ids are kept in order of preference. The first insertion fixes an id's position, and
        // later adds of the same id are ignored.
        List<int> chain = new List<int>(8);
        void AddUnique(int sid)
        {
            // Non-positive ids and the source id itself are dropped, so an actor is never offered
            // its own shape as a substitute.
            if (sid <= 0 || sid == sourceShapeId) return;
            if (!chain.Contains(sid)) chain.Add(sid);
        }

        // ResolveSubstituteShapeId never returns less than 1, so the primary leads the chain
        // unless it equals the source.
        int primary = ResolveSubstituteShapeId(sourceShapeId, actorName, candidateKeys);
        AddUnique(primary);

        // 少儿优先
        if (primary >= 101 && primary <= 106)
        {
            // In the child range the even ids are taken as male; male children step to 10 and then
            // 1, the others to 12 and then 211.
            bool male = primary == 102 || primary == 104 || primary == 106;
            AddUnique(male ? 10 : 12); // 龙太子/玄彩娥
            AddUnique(male ? 1 : 211); // 逍遥生/桃夭夭
        }
        else if (primary >= 2000 && primary <= 19999)
        {
            // 怪物优先
            AddUnique(2145);
            AddUnique(18420);
            AddUnique(9);     // 神天兵
            AddUnique(5);     // 巨魔王
        }

        // 按角色名推断性别做第二降级
        if (!string.IsNullOrWhiteSpace(actorName) && ContainsAny(actorName, "女", "姐", "妹", "娘", "母", "后", "妃", "姬", "娥", "夭", "仙", "夫人", "姑娘", "丫", "狐", "骨", "燕"))
        {
            // Example: primary 104 with the name "小妹" gives 104 and 10 from the child branch, then
            // 1. This branch then adds 11, 211 and 3, and its 1 is skipped as a repeat, giving
            // [104, 10, 1, 11, 211, 3].
            AddUnique(11);  // 舞天姬
            AddUnique(211); // 桃夭夭
            AddUnique(3);   // 飞燕女
            AddUnique(1);   // 逍遥生(体型兜底)
        }
        else
        {
            // Example: primary 2145 with a name lacking every keyword gives [2145, 18420, 9, 5, 1,
            // 2, 11], because the repeated 2145 and 9 are skipped.
            AddUnique(1);  // 逍遥生
            AddUnique(2);  // 剑侠客
            AddUnique(9);  // 神天兵
            AddUnique(11); // 舞天姬
        }

        // The chain is never empty: each name branch adds four distinct ids, and at most one of
        // them can equal the source.
        return chain.ToArray();
    }

    /// <summary>
    /// Indexed by shapeId - 1 for ids 1 to 12.
    /// </summary>
    private static readonly string[] ClassicHeroNames12 =
    {
        "逍遥生", "剑侠客", "飞燕女", "英女侠", "巨魔王", "虎头怪",
        "狐美人", "骨精灵", "神天兵", "龙太子", "舞天姬", "玄彩娥"
    };

    /// <summary>
    /// Shape ids found here get name-based keys ahead of the numeric ones.
    /// </summary>
    private static readonly Dictionary<int, string> FullActionHeroNames = new()
    {
        [1] = "逍遥生", [2] = "剑侠客", [3] = "飞燕女", [4] = "英女侠",
        [5] = "巨魔王", [6] = "虎头怪", [7] = "狐美人", [8] = "骨精灵", [9] = "神天兵", [10] = "龙太子", [11] = "舞天姬", [12] = "玄彩娥",
        [201] = "偃无师", [203] = "巫蛮儿", [205] = "杀破狼", [207] = "鬼潇潇", [208] = "影精灵", [209] = "羽灵神", [211] = "桃夭夭", [212] = "孙小圣"
    };

    public static readonly int[] FullActionHeroShapes =
    {
        1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12,
        201, 203, 205, 207, 208, 209, 211, 212
    };

    public static readonly int[] ChildSubstituteShapes =
    {
        101, 102, 103, 104, 105, 106
    };

    public static readonly int[] FullActionNpcCreatureShapes =
    {
        2001, 2006, 2038, 2061, 3128, 3259, 2145, 18420
    };

    /// <summary>
    /// 替代解析结果：供 loader 直接携带 LoadedModelAction 填充槽位，避免再次查找。
    /// </summary>
    public readonly record struct SubstituteResolution(
        int SubstituteShapeId,
        string SubstituteModelKey,
        string Reason,
        LoadedModelAction LoadedAction);

    /// <summary>
    /// 构造替代模型候选 key 列表（角色名优先，随后按编号格式）。
    /// </summary>
    public static string[] BuildOfficialSubstituteKeys(int shapeId)
    {
        // Non-positive ids yield no keys at all.
        if (shapeId <= 0) return Array.Empty<string>();
        List<string> keys = new(10);

        // 1) 角色款名字（逍遥生、偃无师 等）
        if (FullActionHeroNames.TryGetValue(shapeId, out string heroName))
        {
            // Name keys come first, so a model cached under a hero name is offered before the
            // numeric forms.
            AddUniqueKey(heroName, ref keys);
            AddUniqueKey(heroName + "_普通", ref keys);
            AddUniqueKey("hero:" + heroName, ref keys);
            AddUniqueKey("npc:" + heroName, ref keys);
        }
        else if (shapeId >= 1 && shapeId <= 12)
        {
            // The array is zero-based, so shape 1 reads index 0.
            string legacyName = ClassicHeroNames12[shapeId - 1];
            AddUniqueKey(legacyName, ref keys);
            AddUniqueKey(legacyName + "_普通", ref keys);
            AddUniqueKey("hero:" + legacyName, ref keys);
            AddUniqueKey("npc:" + legacyName, ref keys);
        }

        // 2) npc:0000 (4位补零)
        AddUniqueKey($"npc:{shapeId:D4}", ref keys);
        // 3) npc:2145 / 4) hero:2145 / 5) shape:2145 / 6) 0001 / 7) 1
        AddUniqueKey($"npc:{shapeId}", ref keys);
        AddUniqueKey($"hero:{shapeId}", ref keys);
        AddUniqueKey($"shape:{shapeId}", ref keys);
        // Example: shape 1 gives "逍遥生", "逍遥生_普通", "hero:逍遥生", "npc:逍遥生", "npc:0001", "npc:1",
        // "hero:1", "shape:1", "0001" and "1". Shape 2145 gives only five keys, because "npc:2145"
        // is produced twice and the duplicate is skipped.
        AddUniqueKey($"{shapeId:D4}", ref keys);
        AddUniqueKey(shapeId.ToString(CultureInfo.InvariantCulture), ref keys);

        return keys.ToArray();
    }

    /// <summary>
    /// 从候选 key 里反推出 shapeId（用于在没有显式 sourceShapeId 时的替代查找）。
    /// </summary>
    public static int ExtractShapeIdFromCandidateKeys(IReadOnlyList<string> candidateKeys)
    {
        // A result of 0 means no id was found, and callers treat it as "no source shape".
        if (candidateKeys == null || candidateKeys.Count == 0) return 0;
        for (int i = 0; i < candidateKeys.Count; i++)
        {
            string key = candidateKeys[i];
            if (string.IsNullOrWhiteSpace(key)) continue;
            string trimmed = key.Trim();
            // At most one prefix is stripped, matched case-insensitively, and whitespace around
            // the remainder is trimmed.
            if (trimmed.StartsWith("npc:", StringComparison.OrdinalIgnoreCase)) trimmed = trimmed[4..].Trim();
            else if (trimmed.StartsWith("shape:", StringComparison.OrdinalIgnoreCase)) trimmed = trimmed[6..].Trim();
            else if (trimmed.StartsWith("hero:", StringComparison.OrdinalIgnoreCase)) trimmed = trimmed[5..].Trim();
            else if (trimmed.StartsWith("npc_shape_", StringComparison.OrdinalIgnoreCase)) trimmed = trimmed[10..].Trim();
            // The first key that parses to a positive integer wins. For example, ["hero:逍遥生",
            // "npc: 0042"] gives 42, and "-5" is rejected.
            if (int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out int shapeId) && shapeId > 0)
                return shapeId;
        }
        return 0;
    }

    /// <summary>
    /// 解析给定 modelKeys 是否在缓存中显式声明了动作候选集合；未声明时视为允许 fallback。
    /// </summary>
    public static bool HasExplicitCachedAction(IReadOnlyList<string> modelKeys, string[] candidateSlots)
    {
        // Returning false makes the first pass in TryResolveSubstituteEmoteAction skip this shape.
        if (modelKeys == null || modelKeys.Count == 0) return false;
        if (candidateSlots == null || candidateSlots.Length == 0) return false;
        string[] cached = Array.Empty<string>();
        for (int i = 0; i < modelKeys.Count; i++)
        {
            string key = modelKeys[i];
            if (string.IsNullOrWhiteSpace(key)) continue;
            // Only the first key with a non-empty cached list is consulted, and later keys are
            // ignored even if their lists differ.
            string[] list = BaseModelHd.GetCachedAvailableActions(key);
            if (list != null && list.Length > 0) { cached = list; break; }
        }
        // 缓存里没有可用动作列表说明该 key 没被预热，此时不做 alias 映射判定，按“允许 fallback”处理
        if (cached.Length == 0) return true;
        // Each cached name is stored both trimmed and normalized, case-insensitively, so a
        // candidate matches in either form.
        HashSet<string> cachedSet = new(StringComparer.OrdinalIgnoreCase);
        foreach (string x in cached)
        {
            if (string.IsNullOrWhiteSpace(x)) continue;
            cachedSet.Add(x.Trim());
            cachedSet.Add(BaseModelHd.NormalizeSlot(x));
        }
        foreach (string raw in candidateSlots)
        {
            if (string.IsNullOrWhiteSpace(raw)) continue;
            // Example: if the cache holds "Stand" and a candidate is "stand", the case-insensitive
            // set matches on the trimmed form alone.
            if (cachedSet.Contains(raw.Trim()) || cachedSet.Contains(BaseModelHd.NormalizeSlot(raw))) return true;
        }
        return false;
    }

    /// <summary>
    /// 根据动作槽与染色，从替代链中选出第一个能成功加载的替代。
    /// </summary>
    public static bool TryResolveSubstituteEmoteAction(
        int sourceShapeId,
        string actorName,
        IReadOnlyList<string> sourceCandidateKeys,
        MovieEmoteType emote,
        string[] actionSlots,
        float[] dyeBands,
        out SubstituteResolution resolution)
    {
        resolution = default;
        // Without requested slots nothing is attempted, not even the emote-based base pass.
        if (actionSlots == null || actionSlots.Length == 0) return false;

        // 先按长链尝试：主替代 + 体型/性别备选
        int[] chain = BuildSubstituteShapeChain(
            sourceShapeId > 0 ? sourceShapeId : ExtractShapeIdFromCandidateKeys(sourceCandidateKeys),
            actorName,
            sourceCandidateKeys);

        // The same chain is walked in both passes, so substitute preference order stays identical.
        for (int i = 0; i < chain.Length; i++)
        {
            int substituteId = chain[i];
            string[] keys = BuildOfficialSubstituteKeys(substituteId);
            // Shapes whose cached list is known but lacks every requested slot are skipped before
            // any load is attempted.
            if (!HasExplicitCachedAction(keys, actionSlots)) continue;
            if (!OfficialModelLoader.TryLoadAction(keys, actionSlots, out LoadedModelAction loaded, dyeBands)) continue;
            // A load that yields a missing, invalid or placeholder body counts as a failure, and
            // the next shape is tried.
            if (loaded.Body == null || !loaded.Body.IsValid || PlaceholderSpriteFactory.IsPlaceholder(loaded.Body)) continue;

            // 补武器（仅当武器槽缺失时按同 key 再试）
            if (loaded.Weapon == null && loaded.SecondaryWeapon == null && loaded.ResolvedKey is { Length: > 0 } subKey
                && OfficialModelLoader.TryLoadWeaponOnly(subKey, actionSlots, out WasReader wp, out WasReader wp2, dyeBands))
            {
                // The body and resolved key are kept. Only the weapon layers from the weapon-only
                // load are added, and this happens only when both weapon layers were missing.
                loaded = new LoadedModelAction(loaded.Body, wp, wp2, subKey);
            }
            // The tag records the chain position: index 0 is "primary_similar_substitute", and
            // index 3 is "chain_substitute_3".
            string reasonTag = i == 0 ? "primary_similar_substitute" : $"chain_substitute_{i}";
            resolution = new SubstituteResolution(substituteId, loaded.ResolvedKey, reasonTag, loaded);
            return true;
        }

        // 兜底：按 emote 类型再试一轮“基础类待机动作”，确保角色绝不退回占位符
        string[] baseFallback = emote switch
        {
            MovieEmoteType.greet or MovieEmoteType.bow or MovieEmoteType.dance or MovieEmoteType.kiss
                => new[] { "招呼", "行礼", "舞蹈", "亲近", "stand", "站立" },
            MovieEmoteType.cry or MovieEmoteType.happy
                => new[] { "悲伤", "休息", "stand", "站立" },
            MovieEmoteType.angry or MovieEmoteType.curse
                => new[] { "发怒", "attack", "攻击", "stand", "站立" },
            MovieEmoteType.hit
                => new[] { "hit", "挨打", "stand", "站立" },
            MovieEmoteType.die
                => new[] { "die", "倒地", "死亡", "stand", "站立" },
            MovieEmoteType.spell or MovieEmoteType.shockwave
                => new[] { "magic", "施法", "stand", "站立" },
            MovieEmoteType.walk
                => new[] { "walk", "行走", "stand", "站立" },
            _ => new[] { "stand", "站立", "待机" }
        };

        // This pass skips HasExplicitCachedAction and asks for the emote's base actions. That lets
        // shapes rejected for the requested slots still supply a plain action such as standing.
        for (int i = 0; i < chain.Length; i++)
        {
            int substituteId = chain[i];
            string[] keys = BuildOfficialSubstituteKeys(substituteId);
            if (!OfficialModelLoader.TryLoadAction(keys, baseFallback, out LoadedModelAction loaded, dyeBands)) continue;
            if (loaded.Body == null || !loaded.Body.IsValid || PlaceholderSpriteFactory.IsPlaceholder(loaded.Body))
                continue;
            resolution = new SubstituteResolution(substituteId, loaded.ResolvedKey, "semantic_action_substitute", loaded);
            return true;
        }
        // When both passes fail, resolution stays default and the caller gets false.
        return false;
    }

    private static void AddUniqueKey(string keyLike, ref List<string> keys)
    {
        if (string.IsNullOrWhiteSpace(keyLike)) return;
        string t = keyLike.Trim();
        // The comparison is ordinal on trimmed text, so keys differing only in case are both kept.
        if (!keys.Contains(t, StringComparer.Ordinal)) keys.Add(t);
    }

    private static bool ContainsAny(string text, params string[] keywords)
    {
        for (int i = 0; i < keywords.Length; i++)
            if (text.Contains(keywords[i], StringComparison.Ordinal)) return true;
        return false;
    }
}
