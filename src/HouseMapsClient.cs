/*
 * Holds three fixed sets of map IDs for the interior, courtyard and loft layers. IsHouseMap
 * reports whether an ID is in any of the sets, and LayerOf returns the Chinese name of the layer
 * an ID belongs to.
 */
using System.Collections.Generic;

/// <summary>
/// PM 2026-07-10 —— 怡苑客户端地图ID清单（沿权威 怡苑/主控.lua + 子项物 房子.lua，
/// 单一来源 = 怡苑/主控.lua 的 Interior/Courtyard/阁楼分类）.
/// 用于：放置 gate（室内/庭院/阁楼才出放置UI）、地图ID→层（室内/庭院/阁楼）归类.
/// </summary>
public static class HouseMapsClient
{
    // 室内（GF_RoomType==1）
    private static readonly HashSet<int> Interior = new HashSet<int>
    {
        1310,1311,1312,1313,1314,1315,1316,1317,1318,1319,1320,1321,1322,1323,1324,1325,
        1326,1327,1328,1329,1330,1331,1332,1333,1334,1335,1336,1337,1338,
        1401,1402,1403,1404,1405,1406,1407,1408,1409,1410,1411,1412,1413,1414,1415,
        1416,1417,1418,1933,1935,1937,1939,1941,1943,1945,1947,1949,1951,1953,1954,
        1955,1958,1959,1960,1961,1962,1963,1965,1966,1967,1968,1969,1970,
    };

    // 正院 + PK厅（GF_RoomType==2）
    private static readonly HashSet<int> Courtyard = new HashSet<int>
    {
        1420,1421,1422,1424,1306,1885,1380,1382,
    };

    // 阁楼（GF_RoomType==3）
    private static readonly HashSet<int> Loft = new HashSet<int>
    {
        1934,1936,1938,1940,1942,1944,1946,1948,1950,1952,1964,1971,
    };

    /// <summary>是否家园地图（怡苑室内/庭院/阁楼任一）.</summary>
    public static bool IsHouseMap(int mapId) =>
        Interior.Contains(mapId) || Courtyard.Contains(mapId) || Loft.Contains(mapId);

    /// <summary>mapId→层中文名（室内/庭院/阁楼），非家园返回 null.</summary>
    public static string LayerOf(int mapId)
    {
        // The sets are checked in order, so if an ID were listed in more than one set, the earlier
        // layer's name would win.
        if (Interior.Contains(mapId)) return "室内";
        if (Courtyard.Contains(mapId)) return "庭院";
        if (Loft.Contains(mapId)) return "阁楼";
        // An ID in none of the sets gives null, which matches IsHouseMap returning false.
        return null;
    }
}
