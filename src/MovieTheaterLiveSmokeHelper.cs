/*
 * EnterDemo isolates the stage, places five NPC actors in an arc around the camera's tile plus a
 * hero clone, then plays bubbles, emotes and a walk to the stage centre. ExitDemo ends the
 * isolation. CollectFiveDistinctNpcCandidates chooses the five NPC looks from several sources in
 * turn: loaded scene NPCs, then map-manifest NPC views, then a fixed list of model names, and
 * finally numbered fillers. TryAddDistinctCandidate keeps a candidate from the first three sources
 * only if its standing sprite loads as a real body whose resolved key is new.
 */
using System;
using System.Collections.Generic;
using Godot;
using DORSAREN.Autoload;
using Lordemex.SharedLogic.MovieScript;
using Lordemex.Client.MovieScript;

/// <summary>
/// 剧场中层运行期演示助手。用于主游戏入口的中层独立运行期 Smoke 验证：
/// 进入全装配隔离图层、在角色镜头中心生成主角/演员 Actor 与 5 个真实官服
/// 模型 NPC，播放转向气泡、气泡与情绪动作，然后恢复原世界。
/// 官服文件不足时使用“剧本群演1-5”名称的降级外观。
/// </summary>
public static class MovieTheaterLiveSmokeHelper
{
    /// <summary>进入 Actor 演示：真实 5 个不同官服名模型 NPC + 1 个真实主角替身。</summary>
    public static bool EnterDemo(SceneManager scene)
    {
        // A null or freed scene aborts before anything is isolated or spawned.
        if (scene == null || !Godot.GodotObject.IsInstanceValid(scene)) return false;

        var host = scene.MovieTheaterHost;
        // If isolation cannot be entered, the method returns false and spawns no actors.
        if (!host.EnterIsolation(MovieTheaterOptions.FullStageDefaults()))
            return false;

        // ── 在角色镜头中心生成演员 ─────────────────────────────
        var followCam = FollowCamera.Instance;
        // The centre comes from the first source available: the follow camera's screen centre,
        // then the party leader's position, then a fixed point.
        Vector2 camPos = followCam != null && Godot.GodotObject.IsInstanceValid(followCam)
            ? followCam.GetScreenCenterPosition()
            : PartyLeader.Instance != null && Godot.GodotObject.IsInstanceValid(PartyLeader.Instance)
                ? PartyLeader.Instance.GlobalPosition
                : new Vector2(5500, 2800);

        // Pixels become tiles at 20 per tile, and stagePos later multiplies back by 20. For
        // example, the fixed point (5500, 2800) gives tile (275, 140).
        int cx = Mathf.RoundToInt(camPos.X / 20f);
        int cy = Mathf.RoundToInt(camPos.Y / 20f);

        // This always returns exactly five entries, so models[0..4] below cannot run out.
        var models = CollectFiveDistinctNpcCandidates(scene.CurrentSceneId);
        // The X offsets spread the NPCs 5 tiles apart, and the Y offsets put the middle one
        // furthest out. With centre (275, 140), NPC 1 stands at (265, 137) and NPC 3 at (275,
        // 133).
        int[] offsetsX = [-10, -5, 0, 5, 10];
        int[] offsetsY = [-3, -6, -7, -6, -3];
        (int ox, int oy, string title, string bubble, MovieEmoteType emote)[] plans =
        [
            (offsetsX[0], offsetsY[0], "剧场群演·左翼", "清场后原世界路人已全部隐身！", MovieEmoteType.Happy),
            (offsetsX[1], offsetsY[1], "剧场群演·左前", null!, MovieEmoteType.Surprised),
            (offsetsX[2], offsetsY[2], "剧场主司", "独享剧场群像演示已就位！", MovieEmoteType.Greet),
            (offsetsX[3], offsetsY[3], "剧场群演·右前", null!, MovieEmoteType.Laugh),
            (offsetsX[4], offsetsY[4], "剧场群演·右翼", "60FPS物理步进与多层装配正常！", MovieEmoteType.Shake)
        ];

        var pool = host.ActorPool;
        var npcs = new List<MovieActorNode>(5);
        for (int i = 0; i < 5; i++)
        {
            var (entityKey, modelKey, shapeId, displayName, _) = models[i];
            var (ox, oy, title, bubble, emote) = plans[i];
            var spec = new MovieNpcSpawnSpec
            {
                Name = displayName,
                Title = title,
                Shape = shapeId,
                ModelKey = modelKey,
                EntityKey = entityKey,
                SceneId = scene.CurrentSceneId,
                TileX = cx + ox,
                TileY = cy + oy,
                Dir8 = 0,
                AllowPlaceholder = true
            };

            // Actor ids run demo_npc_1 to demo_npc_5 and follow the plan order.
            var npc = pool.SpawnNpc($"demo_npc_{i + 1}", spec);
            npcs.Add(npc);
        }

        // 全员转向舞台中心
        Vector2 stagePos = new Vector2(cx * 20f, (cy + 2) * 20f);
        for (int i = 0; i < npcs.Count; i++)
        {
            var npc = npcs[i];
            // All five face the tile two rows below the centre, which is the same tile the hero
            // clone later walks to.
            npc.FaceTowardsWorld(stagePos);

            var plan = plans[i];
            // The second and fourth plans carry null bubbles, so those NPCs only emote.
            if (!string.IsNullOrEmpty(plan.bubble))
                npc.SpeakBubble(plan.bubble, 12f);

            // Greet -> 播放模式 1
            npc.PlayEmote(plan.emote, plan.emote == MovieEmoteType.Greet ? 1 : 0);
        }

        // 替身 Actor
        var hero = pool.SpawnHeroClone("demo_hero", new MovieHeroCloneSpec
        {
            TileX = cx - 6,
            TileY = cy + 3,
            Dir8 = 5
        });
        hero.SpeakBubble("替身入场！正在向舞台中心走位", 12f);
        // The third NPC sits at offset (0, -7) with the "剧场主司" plan, and the clone turns to it on
        // arrival.
        var centerNpc = npcs.Count >= 3 ? npcs[2] : null;
        // The callback runs after the walk ends. The validity check skips the turn if the centre
        // NPC was freed in the meantime, but the bubble still shows.
        hero.MoveToTile(cx, cy + 2, 160f, true, arrived =>
        {
            // 走完后替身转向中心 NPC
            if (centerNpc != null && Godot.GodotObject.IsInstanceValid(centerNpc))
                arrived.FaceTowardsActor(centerNpc);
            arrived.SpeakBubble("已到达舞台中心，向诸位前辈问好！", 12f);
        });

        // The actor count is read from the pool, so it includes the hero clone as well as the
        // NPCs.
        GameLog.I($"[MovieTheaterDemo] EnterDemo scene={scene.CurrentSceneId} center=({cx},{cy}) actors={pool.Actors.Count}");
        return true;
    }

