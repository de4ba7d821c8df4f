/*
 * Holds the session's static catalogs in a node reached through the static Instance: items by name
 * and by id, pets, NPCs, scene names and music, entry points, teleport points and an item sort
 * table. StaticDataClient pushes JSON in through the Apply methods. Most of them parse with the
 * static TryBuild helpers or RequiredCatalogValidator and swap in the new collection only on
 * success, so a bad payload leaves the previous catalog in place. The Clear methods replace
 * collections with new empty ones, and ResetSessionCatalogs runs all of them. Lookups return false
 * or null instead of throwing on unknown or invalid keys.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Serialization;
using DORSAREN.Net;
using DORSAREN.Network;
using Godot;
using Lordemex.SharedLogic.Character.Data;

/// <summary>
/// 静态目录节点(autoload)：持有 StaticDataClient 登录后拉取的道具/召唤兽/NPC/场景名/入场点/传送点目录。
/// 目录只由 StaticDataClient 回灌(Apply*/Clear*)；_Ready 时补一次 ApplyAllToGameData，接上就绪前已缓存的目录。
/// </summary>
public partial class GameData : Node
{
    /// <summary>
    /// Set on entering the tree and cleared on exit only if it still points at this node, so an
    /// older node leaving does not erase a newer one.
    /// </summary>
    public static GameData Instance { get; private set; }

