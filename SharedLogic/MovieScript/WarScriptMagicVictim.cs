/*
 * Parses a magic attack's victim text into immutable victim records, one per group of id, hp
 * change and status. Groups without a parsable id are dropped, and missing or malformed hp and
 * status fields become zero.
 */
using System.Globalization;

namespace Lordemex.SharedLogic.MovieScript;

/// <summary>法术攻击的一名受击者：HpChange 为正表示扣血；VicStatus 为 2 表示被击倒。</summary>
public sealed class WarScriptMagicVictim
{
    public WarScriptMagicVictim(int victimId, int hpChange, int vicStatus)
    {
        VictimId = victimId;
        HpChange = hpChange;
        VicStatus = vicStatus;
    }

    public int VictimId { get; }
    public int HpChange { get; }
    public int VicStatus { get; }

    /// <summary>
    /// VictimInfo："受击者id:扣血:状态" 若干组，组间以 ; 或 | 分隔，组内以 : 或 , 分隔；
    /// 扣血与状态可省（按 0）。受击者 id 无法解析的组跳过。
    /// </summary>
    public static List<WarScriptMagicVictim> ParseVictimInfo(string? victimInfo)
    {
        var list = new List<WarScriptMagicVictim>();
        if (string.IsNullOrWhiteSpace(victimInfo)) return list;
        foreach (var group in victimInfo.Split(new[] { ';', '|' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // Empty entries are kept so fields stay in position: "12::2" gives hp 0 and status 2.
            // Example: "12:30:2|15,8" yields (12,30,2) and (15,8,0), while "x:5" is skipped.
            var parts = group.Split(new[] { ':', ',' }, StringSplitOptions.TrimEntries);
            if (!TryInt(parts, 0, out int id)) continue;
            TryInt(parts, 1, out int hp);
            TryInt(parts, 2, out int status);
            list.Add(new WarScriptMagicVictim(id, hp, status));
        }
        return list;
    }

    private static bool TryInt(string[] parts, int index, out int value)
    {
        value = 0;
        // An index past the end returns false with 0, and a failed parse also leaves 0, so
        // optional fields need no separate check.
        return index < parts.Length && int.TryParse(parts[index], NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
    }
}