    /// <summary>真实官服 NPC 默认外观候选。</summary>
    private static readonly string[] FallbackOfficialModels =
    [
        "官服NPC_罗道人",
        "官服NPC_驿站老板",
        "官服NPC_杂货店老板",
        "官服NPC_威震天",
        "官服NPC_万圣公主",
        "仓库保管员",
        "剑侠客",
        "飞燕女",
        "逍遥生",
        "巫蛮儿",
        "玄彩娥"
    ];

    /// <summary>优先使用场景/Npc.json 中的真实 5 个不同模型 NPC；不足时使用官服名模型降级（仍为 NPC）。</summary>
    private static List<DemoModelCandidate> CollectFiveDistinctNpcCandidates(int sceneId)
    {
        var result = new List<DemoModelCandidate>(5);
        // This set is shared by every source, so one resolved asset is used once across all of
        // them. Matching ignores case.
        var seenResolved = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // 1) 当前会话已加载的真实场景 NPC（显示名 + 模型）
        var npcEntities = NpcManager.Instance?.Entities;
        if (npcEntities != null && npcEntities.Count > 0)
        {
            foreach (var entity in npcEntities)
            {
                if (result.Count >= 5)
                    break;
                if (entity?.Data == null || string.IsNullOrWhiteSpace(entity.Data.Model))
                    continue;

                // An entity enters only if Data.Model is non-blank. Its CurrentModel, when set,
                // still takes priority as the model key.
                string rawModel = string.IsNullOrWhiteSpace(entity.CurrentModel)
                    ? entity.Data.Model
                    : entity.CurrentModel;
                // The shape comes from the model cache if cached; otherwise it is 0.
                int shapeId = BaseModelHd.TryGetCachedShape(rawModel, out int cachedShape) ? cachedShape : 0;
                TryAddDistinctCandidate(
                    entityKey: null,
                    modelKey: rawModel,
                    shapeId: shapeId,
                    displayName: entity.Data.Name,
                    title: entity.Data.Title,
                    result: result,
                    seenResolved: seenResolved,
                    sceneId: sceneId);
            }
        }

        // 2) 地图 Manifest 中的 NPC View（若客户端已收到服务器 Manifest）
        var manifest = ClientStore.Instance?.GetMapTileManifest(sceneId);
        if (result.Count < 5)
        {
            var views = manifest?.SceneNpcViews;
            if (views != null && views.Count > 0)
            {
                foreach (var view in views)
                {
                    if (result.Count >= 5)
                        break;
                    if (view is null || string.IsNullOrWhiteSpace(view.EntityKey))
                        continue;
                    // The name taken from the entity key serves both as the model key and as the
                    // base of the display name.
                    string fromKey = ExtractSceneNpcName(view.EntityKey);
                    TryAddDistinctCandidate(
                        entityKey: view.EntityKey,
                        modelKey: fromKey,
                        shapeId: view.ShapeId,
                        displayName: CleanNpcDisplayName(fromKey, result.Count + 1),
                        title: string.Empty,
                        result: result,
                        seenResolved: seenResolved,
                        sceneId: sceneId);
                }
            }
        }

        // 3) 官服 NPC 默认池（仍录入 NPC，不再落到主角职业角色）
        if (result.Count < 5)
        {
            foreach (var model in FallbackOfficialModels)
            {
                if (result.Count >= 5)
                    break;
                TryAddDistinctCandidate(
                    entityKey: null,
                    modelKey: model,
                    shapeId: 0,
                    displayName: CleanNpcDisplayName(model, result.Count + 1),
                    title: string.Empty,
                    result: result,
                    seenResolved: seenResolved,
                    sceneId: sceneId);
            }
        }

        // 4) 官服模型循环兜底
        int fillerIndex = 1;
        while (result.Count < 5)
        {
            // Fillers skip probing and de-duplication and cycle through the fallback list. If two
            // real candidates were found, fillers 1 to 3 get keys npc:3001 to npc:3003 and names
            // 剧本群演1 to 剧本群演3, and their numbering starts at 1 whatever the result count.
            string model = FallbackOfficialModels[(fillerIndex - 1) % FallbackOfficialModels.Length];
            result.Add(new DemoModelCandidate(
                EntityKey: $"npc:{3000 + fillerIndex}",
                ModelKey: model,
                ShapeId: 3000 + fillerIndex,
                DisplayName: $"剧本群演{fillerIndex}",
                DisplayTitle: string.Empty));
            fillerIndex++;
        }

        return result;
    }

