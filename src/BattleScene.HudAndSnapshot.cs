/*
 * Builds battle unit entities from a server snapshot and keeps the battle HUD in step with unit
 * state. OnBattleSnapshotReadyHandler runs once per scene: it creates one entity per usable
 * snapshot unit through BuildEntityFromSnapshotUnit, which registers each in _unitEntityMap and
 * _numberToInstanceId keyed by unit number, then applies the field visuals and signals readiness.
 * RestoreCurrentBattleState later overwrites those entities with resumed HP, MP, rage, statuses
 * and ATB progress. ApplySandboxResult either parks the authoritative snapshot until queued event
 * streams finish or syncs it at once. The HUD refresh methods look up live values through
 * _battleService.GetUnitHpMp by the same unit numbers.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using DORSAREN.Client.Battle;
using DORSAREN.Client.Battle.ATB;
using DORSAREN.Client.Services;
using Lordemex.SharedLogic.Network.Dto.Game;
using Lordemex.SharedLogic.BattleProcess.Stream;
using Lordemex.SharedLogic.BattleProcess.Protocol;
using Lordemex.SharedLogic.BattleProcess.Scene;
using System.Text.Json;
using DORSAREN.Autoload;

public partial class BattleScene
{
    /// <summary>
    /// Missing key, null dictionary or null value gives an empty string. A JSON string is
    /// unwrapped; any other JSON kind comes back as its JSON text, so the number 5 gives "5".
    /// </summary>
    private static string _ReadEventFieldStr(
        Dictionary<string, object> fields, string key)
    {
        if (fields == null || !fields.TryGetValue(key, out var v) || v == null) return string.Empty;
        if (v is System.Text.Json.JsonElement je)
            return je.ValueKind == System.Text.Json.JsonValueKind.String
                ? (je.GetString() ?? string.Empty)
                : je.ToString();
        return Convert.ToString(v) ?? string.Empty;
    }

    /// <summary>
    /// Accepts a JSON number that fits in Int32, a JSON string holding an integer, or any other
    /// object whose string form parses. Everything else gives 0; for example 2.5, as JSON or as a
    /// boxed double, fails the parse and returns 0.
    /// </summary>
    private static int _ReadEventFieldInt(
        Dictionary<string, object> fields, string key)
    {
        if (fields == null || !fields.TryGetValue(key, out var v) || v == null) return 0;
        if (v is System.Text.Json.JsonElement je)
        {
            if (je.ValueKind == System.Text.Json.JsonValueKind.Number && je.TryGetInt32(out var n1)) return n1;
            if (je.ValueKind == System.Text.Json.JsonValueKind.String &&
                int.TryParse(je.GetString(), out var n2)) return n2;
            return 0;
        }
        return int.TryParse(Convert.ToString(v), out var n3) ? n3 : 0;
    }

    /// <summary>
    /// Each entity's maxima are seeded from the service only while they are still zero, so later
    /// calls push the entity's own running values without resetting them. Units with no blood bar
    /// or no service record are skipped.
    /// </summary>
    private void _RefreshAllBloodBars()
    {
        if (_battleService == null) return;
        foreach (var kv in _unitEntityMap)
        {
            var e = kv.Value;
            if (e?.BloodBar == null) continue;
            var hm = _battleService.GetUnitHpMp(kv.Key);
            if (hm == null) continue;
            if (e.最大气血 == 0 && hm.MaxHp > 0) e.设置初始气血(hm.CurrentHp, hm.MaxHp);
            if (e.最大魔法 == 0 && hm.MaxMp > 0) e.设置初始魔法(hm.CurrentMp, hm.MaxMp);
            // Rage is seeded with a fixed maximum of 150 whenever the service reports a rage of
            // zero or more.
            if (e.最大愤怒 == 0 && hm.CurrentRage >= 0) e.设置初始愤怒(hm.CurrentRage, 150);
            // 官方 Fight_VIew.LifeValue 用基础上限：显示 血量/基础气血 (184)，不用
            // ShowLifeValueMax 买卖理即路（~190）；减去这物血条会 7/187 了
            int barMax = hm.TrueMaxHp > 0 ? hm.TrueMaxHp : e.最大气血;
            e.BloodBar.SetValues(
                e.气血, barMax,
                e.魔法, e.最大魔法,
                e.愤怒, e.最大愤怒,
                0, 100, e.最大气血);
        }
    }

    /// <summary>
    /// Only allied units are synced. Pets go through PetId and characters through CharacterId, and
    /// a unit with neither id is skipped. The tooltip refresh runs once, after the loop.
    /// </summary>
    private void _SyncPlayerHudFrames()
    {
        if (UIManager.Instance == null || _battleService == null) return;
        foreach (var kv in _unitEntityMap)
        {
            var e = kv.Value;
            if (e == null || e.IsEnemy) continue;
            var hm = _battleService.GetUnitHpMp(kv.Key);
            if (hm == null) continue;
            // Entity values win once the entity has a maximum. Before seeding (最大气血 0) the
            // service's CurrentHp and MaxHp are used instead.
            int hpCur = e.最大气血 > 0 ? e.气血 : hm.CurrentHp;
            int hpMax = e.最大气血 > 0 ? e.最大气血 : hm.MaxHp;
            if (e.IsPet && e.PetId > 0)
                UIManager.Instance.SyncBattlePetHud(
                    e.PetId, hpCur, hpMax, hm.CurrentMp, hm.MaxMp);
            else if (!e.IsPet && e.CharacterId > 0)
            {
                // 血量 显示 血量/基础气血（官方 ShowLifeValueMax = LifeMax*3 ≈ 184，
                // 非 TrueMaxHp 193）；hpMax/max 保留战斗实际上限供 70%/25% 判定
                int showHpMax = hm.TrueMaxHp > 0 ? hm.TrueMaxHp : hpMax;
                // 人少愤怒 (e.愤怒, max e.最大愤怒) 供 Up_Xx 观察位底部条（官方切形象标准）
                UIManager.Instance.SyncBattleCharHud(
                    e.CharacterId, hpCur, showHpMax, hm.CurrentMp, hm.MaxMp, e.最大气血, e.愤怒, e.最大愤怒);
            }
        }
        // 沙盒同步血量后刷新 HUD 悬浮 tooltip（RefreshBattleHudTooltips 带脏标记短路）
        UIManager.Instance.RefreshBattleHudTooltips();
    }

    /// <summary>
    /// Equipment specials are pushed unconditionally. Fabao and lingbao data come from the first
    /// snapshot unit whose InstanceId matches; with no match, nulls and LingYuan 0 are sent. A null
    /// skill list leaves whatever skills the bar already holds.
    /// </summary>
    private void _RefreshSkillBarForActor(BattleUnitEntity entity)
    {
        if (entity == null || _battleService == null) return;
        // 战内 HUD 统一 BattleSkillBar.Instance
        var bar = BattleSkillBar.Instance;
        if (bar == null) return;
        var skills = _battleService.GetAvailableSkillsByInstanceId(entity.InstanceId);
        var equipSpecials = _battleService.GetEquipSpecialsByInstanceId(entity.InstanceId);
        bar.SetActorSpecials(equipSpecials);

        var snapshot = _battleService.GetSnapshot();
        BattleSessionUnitDto unitDto = null;
        if (snapshot?.Units != null)
        {
            foreach (var u in snapshot.Units)
                if (u.InstanceId == entity.InstanceId) { unitDto = u; break; }
        }
        bar.SetActorFabaos(unitDto?.FabaoSummaries);
        bar.SetActorLingBaos(unitDto?.LingBaoSummaries, unitDto?.LingYuan ?? 0);

        if (skills != null)
        {
            bar.SetActorSkills(skills);
            ClientDiag.V($"[BattleScene._RefreshSkillBarForActor] actor={entity.UnitName} " +
                $"沿 actor.Statuses 真衰减 cd · skill count={skills.Count} fabao=" +
                $"{unitDto?.FabaoSummaries?.Count ?? 0} lingbao=" +
                $"{unitDto?.LingBaoSummaries?.Count ?? 0} ly=" +
                $"{unitDto?.LingYuan ?? 0}");
        }
    }

    /// <summary>
    /// The checks run in a fixed order and the first failure sets the reason. On success the reason
    /// carries the actor's MP and HP figures. For example, MP 0 of 120 returns false with the
    /// reason "MP=0 ≤ 0".
    /// </summary>
    private bool _CanRepeatLastCmd(out string reason)
    {
        reason = string.Empty;
        if (BattleCommandPanel.Instance == null) { reason = "BattleCommandPanel null"; return false; }
        if (_currentActor == null) { reason = "_currentActor null · 0 unit 行动中"; return false; }
        if (_battleService == null) { reason = "_battleService null"; return false; }

        // 沿 unit MP 沿 local mp field（_battleService.GetUnitHpMp）→ 不沿 replay.Units[i].Mp 残留
        //   replay.Units[i].Mp 有时 surviving 上一伤亡 state · Repeat gate 永远 false
        //   local mp 沿 PerformCurrentActionBar 后真实· gate 适用 现 actor
        var hm = _battleService.GetUnitHpMp(_currentActor.UnitNumber);
        if (hm == null) { reason = "GetUnitHpMp null · actor 0 found"; return false; }
        if (hm.CurrentMp <= 0) { reason = $"MP={hm.CurrentMp} ≤ 0 · 0 法术可用"; return false; }
        reason = $"MP={hm.CurrentMp}/{hm.MaxMp} · HP={hm.CurrentHp}/{hm.MaxHp} 充足";
        return true;
    }

    /// <summary>
    /// caster 返回触发批：reset 列表显式 Idle。
    /// 防御：上批事件流 EffectTrigger reset 丢/晚发/目标漏含 → 卡 "法术施放中"。
    /// 支持字符串 List、int 数组等形态，逐单位 换动作("") 归静步态。
    /// </summary>
    private void ResetHitUnitsToIdle(object resetObj)
    {
        var nums = new System.Collections.Generic.List<int>();
        // Strings are excluded because a string is itself enumerable, and its characters would
        // otherwise be parsed one by one. A JsonElement is not IEnumerable, so JSON arrays fall
        // through to the branch below.
        if (resetObj is System.Collections.IEnumerable en && resetObj is not string)
        {
            foreach (var item in en)
            {
                if (item == null) continue;
                if (item is int i0) { nums.Add(i0); continue; }
                if (item is long l0) { nums.Add((int)l0); continue; }
                // Items of any other type, such as the string "12", are parsed from their text;
                // unparsable items are dropped.
                if (int.TryParse(item.ToString(), out var p)) nums.Add(p);
            }
        }
        else if (resetObj is System.Text.Json.JsonElement js && js.ValueKind == System.Text.Json.JsonValueKind.Array)
        {
            foreach (var el in js.EnumerateArray())
            {
                // Only numeric JSON elements that fit in Int32 are taken; string elements are
                // ignored here, unlike in the enumerable branch.
                if (el.ValueKind == System.Text.Json.JsonValueKind.Number && el.TryGetInt32(out var v)) nums.Add(v);
            }
        }

        foreach (var num in nums)
        {
            // Numbers with no entity are skipped, and a duplicate number resets the same unit
            // twice.
            if (_unitEntityMap.TryGetValue(num, out var ent))
            {
                ent.换动作("", false, false);
                ClientDiag.V($"[BattleScene·#12·ResetHit] unit={num}({ent.UnitName}) 换'待战' · 沿 BUG 3 修 caster 返回触发批 reset");
            }
        }
    }

    /// <summary>
    /// 本客户端主动召还（兗婴工仱调 → unit_32 回射）→ 清战内 HUD
    /// 出战宠（官方 Fight_View.ShowChat）：幻影伙伴/自动战斗面板/1/2宠槽位不再残留。
    /// </summary>
    private void OnPetRecalledClearHud(int petNumber)
    {
        // Unknown numbers and null entries stop here. Otherwise the HUD pet is cleared only when
        // the unit is a pet with an owning CharacterId, while the auto-battle allies list is
        // rebuilt in every case.
        if (!_unitEntityMap.TryGetValue(petNumber, out var e) || e == null) return;
        // 战内宠幻影是临时 BattleUnitEntity（非 client_store 持久 pet）·
        // Sync(null) 会清主人 HUD 宠（伙伴头像/血条/1/2槽）
        if (e.IsPet && e.CharacterId > 0)
        {
            UIManager.Instance?.ClearBattleActivePet(e.CharacterId);
            ClientDiag.V($"[OnPetRecalledClearHud] 召还宠 #{petNumber}({e.UnitName}) 主人charId={e.CharacterId} → 清 HUD 出战宠");
        }
        // 自动战斗面板：重建玩家组（移除召还宠；有宠或残留伙伴时保持可见）
        var (names, models) = BuildAutoBattleAllies();
        AutoBattleStatusPanel.Instance?.SetAllies(names, models);
    }

    private static void ApplyMutationDye(
        BattleUnitEntity entity, Dictionary<string, object> dict, bool isPet,
        string instanceId, int number, string name)
    {
        // A bool value under the key is used directly; any other value is parsed from its text, so
        // "True" counts. A null dictionary or a missing key counts as not mutated.
        bool mutated = dict != null
            && dict.TryGetValue("变异", out var mv)
            && (mv is bool mb ? mb : bool.TryParse(mv?.ToString(), out var pb) && pb);
        ApplyMutationDye(entity, isPet, mutated, instanceId, number, name);
    }

    private static void ApplyMutationDye(
        BattleUnitEntity entity, bool isPet, bool mutated,
        string instanceId, int number, string name)
    {
        // 变异染色已切官方 unit.IsBianYi + UnitHeadInfo.BianYi（BaseModelBase._ShowModel）·
        // 蓝珠色（官方 53%）由 baoshi unit_2 Body 染色器直接叠加；IsMutated 作兜底判据
        // （RefreshEntityAppearanceForIllusion 成功分支 RebuildView(IsMutated:true) 等）
    }

    public bool FieldForceShowEnemyHp => _fieldForceShowEnemyHp;

    /// <summary>
    /// Stores the flag and pushes it to every enemy entity still valid as a Godot object. Entities
    /// created later pick the flag up in BuildEntityFromSnapshotUnit.
    /// </summary>
    public void SetFieldForceShowEnemyHp(bool active)
    {
        _fieldForceShowEnemyHp = active;
        foreach (var e in _unitEntityMap.Values)
        {
            if (e != null && GodotObject.IsInstanceValid(e) && e.IsEnemy)
                e.SetFieldForceShowEnemyHp(active);
        }
    }

    /// <summary>沿官方轻量 Bopen payload 驱动场景内视觉（不落持久回合状态）。</summary>
    public void ApplyVisualSnapshot(Lordemex.SharedLogic.Network.Dto.Game.BattleVisualSnapshotDto visualSnapshot)
    {
        // A null snapshot, a Bopen of 0 or less, or a blank FxId all take the clearing branch.
        // When no background host exists, the overlay call is skipped but the enemy-HP flag is
        // still set.
        var env = visualSnapshot?.BattleEnv;
        var layer = BattleLayer.ActiveInstance;
        var host = layer?.BackgroundHost;
        if (env != null && env.Bopen > 0 && !string.IsNullOrWhiteSpace(env.FxId))
        {
            // Non-positive or blank settings fall back to blend "mix", image tick 4 and draw style
            // 2.
            host?.ApplyFieldEnvOverlay(
                env.FxId,
                string.IsNullOrWhiteSpace(env.Blend) ? "mix" : env.Blend,
                env.ImgTick > 0 ? env.ImgTick : 4d,
                env.DrawStyle > 0 ? env.DrawStyle : 2,
                env.CampOffsetX,
                env.CampOffsetY,
                env.EnemyCamp,
                env.FieldSkillId,
                env.Bopen);
            SetFieldForceShowEnemyHp(env.PersistentEnemyHp);
        }
        else
        {
            host?.ClearFieldEnvOverlay(0);
            SetFieldForceShowEnemyHp(false);
        }
    }


    // ═══════════════════════════════════════════════════════════════
    //  ATB进度 · 收到所有者快照
    // ═══════════════════════════════════════════════════════════════

    private void OnBattleSnapshotReadyHandler(Lordemex.SharedLogic.Network.Dto.Game.BattleSessionSnapshotDto snapshot)
    {
        // 重入守门 · Remote.Snapshot set{}.StartBattle/StartPveBattle/StartPveBattleAsync/EnterSandboxMode
        // 多入口各 self-fire event → set 仅 1 次 · 但 snapshot reassign + event fire 边界场景
        // （双击 / 异步 callback）需要守门
        if (_entitiesInstantiatedFromSnapshot)
        {
            ClientDiag.V("[BattleScene·OnBattleSnapshotReadyHandler] 已实例化 · 跳重入");
            return;
        }
        // The flag is set before the try, so an empty snapshot or a thrown exception also blocks
        // every later call for this scene.
        _entitiesInstantiatedFromSnapshot = true;
        try
        {
            if (snapshot == null || snapshot.Units == null || snapshot.Units.Count == 0)
            {
                GameLog.E("[BattleScene·OnBattleSnapshotReadyHandler] snapshot null OR 0 units · 跳");
                return;
            }

            ClientDiag.V($"[BattleScene·OnBattleSnapshotReadyHandler] snapshot.Units={snapshot.Units.Count} · 实例化 entity");

        // ── 战斗阵型数据（与 InstantiateUnits 保持一致）──
        var formation = BattleFormation.All[0];

        int created = 0, allyCount = 0, enemyCount = 0;
        foreach (var unit in snapshot.Units)
        {
            // 复用现有 entity factory · 不交 fabao
            var entity = BuildEntityFromSnapshotUnit(unit, formation);
            // Null means unit number 0 or a number already mapped; such units are not counted.
            if (entity == null) continue;
            created++;
            if (unit.Side == 1) enemyCount++; else allyCount++;
        }

            // Rounds are clamped to at least 1, so a CurrentRound of 0 shows as round 1.
            _officialBattleRound = Math.Max(1, snapshot.CurrentRound);
            // 客户端视觉消化点（UnionFight.Add 等价）：原始背景放这里 · 且必须在首次刷 UI / 进战前
            ApplyVisualSnapshot((_battleService as DORSAREN.Client.Services.Remote.RemoteBattleService)?.GetVisualSnapshot());
            _SyncOfficialBattleUi(true);

            ClientDiag.V($"[BattleScene·OnBattleSnapshotReadyHandler] 实例化 {created} entity · _unitEntityMap.Count={_unitEntityMap.Count}");
            // Elapsed time since _battleEnterStartMs, clamped at 0. It reports 0 when no start
            // time was recorded.
            var firstFrameMs = _battleEnterStartMs > 0 ? Math.Max(0L, (long)Time.GetTicksMsec() - _battleEnterStartMs) : 0L;
            GameLog.I($"[Perf.FirstFrame] battle_enter_ms={firstFrameMs} units={created}");
            BaseModelHd.LogStats("battle_enter");

            // 战斗开始时显示队伍倾向条（袚 Fight_View.ShowFightList · 转为 HUD 顶部）
            _ShowFormationInfoBar();
            // Wake 边界守门：「OnBattleSnapshotReadyHandler 安装? Wake 作 idempotent · 所有数据齐全后才喊战斗窗」
            _CheckBattleUiReady();
        }
        catch (Exception ex)
        {
            // Exceptions are logged and swallowed, and the guard flag stays set.
            GameLog.E($"[BattleScene·OnBattleSnapshotReadyHandler] 异常守门 · {ex.GetType().Name} · {ex.Message}\n{ex.StackTrace}");
        }
    }

    /// <summary>战斗 UI 已建且单位已实例化后才通知战斗服务就绪；服务只在续战时消费一次，重复调用无副作用。</summary>
    private void _CheckBattleUiReady()
    {
        // Both the action bar and at least one entity must exist, so whichever of the UI build or
        // the entity creation finishes last triggers the notification.
        if (_officialBattleActionBar == null || _unitEntityMap.Count == 0) return;
        _battleService?.NotifyBattleReady();
    }

    /// <summary>
    /// 按角色名取其本地装备的武器：(主武器键, 副武器键, 武器子类, 角色造型)。武器子类取装备槽 3 的 SubClass；
    /// 找不到该角色时全为空 / 0。
    /// </summary>
    public static (string WeaponKey, string SecondaryWeaponKey, int SubClass, string Model) ResolveEquippedWeapon(string characterName)
    {
        // The first character whose name matches ordinally wins. Its sub-class is read from
        // equipment slot 3's numeric "SubClass" property, and any missing piece gives 0. Weapon
        // keys may still be null for a found character.
        var characters = ClientStore.Instance?.Characters;
        if (characters == null || string.IsNullOrEmpty(characterName)) return (null, null, 0, null);
        foreach (var ch in characters)
        {
            if (ch == null || !string.Equals(ch.Name, characterName, StringComparison.Ordinal)) continue;
            int subClass = ch.EquipmentSlots != null && ch.EquipmentSlots.TryGetValue(3, out var weapon)
                && weapon.ValueKind == JsonValueKind.Object
                && weapon.TryGetProperty("SubClass", out var sub) && sub.ValueKind == JsonValueKind.Number
                && sub.TryGetInt32(out var value) ? value : 0;
            return (ch.EquippedBaseWeapon, ch.EquippedBaseWeapon2, subClass, ch.Model);
        }
        return (null, null, 0, null);
    }

    private BattleUnitEntity BuildEntityFromSnapshotUnit(
        Lordemex.SharedLogic.Network.Dto.Game.BattleSessionUnitDto unit,
        BattleFormation.FormationData formation)
    {
        // Unit number 0 and numbers already in the map are rejected, so a repeated snapshot cannot
        // create duplicates.
        if (unit.Number == 0) return null;
        if (_unitEntityMap.ContainsKey(unit.Number)) return null; // 去重

        // Falls back to the unit name when the snapshot has no model key.
        string modelKey = !string.IsNullOrEmpty(unit.ModelKey) ? unit.ModelKey : unit.Name;
        string dataModel = modelKey;
        int weaponSubClass = unit.WeaponSubClass;
        int attackStyle = unit.AttackStyle;
        bool isEnemy = unit.Side == 1;
        bool isPet = unit.Type == 2;

        // 高级宠 ModelName 后缀 +2 · 大牙兔2 → +3（官方 PetList_1.OnLoadShowModel · isbb=true）
        // 沿 data_json 顶="高级" + rarity=advanced 时触发
        if (isPet && unit.IsAdvanced)
            dataModel = PetModelService.ResolveDisplayModel(dataModel, true);

        // 野生宠物真实分身（自动换色/坐骑/仙凡）会使形体后缀变化
        // 一个仙兔二可隐含宠-兔子//宠-兔子-仙 · 宠-兔子-坐骑 等多个真实形同本身
        // ☢ 有 auth 的宠（野生/被抓捕得宠）token 在拖份合并沿 mixin 白名上无 key
        //   空 key 值 ComputeTypeMix 沿的 fallback 随机色分享每次重抽 · 因此有 auth necessarily
        //   用 CodeSeed key 替换（和 PetMixin.ShouldReplaceTokensForVariantCode 工付工）
        bool petMixinStyle = isPet || unit.IsChild || unit.IsMutated || unit.MengyingThemeId > 0
            || unit.ChildJinyiShapeId > 0 || unit.HasAccessory || OfficialSummonCosmetics.IsChild(modelKey);
        // An ActorFileId from the model view wins. Otherwise an actor file is resolved only for
        // pet-mixin-style units, seeded by AuthCode or, when that is empty, by InstanceId; every
        // other unit ends up with an empty OfficialCosmeticActor.
        var officialActor = string.IsNullOrEmpty(unit.ModelView?.ActorFileId)
            ? (petMixinStyle ? OfficialSummonCosmetics.ResolveBattleActorFile(
                modelKey, unit.IsAdvanced, unit.IsMutated, unit.VariantColorIndex,
                string.IsNullOrEmpty(unit.AuthCode) ? unit.InstanceId : unit.AuthCode, unit.MengyingThemeId,
                unit.ChildJinyiShapeId, unit.HasAccessory, unit.AccessoryColorIndex) : null)
            : unit.ModelView.ActorFileId;

        // 阵型槽 0→10 保留：0 正常占位 unit 0 → 后堂过道独立 10（官方 Fight 0/10 分离）。
        // 读写点无 0 特判/clamp，冲突仅 Godot _unitEntityMap ContainsKey 绑们跳：前端本地生 number≈9999000 中心不走跳。
        int zeroBasedSlot = unit.FormationSlot - 1;
        int layoutIdx = zeroBasedSlot;

        Vector2[] arr = isEnemy ? formation.Enemy : formation.Ally;
        // A slot outside the side's array, including FormationSlot 0 (index -1), starts from
        // Vector2.Zero before ResolveFormationPos adjusts it.
        Vector2 pos = zeroBasedSlot >= 0 && zeroBasedSlot < arr.Length ? arr[zeroBasedSlot] : Vector2.Zero;
        // 官方 BattleUnitEntity.AlignUnit 下沉到 _TryAddLean 骨架之后 · 远程端也蓝写
        pos = ResolveFormationPos(pos, isEnemy);
        GameLog.D($"[站位地基·定位·共用建路] {(isEnemy ? "敌" : "我")} #{unit.Number}({unit.Name}) formation_slot={unit.FormationSlot} → slotIdx={zeroBasedSlot} pos=({pos.X:F0},{pos.Y:F0})");

        // 服务器 auth 返 weaponSubClass=0 · Legacy ResolveEquippedWeapon 靠 Baolu 冲零
        // 个体装备阵数据 char.weapon · client 侧
        // 官方：model2 先取装备武器，无则 FightModel fallback 10（裸手）再按 AttackStyle
        string wKeyRaw = string.Empty, wKeySecRaw = string.Empty;
        // Only allied non-pet units look up local equipment, matched by unit name.
        if (!isEnemy && !isPet)
        {
            var (mk, mkSec, localSub, localAnim) = ResolveEquippedWeapon(unit.Name);
            wKeyRaw = mk ?? string.Empty;
            wKeySecRaw = mkSec ?? string.Empty;
            // 子类仅接入 local fallback 当且仅当服务器缺失
            int localSubClass = localSub > 0 ? localSub : weaponSubClass;
            // 眼位子类榜控制眼位 attackStyle
            weaponSubClass = localSubClass;
            // Sub-class 14 forces attack style 1.
            if (localSubClass == 14) attackStyle = 1;
            // mid 环子 方位实在 ResolveEquippedWeapon；真当且仅当未在此再扣一次
            if (localSubClass > 0 && !string.IsNullOrEmpty(localAnim))
            {
                string subSeConf = BattleUnitModel.SubClassToType(localSubClass);
                // When the sub-class maps to a type, the data model becomes the local model and
                // that type joined by "-".
                if (subSeConf != null) dataModel = localAnim + "-" + subSeConf;
            }
        }

        // The model view is ingested and aliased under dataModel before the entity exists, so its
        // later model load can find it.
        BaseModelHd.IngestView(unit.ModelView);
        BaseModelHd.RegisterEntityAlias(dataModel, unit.ModelView);
        var entity = new BattleUnitEntity
        {
            UnitName = unit.Name,
            UnitNumber = unit.Number,
            InstanceId = unit.InstanceId,
            EntityKey = unit.ModelView?.EntityKey ?? $"battle_unit:{unit.InstanceId}",
            CharacterId = unit.CharacterId,
            OfficialWardrobeJson = unit.OfficialWardrobeJson,
            OfficialWardrobeModel = unit.OfficialWardrobeModel,
            PetId = unit.PetId,
            IsEnemy = isEnemy,
            IsPet = isPet,
            ModelKey = dataModel,
            WeaponKey = wKeyRaw,
            SecondaryWeaponKey = wKeySecRaw,
            DataModel = dataModel,
            Name = $"Unit_{unit.Number}_{unit.Name}",
            Position = pos,
            FormationSlot = unit.FormationSlot,
            LayoutIndex = layoutIdx,
            WeaponSubClass = weaponSubClass,
            WeaponLevel = unit.WeaponLevel,
            攻击方式 = attackStyle,
            CaptureRemaining = unit.CaptureRemaining,
            等级 = unit.Level,
            单位类型 = unit.Type,
            IsEliteBoss = unit.IsEliteBoss,
            IsElf = unit.IsElf,
            Kind = unit.Kind,
            IsChild = unit.IsChild,
            IsMutated = unit.IsMutated,
            AuthCode = unit.AuthCode,
            IsAdvanced = unit.IsAdvanced,
            VariantColorIndex = unit.VariantColorIndex,
            MengyingThemeId = unit.MengyingThemeId,
            ChildJinyiShapeId = unit.ChildJinyiShapeId,
            HasAccessory = unit.HasAccessory,
            AccessoryColorIndex = unit.AccessoryColorIndex,
            OfficialCosmeticActor = officialActor ?? string.Empty
        };

        // 门派-Godot 端对敌人也有 Sprite；本地敌 unit_{N}_{CampIdle...} 同蓝补填
        if (!isPet && string.IsNullOrEmpty(entity.门派))
        {
            var store = ClientStore.Instance;
            if (store?.Characters != null)
            {
                foreach (var c in store.Characters)
                {
                    // && binds tighter than ||: this matches by CharacterId when it is positive,
                    // or by name for allied units. The first match sets the faction.
                    if (unit.CharacterId > 0 && c.Id == unit.CharacterId || (!isEnemy && c.Name == unit.Name))
                    {
                        entity.门派 = c.Faction ?? string.Empty;
                        break;
                    }
                }
            }
        }

        // Seeds each pool only while the entity's maximum is unset. Rage is seeded whenever its
        // maximum is unset, even when MaxRage is 0.
        if (unit.MaxHp > 0 && entity.最大气血 <= 0)
            entity.设置初始气血(unit.Hp, unit.MaxHp);
        if (unit.MaxMp > 0 && entity.最大魔法 <= 0)
            entity.设置初始魔法(unit.Mp, unit.MaxMp);
        if (entity.最大愤怒 <= 0)
            entity.设置初始愤怒(unit.Rage, unit.MaxRage);

        if (!string.IsNullOrEmpty(officialActor))
            entity.SetMeta("official_actor", officialActor);

        // HomePosition is where the return and dodge handlers snap the unit back to.
        entity.HomePosition = pos;
        // 对手中心 + ChangeHotArea 即向剧烈量 点 正（京中心敏均内移交）一次到位；
        // 「本端义养只下诊断不动源：远程端湗量」该注释在此重现边界沿据则（不切本地）
        entity.挨打坐标 = isEnemy ? pos + new Vector2(60, 28) : pos - new Vector2(60, 28);

        // 沿鹊行 _TryLoadModel async · do NOT await here（snapshot 控 entity set 完成后
        // 剧情实体本统挂 SceneTree · 沿部件 entity tree anim 延迟加载（load 沿封顶也手
        // 许延速 audio_extension 标出缺到对面 vendor hop folder · 器地路线方接完成判断内容）
        AddChild(entity);
        _unitEntityMap[unit.Number] = entity;
        _numberToInstanceId[unit.Number] = unit.InstanceId;
        // 快照隐身/连沿（官方 Guanxingit +movehide）：暗度 0.3 + ctrl（点击区不可选）+ ATB 排除预测
        entity.SetHidden(unit.IsHidden);
        if (_fieldForceShowEnemyHp && entity.IsEnemy)
            entity.SetFieldForceShowEnemyHp(true);
        _actionBarPredictor.SetHidden(unit.Number, unit.IsHidden);
        return entity;
    }



    // 续战快照注入（BattleResume.ApplyTo 注入 _resumeSnapshot 回调）
    private void RestoreCurrentBattleState(
        Lordemex.SharedLogic.Network.Dto.Game.BattleSessionSnapshotDto snapshot)
    {
        // Unlike the builder's seeding, the pools here are overwritten unconditionally with the
        // resumed values.
        _resumeSnapshot = snapshot;
        _officialBattleRound = Math.Max(1, snapshot.CurrentRound);
        foreach (var u in snapshot.Units)
        {
            // Units the builder made no entity for (number 0) have nothing to restore.
            if (!_unitEntityMap.TryGetValue(u.Number, out var e)) continue;
            e.设置初始气血(u.Hp, u.MaxHp);
            e.设置初始魔法(u.Mp, u.MaxMp);
            e.设置初始愤怒(u.Rage, u.MaxRage);
            // Statuses are added on top of any the entity already has, and each field value is
            // turned into its string form.
            foreach (var s in u.ResumeStatuses)
                e.增加状态(s.Name, s.RemainingDuration, s.ShieldValue, s.Layer, s.Permanent,
                    s.Fields.ToDictionary(pair => pair.Key, pair => pair.Value.ToString()),
                    s.SourceSkillId, s.Cp);
            if (!u.IsAlive) e.RestoreDownPose();
        }
        // ActionCount 续战快照注入
        foreach (var ka in snapshot.ResumeActionCounts)
            _unitActionCount[ka.Key] = ka.Value;
        // The predictor is reseeded with the resumed bar progress at the current tick count, then
        // the action-bar UI is redrawn from it.
        _actionBarPredictor.OnSnapshot(new ActionBarSnapshot { AllUnitsProgress = snapshot.ResumeActionBars }, (long)Time.GetTicksMsec());
        _RefreshActionBarUiFromPredictor();
        // 首帧消歧客户端点：OnBattleSnapshotReadyHandler / RestoreCurrentBattleState 需自冲视觉原始背景
        ApplyVisualSnapshot((_battleService as DORSAREN.Client.Services.Remote.RemoteBattleService)?.GetVisualSnapshot());
        ClientDiag.V($"[BattleResume·Hydrated] units={snapshot.Units.Count} progress={snapshot.ResumeActionBars.Count}");
    }

    // 沙盒命令应答：
    //   (A) 无表现错误且带 stream 时：snapshot 暂存，逐个 stream 入播放
    //   (B) 正在消费中 / 待 kick / 队列未空：snapshot 暂存，待队列空闲后 apply
    //   (C) 否则立即静默同步权威 snapshot
    public void ApplySandboxResult(Lordemex.SharedLogic.Network.Dto.Game.BattleSandboxCommandResponseDto resp)
    {
        // Failed or null responses change nothing.
        if (resp == null || !resp.Success) return;
        var remote = _battleService as DORSAREN.Client.Services.Remote.RemoteBattleService;
        // A response for another session is dropped. The check applies only when the service is
        // remote and the response carries a SessionId.
        if (remote != null && !string.IsNullOrEmpty(resp.SessionId)
            && !string.Equals(remote.CurrentBattleSessionId, resp.SessionId, System.StringComparison.Ordinal))
        {
            GameLog.W($"[BattleScene·Sandbox] 忽略过期会话响应 resp.SessionId={resp.SessionId} current={remote.CurrentBattleSessionId}");
            return;
        }
        // Visuals and the snapshot are handed to the remote service before either branch below
        // runs.
        remote?.ApplySandboxCommandVisualsAndSnapshot(resp);
        if (string.IsNullOrEmpty(resp.PresentationError) &&
            resp.EventStreams != null && resp.EventStreams.Count > 0)
        {
            // The snapshot is parked before the streams are queued, so it is applied after they
            // play rather than before.
            if (resp.Snapshot != null)
                _pendingSandboxSnapshotAfterStreams = resp.Snapshot;
            foreach (var es in resp.EventStreams)
                if (es != null) OnEventStreamReceivedHandler(es);
            return;
        }

        if (resp.Snapshot != null)
        {
            // While a stream is playing, a kick is pending or the queue is not empty, applying now
            // would race the playback, so the snapshot waits.
            if (_streamConsuming || _consumeKickPending || _streamQueue.Count > 0)
            {
                _pendingSandboxSnapshotAfterStreams = resp.Snapshot;
                return;
            }
            // Clears any older parked snapshot so it cannot be applied after this newer one.
            _pendingSandboxSnapshotAfterStreams = null;
            SyncAuthoritativeSnapshotSilent(resp.Snapshot);
        }
    }
}
