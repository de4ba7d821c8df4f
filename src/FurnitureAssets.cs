/*
 * Static lookup tables for placeable furniture. One maps each item name to the orientation numbers
 * it has. The other maps some items to a cell width and height; items missing from it count as 1×1
 * with no collision. Callers check an item with IsPlaceable, get the cells it covers around a grid
 * point from FootprintCells, build its asset path from name and orientation with PackKey, and step
 * through orientations with NextDir.
 */
using System.Collections.Generic;

/// <summary>
/// PM 2026-07-10 —— 分房间家具：家具资产（名字 / 朝向）与占格尺寸.
/// 路向：家具/{名}_{朝向}.was.
/// 部分家具带 Size · 1×1 不带 —— 走 Footprint.ContainsKey gate.
/// </summary>
public static class FurnitureAssets
{
    /// <summary>家具 → 实有朝向列表（不含 0）.</summary>
    public static readonly Dictionary<string, int[]> Dirs = new Dictionary<string, int[]>
    {
        // 无朝向（单向）
        ["仙人掌"] = new[] { 1 }, ["君子兰"] = new[] { 1 }, ["天山云雪"] = new[] { 1 },
        ["嵌玉虎纹桌"] = new[] { 1 }, ["彩绘花瓶"] = new[] { 1 }, ["文竹"] = new[] { 1 },
        ["桦木圆桌"] = new[] { 1 }, ["水仙"] = new[] { 1 }, ["玉瓷画瓶"] = new[] { 1 },
        ["红木八仙桌"] = new[] { 1 }, ["蝴蝶兰"] = new[] { 1 }, ["银烛台"] = new[] { 1 },
        ["桦木地板"] = new[] { 1 }, ["漆花地板"] = new[] { 1 },
        // 多朝向
        ["月牙凳"] = new[] { 1, 2 }, ["漆花竹凳"] = new[] { 1, 2 },
        ["桦木靠背椅"] = new[] { 1, 2, 3, 4 },
        ["长信宫灯"] = new[] { 1, 2, 3, 4 }, ["龟鹤延年灯"] = new[] { 1, 2 },
        ["印花屏风"] = new[] { 1, 2 }, ["草编地毯"] = new[] { 1, 2 },
        ["蓝绸绣花帘"] = new[] { 1, 2 }, ["踏春图"] = new[] { 1, 2 },
        ["雕花马桶"] = new[] { 1, 2 }, ["麻布地毯"] = new[] { 1, 2 },
        // 双朝向
        ["八卦镇邪榻"] = new[] { 1, 2 }, ["兽皮地毯"] = new[] { 1, 2 },
        ["双鱼吉庆柜"] = new[] { 1, 2 }, ["夕阳山水图"] = new[] { 1, 2 },
        ["彩绘立柜"] = new[] { 1, 2 }, ["桦木立柜"] = new[] { 1, 2 },
        ["榛木床"] = new[] { 1, 2 }, ["狮子图屏风"] = new[] { 1, 2 },
        ["猛虎坐山图"] = new[] { 1, 2 }, ["白鹤展翅帘"] = new[] { 1, 2 },
        ["神仙帐"] = new[] { 1, 2 }, ["花鸟图屏风"] = new[] { 1, 2 },
        ["黑麻垂曼帘"] = new[] { 1, 2 },
    };

    /// <summary>占格尺寸（元格 w×h；未列者 1×1）.</summary>
    public static readonly Dictionary<string, (int w, int h)> Footprint = new Dictionary<string, (int, int)>
    {
        // Each value is (w, h) in cells, and FootprintCells centres it on the chosen cell.
        ["桦木圆桌"] = (4, 4), ["嵌玉虎纹桌"] = (4, 4), ["红木八仙桌"] = (4, 4),
        ["榛木床"] = (4, 4), ["神仙帐"] = (4, 4),
        ["八卦镇邪榻"] = (4, 2), ["双鱼吉庆柜"] = (4, 2), ["彩绘立柜"] = (4, 2), ["桦木立柜"] = (4, 2),
        ["印花屏风"] = (4, 2), ["狮子图屏风"] = (4, 2), ["花鸟图屏风"] = (4, 2),
        ["月牙凳"] = (2, 2), ["漆花竹凳"] = (2, 2), ["桦木靠背椅"] = (2, 2),
        ["银烛台"] = (2, 2), ["长信宫灯"] = (2, 2), ["龟鹤延年灯"] = (2, 2),
        ["彩绘花瓶"] = (2, 2), ["玉瓷画瓶"] = (2, 2), ["雕花马桶"] = (2, 2),
        ["仙人掌"] = (2, 2), ["君子兰"] = (2, 2), ["文竹"] = (2, 2), ["水仙"] = (2, 2),
        ["蝴蝶兰"] = (2, 2), ["天山云雪"] = (2, 2),
    };

    /// <summary>是否可放置的家具.</summary>
    public static bool IsPlaceable(string name) => name != null && Dirs.ContainsKey(name);

    /// <summary>是否带碰撞格的家具 (Footprint 有 Key 即 true).</summary>
    public static bool HasCollision(string name) => name != null && Footprint.ContainsKey(name);

    /// <summary>在 (gx,gy) 处放置时，该家具实占的全部元格（ix=gx-floor(w/2)）.</summary>
    public static IEnumerable<(int, int)> FootprintCells(string name, int gx, int gy)
    {
        // A name with no Footprint entry yields no cells at all, not its own single cell.
        if (!Footprint.TryGetValue(name, out var fp)) yield break;
        // Integer halving puts the origin up and left of centre for even sizes: a 4×2 item at (10,
        // 5) starts at (8, 4) and covers x 8..11, y 4..5.
        int sx = gx - fp.w / 2, sy = gy - fp.h / 2;
        // Columns form the outer loop, so cells come out column by column.
        for (int dx = 0; dx < fp.w; dx++)
            for (int dy = 0; dy < fp.h; dy++)
                yield return (sx + dx, sy + dy);
    }

    /// <summary>家具/{名}_{朝向}.was.</summary>
    public static string PackKey(string name, int dir) => $"家具/{name}_{dir}.was";

    /// <summary>循环到下一可用朝向（R 键用）.</summary>
    public static int NextDir(string name, int curDir)
    {
        // An unknown name or an empty list leaves the orientation unchanged.
        if (!Dirs.TryGetValue(name, out var arr) || arr.Length == 0) return curDir;
        // The index wraps, so for 桦木靠背椅 {1,2,3,4} a current 4 goes back to 1, and a one-entry list
        // returns the same value.
        for (int i = 0; i < arr.Length; i++)
            if (arr[i] == curDir) return arr[(i + 1) % arr.Length];
        // A current orientation that is not in the list, such as 0, resets to the first entry.
        return arr[0];
    }
}