    /// <summary>从 <c>npc:scene:10657:楚服马棚小妹</c> 这类路径提取显示名。</summary>
    private static string ExtractSceneNpcName(string entityKey)
    {
        if (entityKey.StartsWith("npc:scene:", StringComparison.OrdinalIgnoreCase))
        {
            // The search starts at 10, the length of "npc:scene:", so it finds the colon after the
            // scene id. For example, "npc:scene:12:Foo" yields "Foo". A key with no such colon, or
            // one ending at it, is returned whole.
            int colon = entityKey.IndexOf(':', 10);
            if (colon >= 0 && colon + 1 < entityKey.Length)
                return entityKey[(colon + 1)..];
        }

        return entityKey;
    }

    private static string CleanNpcDisplayName(string rawModel, int index)
    {
        if (string.IsNullOrWhiteSpace(rawModel))
            return $"剧本群演{index}";

        string name = rawModel.Trim();
        // The prefix is 6 characters and the suffix 3. For example, "官服NPC_驿站老板_普通" becomes
        // "驿站老板". A name that becomes blank falls back to the numbered filler name.
        if (name.StartsWith("官服NPC_", StringComparison.Ordinal))
            name = name[6..];
        if (name.EndsWith("_普通", StringComparison.Ordinal))
            name = name[..^3];
        return string.IsNullOrWhiteSpace(name) ? $"剧本群演{index}" : name;
    }

    private static void TryAddDistinctCandidate(
        string? entityKey,
        string modelKey,
        int shapeId,
        string displayName,
        string title,
        List<DemoModelCandidate> result,
        HashSet<string> seenResolved,
        int sceneId)
    {
        if (result.Count >= 5)
            return;

        // The probe tries the candidate keys with the standing, idle and "stand" actions. A
        // candidate is dropped if nothing loads, the body is missing or invalid, or the loader
        // returned a placeholder sprite.
        if (!OfficialModelLoader.TryLoadAction(
                MovieActorPool.BuildNpcCandidateKeys(entityKey, modelKey, shapeId, sceneId),
                ["站立", "待机", "stand"],
                out var probe) ||
            probe.Body == null || !probe.Body.IsValid ||
            PlaceholderSpriteFactory.IsPlaceholder(probe.Body))
        {
            return;
        }

        // De-duplication uses the key the loader actually resolved. Different names that map to
        // the same asset therefore count once; the raw model key is used only when no resolved key
        // is given.
        string dedupeKey = string.IsNullOrEmpty(probe.ResolvedKey) ? modelKey : probe.ResolvedKey;
        if (!seenResolved.Add(dedupeKey))
            return;

        // A blank display name becomes a filler name numbered by the slot this candidate takes.
        result.Add(new DemoModelCandidate(
            EntityKey: entityKey,
            ModelKey: modelKey,
            ShapeId: shapeId,
            DisplayName: string.IsNullOrWhiteSpace(displayName) ? $"剧本群演{result.Count + 1}" : displayName,
            DisplayTitle: title));
    }

    private sealed record DemoModelCandidate(
        string? EntityKey,
        string ModelKey,
        int ShapeId,
        string DisplayName,
        string DisplayTitle);

    /// <summary>退出 Actor 演示：主游戏入口复核演员池清理与隔离结束。</summary>
    public static bool ExitDemo(SceneManager scene)
    {
        if (scene == null || !Godot.GodotObject.IsInstanceValid(scene)) return false;
        // ExitDemo only asks the host to end isolation; it returns true for any valid scene
        // whatever the logged theater state.
        scene.MovieTheaterHost.ExitIsolation("qa_demo_exit");
        GameLog.I($"[MovieTheaterDemo] ExitDemo scene={scene.CurrentSceneId} active={scene.IsInMovieTheater}");
        return true;
    }
}