    /// <summary>目录 JSON 与线上协议同为 snake_case；数字可写成字符串。</summary>
    private static readonly JsonSerializerOptions CatalogJson = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        PropertyNameCaseInsensitive = true,
        NumberHandling = JsonNumberHandling.AllowReadingFromString,
    };

    /// <summary>道具目录，键为道具名。</summary>
    public Dictionary<string, ItemData> Items { get; private set; } = new(StringComparer.Ordinal);
    /// <summary>
    /// Filled from the same payload as Items; only items with Id &gt; 0 appear, and on a duplicate
    /// id the first one wins.
    /// </summary>
    public Dictionary<int, ItemData> ItemsById { get; private set; } = new();
    public List<NpcData> Npcs { get; private set; } = new();
    public Dictionary<int, string> SceneNames { get; private set; } = new();
    /// <summary>各场景入场点，每点为 [x, y, ...] 格坐标。</summary>
    public Dictionary<int, List<int[]>> MapPoints { get; private set; } = new();
    public List<TeleportPoint> TeleportPoints { get; private set; } = new();
    /// <summary>召唤兽静态属性，键为召唤兽名。</summary>
    private Dictionary<string, JsonElement> _pets = new(StringComparer.Ordinal);
    /// <summary>
    /// Raw text stored with no parsing; null after a clear.
    /// </summary>
    private string? _itemSortTableJson;
    private Dictionary<string, string> _sceneBgm = new(StringComparer.Ordinal);

    public override void _EnterTree()
    {
        // Assigned before _Ready runs, so the instance already exists when _Ready applies the
        // cached catalogs.
        Instance = this;
    }

    public override void _Ready()
    {
        StaticDataClient.ApplyAllToGameData();
    }

    public override void _ExitTree()
    {
        if (Instance == this) Instance = null;
    }

    // ── 查询 ──

    public bool TryGetItem(string name, [MaybeNullWhen(false)] out ItemData item)
    {
        // Null or empty names fail early; Dictionary.TryGetValue would throw ArgumentNullException
        // on a null key.
        if (!string.IsNullOrEmpty(name) && Items.TryGetValue(name, out item)) return true;
        item = default!;
        return false;
    }

    public bool TryGetItemById(int id, [MaybeNullWhen(false)] out ItemData item)
    {
        // Ids of 0 or less are never indexed, so they return false without a lookup.
        if (id > 0 && ItemsById.TryGetValue(id, out item)) return true;
        item = default!;
        return false;
    }

    /// <summary>道具名；未知 id 返回 null。</summary>
    public string? GetItemNameById(int id)
        => TryGetItemById(id, out var item) && !string.IsNullOrEmpty(item.Name) ? item.Name : null;

    /// <summary>展示名（ShownName 为空时用道具名）；未知 id 返回 null。</summary>
    public string? GetItemShownNameById(int id)
    {
        if (!TryGetItemById(id, out var item)) return null;
        if (!string.IsNullOrWhiteSpace(item.ShownName)) return item.ShownName;
        // Without a ShownName, the plain name is used; an empty name gives null, so callers never
        // get an empty string.
        return string.IsNullOrEmpty(item.Name) ? null : item.Name;
    }

    public bool TryGetScene(int sceneId, out string name)
    {
        // A stored null name counts as missing; on failure name is the empty string, never null.
        if (SceneNames.TryGetValue(sceneId, out var n) && n != null)
        {
            name = n;
            return true;
        }
        name = "";
        return false;
    }

    // ── 目录构建（只解析不落地，StaticDataClient 亦用于校验） ──

    /// <summary>
    /// items JSON 为 { 道具名: 道具 } 对象；byId 按 Id(&gt;0) 建索引，id 重复时保留先出现者并计入 duplicateIds。
    /// </summary>
    public static bool TryBuildItemsCatalog(string json,
        out Dictionary<string, ItemData> byName,
        out Dictionary<int, ItemData> byId,
        out int duplicateIds,
        out string? error)
    {
        byName = new Dictionary<string, ItemData>(StringComparer.Ordinal);
        byId = new Dictionary<int, ItemData>();
        duplicateIds = 0;
        error = null;
        // Null, empty or whitespace input fails with an error message instead of a parse
        // exception.
        if (string.IsNullOrWhiteSpace(json)) { error = "items 为空"; return false; }
        try
        {
            var parsed = JsonSerializer.Deserialize<Dictionary<string, ItemData>>(json, CatalogJson);
            // A JSON null or {} parses but has no items, so it fails.
            if (parsed == null || parsed.Count == 0) { error = "items 无条目"; return false; }
            foreach (var kv in parsed)
            {
                // Entries with an empty key are skipped entirely and appear in neither index.
                if (string.IsNullOrEmpty(kv.Key)) continue;
                byName[kv.Key] = kv.Value;
                int id = kv.Value.Id;
                if (id <= 0) continue;
                // Example: two items both with Id 7 both stay in byName, but only the first
                // enumerated takes slot 7, and the second raises duplicateIds to 1.
                if (!byId.TryAdd(id, kv.Value)) duplicateIds++;
            }
            // Returns false when every key was skipped, even though parsing succeeded.
            return byName.Count > 0;
        }
        catch (Exception e)
        {
            // Any exception, not just JsonException, is turned into the error text.
            error = e.Message;
            return false;
        }
    }

    /// <summary>pets JSON 为 { 召唤兽名: 属性对象 } 的非空对象。</summary>
    public static bool TryBuildPetsCatalog(string json, out Dictionary<string, JsonElement> pets)
    {
        pets = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
        if (string.IsNullOrWhiteSpace(json)) return false;
        try
        {
            // Clone detaches each stored element from this document, which is disposed when the
            // method returns; without it the stored elements could not be read later.
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return false;
            foreach (var prop in doc.RootElement.EnumerateObject())
            {
                // One non-object value rejects the whole catalog, and the caller then keeps its
                // old table.
                if (prop.Value.ValueKind != JsonValueKind.Object) return false;
                pets[prop.Name] = prop.Value.Clone();
            }
            return pets.Count > 0;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    public static bool TryBuildNpcsCatalog(string json, out List<NpcData> npcs)
    {
        npcs = new List<NpcData>();
        if (string.IsNullOrWhiteSpace(json)) return false;
        try
        {
            var list = JsonSerializer.Deserialize<List<NpcData>>(json, CatalogJson);
            if (list == null) return false;
            foreach (var n in list)
            {
                // A JSON null entry in the array fails the whole list.
                if (n == null) return false;
                npcs.Add(n);
            }
            return npcs.Count > 0;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    public static bool TryBuildTeleportPointsCatalog(string json, out List<TeleportPoint> points)
    {
        points = new List<TeleportPoint>();
        if (string.IsNullOrWhiteSpace(json)) return false;
        try
        {
            var list = JsonSerializer.Deserialize<List<TeleportPoint>>(json, CatalogJson);
            if (list == null) return false;
            // Unlike the other builders, an empty array succeeds and yields an empty list.
            points = list;
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    // ── StaticDataClient 回灌：解析失败时保留旧目录 ──

    public void ApplyItemsJson(string json)
    {
        // On failure both old dictionaries stay; on success both are replaced together, so the
        // name and id indexes always come from the same payload.
        if (!TryBuildItemsCatalog(json, out var byName, out var byId, out int dup, out var error))
        {
            GameLog.E($"[GameData] 道具目录解析失败 · 保留旧表 · {error}");
            return;
        }
        Items = byName;
        ItemsById = byId;
        GameLog.D($"[GameData] 道具目录 · {byName.Count} 条 · id 索引 {byId.Count}" + (dup > 0 ? $" · 重复 id {dup}" : ""));
    }

    public void ClearItemsCatalog()
    {
        Items = new Dictionary<string, ItemData>(StringComparer.Ordinal);
        ItemsById = new Dictionary<int, ItemData>();
    }

    public void ApplySortTableJson(string json) => _itemSortTableJson = json;

    public void ClearItemSortTable() => _itemSortTableJson = null;

    public void ApplyPetsJson(string json)
    {
        if (TryBuildPetsCatalog(json, out var pets)) _pets = pets;
        else GameLog.E("[GameData] 召唤兽目录解析失败 · 保留旧表");
    }

    public void ClearPetsCatalog() => _pets = new Dictionary<string, JsonElement>(StringComparer.Ordinal);

    public void ApplyNpcsJson(string json)
    {
        if (TryBuildNpcsCatalog(json, out var npcs)) Npcs = npcs;
        else GameLog.E("[GameData] NPC 目录解析失败 · 保留旧表");
    }

    public void ClearNpcsCatalog() => Npcs = new List<NpcData>();

    public void ApplySceneNamesJson(string json)
    {
        // Parsing and validation are done by RequiredCatalogValidator; SceneNames changes only
        // when it succeeds.
        if (RequiredCatalogValidator.TryParseSceneNamesJson(json, out var names)) SceneNames = names;
        else GameLog.E("[GameData] 场景名目录解析失败 · 保留旧表");
    }

    public void ClearSceneNamesCatalog() => SceneNames = new Dictionary<int, string>();

    /// <summary>scene_bgm 为 { 场景id: 曲目 } 对象。</summary>
    public void ApplySceneBgmJson(string json)
    {
        try
        {
            var map = JsonSerializer.Deserialize<Dictionary<string, string>>(json, CatalogJson);
            // A JSON null gives a null map and leaves the old table; the copy pins ordinal key
            // comparison.
            if (map != null) _sceneBgm = new Dictionary<string, string>(map, StringComparer.Ordinal);
        }
        catch (JsonException e)
        {
            // Only JsonException is caught here.
            GameLog.E($"[GameData] 场景音乐目录解析失败 · 保留旧表 · {e.Message}");
        }
    }

    public void ClearSceneBgmCatalog() => _sceneBgm = new Dictionary<string, string>(StringComparer.Ordinal);

    public void ApplyMapPointsJson(string json)
    {
        if (RequiredCatalogValidator.TryParseMapPointsJson(json, out var points)) MapPoints = points;
        else GameLog.E("[GameData] 入场点目录解析失败 · 保留旧表");
    }

    public void ClearMapPointsCatalog() => MapPoints = new Dictionary<int, List<int[]>>();

    public void ApplyTeleportPointsJson(string json)
    {
        if (TryBuildTeleportPointsCatalog(json, out var points)) TeleportPoints = points;
        else GameLog.E("[GameData] 传送点目录解析失败 · 保留旧表");
    }

    public void ClearTeleportPointsCatalog() => TeleportPoints = new List<TeleportPoint>();

    /// <summary>登出/切号：清空全部会话目录。</summary>
    public void ResetSessionCatalogs()
    {
        ClearItemsCatalog();
        ClearItemSortTable();
        ClearPetsCatalog();
        ClearNpcsCatalog();
        ClearSceneNamesCatalog();
        ClearSceneBgmCatalog();
        ClearMapPointsCatalog();
        // After this, all collections are new and empty and the sort table is null.
        ClearTeleportPointsCatalog();
    }
}
