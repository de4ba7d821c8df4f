/*
 * Decides which unit models to warm and when, while WasAnimCache and the avatar loader do the
 * decoding and caching. HookPreheatTriggers subscribes to ClientStore events, and their handler
 * calls PreheatPartyAsync. That method turns the active party into ModelPreheatSpec entries, skips
 * the work when the party signature is unchanged, and hands the list to PreheatModelAnims, which
 * warms on a thread-pool task. Reset clears the flag, the stored signature and both caches, so the
 * next trigger starts over.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using DORSAREN.Autoload;
using Lordemex.SharedLogic.Network.Dto.Game;
using Godot;
using DORSAREN.UI.Wardrobe;

namespace DORSAREN.Client.Battle;

/// <summary>模型资源预热 · 登录后 + 换人时触发的调度器。
/// 本类负责"在该时机预热哪些单位"，真正解码/缓存由 WasAnimCache 承担。</summary>
public static class BattleResourcePreheater
{
    /// <summary>
    /// Set by PreheatAllOnceAsync on its first logged-in call and cleared only by Reset, and every
    /// read and write goes through _lock.
    /// </summary>
    private static bool _preheated = false;
    private static readonly object _lock = new object();

    public static bool IsPreheated
    {
        get { lock (_lock) return _preheated; }
    }

    /// <summary>
    /// Passed as the direction to every Warm call made from this class, pet models included.
    /// </summary>
    private const int ALLY_DIR = 2; // 与 BattleAnimator._dirFor(..., ally=true) 一致：我方朝右
    /// <summary>常用玩家模型（流派-武器），共 12 个。</summary>
    public static readonly string[] CommonPlayerModels = {
        "逍遥生-扇", "逍遥生-剑", "逍遥生-弓",
        "杀破狼-枪", "杀破狼-斧", "杀破狼-弓",
        "羽灵神-弓", "羽灵神-枪", "羽灵神-扇",
        "影精灵-双斧",
        "龙太子-枪",
        "凌波仙子-剑"
    };

    /// <summary>常用怪物模型（15 个）。</summary>
    public static readonly string[] CommonMonsterModels = {
        "大海龟", "虎头怪", "海毛虫", "再生反震", "蛤蟆精",
        "牛魔王", "白骨夫人", "六耳猕猴", "金鱼精", "玉兔精",
        "鬼将", "天兵", "妖将", "炎魔", "雪魔"
    };

    // WAS 动作文件名（stem）。
    private static readonly string[] PreheatStems = { "待机", "行走", "攻击", "挨打", "施法", "死亡", "防御" };

    /// <summary>
    /// Always returns a completed task and warms nothing. While logged out it returns before
    /// touching the flag, so a later logged-in call can still set it, and once the flag is set
    /// every call returns early.
    /// </summary>
    public static Task PreheatAllOnceAsync()
    {
        // 未登录时不预热；已登录时只置位标志，整表预热跳过，由按需句柄预热代替。
        var s0 = ClientStore.Instance;
        if (s0 == null || !s0.IsLoggedIn) {
            ClientDiag.V("[BattleResourcePreheater·SKIP] 未登录状态跳过启动期预热");
            return Task.CompletedTask;
        }
        lock (_lock) {
            if (_preheated) return Task.CompletedTask;
            _preheated = true;
        }
        ClientDiag.V($"[BattleResourcePreheater·SKIP] 跳过硬编码 {CommonPlayerModels.Length + CommonMonsterModels.Length} 模型整表预热（仅保留已登录按需句柄预热）");
        return Task.CompletedTask;
    }

    /// <summary>自定义预热名单。</summary>
    public static int PreheatList(IEnumerable<string> unitNames) => OfficialAvatarLoader.PreheatAvatars(unitNames);

    // ============================================================
    // 登录 + 换人 自动预热：订阅 ClientStore，把"我方出战队伍"用到的模型预热好
    // ============================================================

    private static bool _triggersHooked = false;
    private static string _lastPartySignature = "";

    /// <summary>订阅 ClientStore 的角色/出战事件 → 登录、换人/加减人时预热。幂等。</summary>
    public static void HookPreheatTriggers()
    {
        // Repeated calls do nothing once hooked. When ClientStore.Instance is still null the flag
        // stays false, so a later call can retry the subscription.
        if (_triggersHooked) return;
        var s = ClientStore.Instance;
        if (s == null) { ClientDiag.V("[BattleResourcePreheater·HOOK·SKIP] ClientStore.Instance==null · 稍后重试"); return; }
        s.CharactersChanged += OnCharactersChanged;
        // Party membership changes reuse the same handler, so their warm log also carries the
        // CharactersChanged trigger label.
        s.PartyMembershipChanged += OnCharactersChanged;
        _triggersHooked = true;
        ClientDiag.V("[BattleResourcePreheater·HOOK] 已订阅 ClientStore.CharactersChanged + PartyMembershipChanged → 登陆/换人 自动预热我方参战单位模型");

        // 若订阅时已经登录了，补一次
        if (s.IsLoggedIn && s.Characters != null && s.Characters.Count > 0)
            OnCharactersChanged();
    }

    private static void OnCharactersChanged()
    {
        var s = ClientStore.Instance;
        if (s?.IsLoggedIn != true) return;
        // The returned task is not awaited, so the handler returns while warming goes on in the
        // background.
        PreheatPartyAsync("CharactersChanged");
    }

    /// <summary>预热我方出战单位用到的模型动作；队伍签名未变时跳过。</summary>
    public static Task PreheatPartyAsync(string trigger)
    {
        var s = ClientStore.Instance;
        if (s == null || !s.IsLoggedIn || s.Characters == null || s.Characters.Count == 0)
            return Task.CompletedTask;

        var specs = new System.Collections.Generic.List<ModelPreheatSpec>();
        int activeCount = s.ActivePartyCount;
        // Reads Characters[0] through Characters[ActivePartyCount - 1], so the active members must
        // occupy the first slots of the list.
        for (int i = 0; i < activeCount; i++) {
            var ch = s.Characters[i];
            if (ch == null || string.IsNullOrEmpty(ch.Name)) continue;
            var (weaponName, secondaryName, subClass, modelRaw) = BattleScene.ResolveEquippedWeapon(ch.Name);
            // A character with no model from its equipped weapon falls back to its own Model, and
            // it is skipped when both are empty.
            if (string.IsNullOrEmpty(modelRaw)) modelRaw = ch.Model;
            if (string.IsNullOrEmpty(modelRaw)) continue;
            string? typeView = subClass > 0 ? BattleUnitModel.SubClassToType(subClass) : null;
            // A positive subclass appends its type view, so model "A" with view "B" gives the stem
            // "A-B", while subclass 0 keeps "A".
            string baseStem = typeView != null ? modelRaw + "-" + typeView : modelRaw;
            // With no model view, a character with Id 42 gets the key "char:42", and Id 0 or below
            // leaves the key null.
            string? entityKey = ch.ModelView?.EntityKey ?? (ch.Id > 0 ? $"char:{ch.Id}" : null);
            specs.Add(new ModelPreheatSpec {
                EntityKey = entityKey,
                ModelKey = baseStem,
                WeaponKey = weaponName,
                SecondaryKey = secondaryName
            });
        }
        // Joins each spec's four keys with commas and the specs with "|", with null keys left
        // empty. Two members give something like "char:1,A-B,W,|char:2,C,,", so a reorder also
        // counts as a new party.
        string sig = string.Join("|", System.Linq.Enumerable.Select(specs, s => $"{s.EntityKey},{s.ModelKey},{s.WeaponKey},{s.SecondaryKey}"));
        if (sig == _lastPartySignature) return Task.CompletedTask;
        // Stored before warming starts, so the same party is not warmed again until the signature
        // changes or Reset clears it, even if the warm fails.
        _lastPartySignature = sig;

        return PreheatModelAnims(specs, ALLY_DIR, $"party:{trigger}");
    }

    /// <summary>单独预热珍兽模型。</summary>
    public static Task PreheatPetModel(string petModel, string trigger)
    {
        if (ClientStore.Instance?.IsLoggedIn != true || string.IsNullOrEmpty(petModel)) return Task.CompletedTask;
        return PreheatModelAnims(new List<ModelPreheatSpec> { new() { ModelKey = petModel } }, ALLY_DIR, $"pet:{trigger}");
    }

    /// <summary>统一后台预热器：有句柄视图时预热句柄，否则按动作文件名预热模型目录。</summary>
    private static Task PreheatModelAnims(List<ModelPreheatSpec> specs, int dir, string trigger)
    {
        if (specs == null || specs.Count == 0) return Task.CompletedTask;
        return Task.Run(() =>
        {
            var sw = Stopwatch.StartNew();
            int warmed = 0, found = 0;
            foreach (var spec in specs) {
                // Each of the four keys is tried on its own. A key with an HD view warms that
                // view's handles and skips the folder lookup, and any other key falls back to a
                // non-HD folder.
                foreach (var handleName in new[] { spec.EntityKey, spec.ModelKey, spec.WeaponKey, spec.SecondaryKey }) {
                    if (string.IsNullOrEmpty(handleName)) continue;
                    if (BaseModelHd.TryGetView(handleName, out var view)) {
                        WarmHandles(view.ActionHandles?.Values, dir, ref found, ref warmed);
                        WarmHandles(view.WeaponActionHandles?.Values, dir, ref found, ref warmed);
                        WarmHandles(view.SecondaryWeaponActionHandles?.Values, dir, ref found, ref warmed);
                        continue;
                    }
                    string root = BattleUnitModel.ResolveAllowedNonHdDir(handleName);
                    if (string.IsNullOrEmpty(root)) continue;
                    foreach (var stem in PreheatStems) {
                        string path = Path.Combine(root, stem + ".was");
                        // Each stem maps to root/<stem>.was, where found counts files that exist
                        // and warmed counts Warm calls that returned true.
                        if (ModelFS.Exists(path)) { found++; if (WasAnimCache.Warm(path, dir)) warmed++; }
                    }
                }
            }
            sw.Stop();
            ClientDiag.V($"[BattleResourcePreheater·模型预热·DONE·{trigger}] 单位={specs.Count} 命中文件={found} 本次解码={warmed} 耗时={sw.ElapsedMilliseconds}ms(后台线程)");
            WasAnimCache.PrintStats(trigger);
        });
    }

    public struct ModelPreheatSpec
    {
        public string? EntityKey;
        public string ModelKey;
        public string? WeaponKey;
        public string? SecondaryKey;
    }

    /// <summary>
    /// Handles share the cache under a "handle:" prefix, so handle "x" is warmed as "handle:x".
    /// found counts every non-empty handle, whether or not Warm returns true.
    /// </summary>
    private static void WarmHandles(IEnumerable<string?>? handles, int dir, ref int found, ref int warmed)
    {
        if (handles == null) return;
        foreach (var handle in handles) {
            if (string.IsNullOrEmpty(handle)) continue;
            found++;
            if (WasAnimCache.Warm("handle:" + handle, dir)) warmed++;
        }
    }

    /// <summary>把战斗快照里每套衣柜外观（去重后）的动作提前预热。</summary>
    public static async Task PrepareWardrobeSnapshotAsync(BattleSessionSnapshotDto snapshot)
    {
        // Units with no wardrobe JSON or with "{}" are dropped, and Distinct compares the (model,
        // JSON) pairs by value, so units sharing one outfit warm it only once.
        var outfits = snapshot.Units
            .Where(unit => !string.IsNullOrEmpty(unit.OfficialWardrobeJson) && unit.OfficialWardrobeJson != "{}")
            .Select(unit => (unit.OfficialWardrobeModel, unit.OfficialWardrobeJson))
            .Distinct()
            .ToArray();
        var timer = Stopwatch.StartNew();
        foreach (var outfit in outfits)
            await OfficialWardrobeAnimation.WarmAsync(outfit.OfficialWardrobeModel, outfit.OfficialWardrobeJson, battle: true);
        if (outfits.Length > 0)
            GameLog.I($"[WardrobeBattleReady] outfits={outfits.Length} elapsed_ms={timer.ElapsedMilliseconds} all_battle_actions=true");
    }

    /// <summary>清空预热标志、队伍签名、头像缓存与动作缓存，下次预热重新来过。</summary>
    public static void Reset()
    {
        // Only _preheated takes the lock, and _triggersHooked is not reset, so the event
        // subscriptions stay in place.
        lock (_lock) { _preheated = false; }
        _lastPartySignature = "";
        OfficialAvatarLoader.ClearAvatarCache();
        WasAnimCache.Clear();
        ClientDiag.V("[BattleResourcePreheater·RESET] 预热标志 + AvatarLoader cache + WasAnimCache 全清");
    }
}
