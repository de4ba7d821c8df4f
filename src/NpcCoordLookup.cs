/*
 * Keeps an in-memory table of NPC coordinates keyed by scene id and NPC name, filled from a server
 * JSON array. Each Init replaces the whole table, and lookups are exact matches on both key parts.
 */
using System.Collections.Generic;
using Godot;

/// <summary>
/// 全地图 NPC 坐标表(init 注入) · 按 场景 id + NPC 名 查坐标。
/// </summary>
public static class NpcCoordLookup
{
    static bool _loaded;
    static readonly Dictionary<(int sceneId, string name), (float X, float Y)> _table = new();

    public static void Init(string coordJson)
    {
        _table.Clear();
        // Marked as loaded even when parsing then fails, so a bad payload leaves an empty table
        // without the not-loaded error later.
        _loaded = true;
        if (string.IsNullOrEmpty(coordJson)) { GameLog.E("[NpcCoordLookup] Init 空 coordJson"); return; }
        var j = new Json();
        if (j.Parse(coordJson) != Error.Ok) { GameLog.E("[NpcCoordLookup] Init JSON 解析失败 · " + j.GetErrorMessage()); return; }
        if (j.Data.VariantType != Variant.Type.Array) { GameLog.E("[NpcCoordLookup] Init JSON 顶层非 array"); return; }
        var arr = j.Data.AsGodotArray();
        foreach (var v in arr)
        {
            if (v.VariantType != Variant.Type.Dictionary) continue;
            var d = v.AsGodotDictionary();
            int sceneId = (int)(double)d["scene_id"];
            string name = (string)d["name"];
            float x = (float)(double)d["x"];
            float y = (float)(double)d["y"];
            // A later entry with the same scene and name overwrites an earlier one.
            _table[(sceneId, name)] = (x, y);
        }
        GameLog.D($"[NpcCoordLookup] Init 注入 {_table.Count} 条(服务端源)");
    }

    public static bool TryGet(int sceneId, string npcName, out float x, out float y)
    {
        // Only logs when Init has not run; the lookup still goes ahead and fails on the empty
        // table.
        if (!_loaded) GameLog.E("[NpcCoordLookup] 未注入(须登录后 StaticDataClient.PullNpcCatalog → Init)· 查表失败");
        if (_table.TryGetValue((sceneId, npcName), out var c))
        {
            x = c.X; y = c.Y;
            return true;
        }
        x = 0f; y = 0f;
        return false;
    }
}
