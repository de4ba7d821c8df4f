/*
 * Holds static tables that describe the overworld window hotkeys and the battle key hints, and
 * turns them into the help summary text. OverworldKey entries carry the key, its display combo, a
 * label, a battle-suppression flag and a window ID. DisplayKey entries are text only.
 * BuildLoginHelp walks the tables in declaration order, and AppendPairs lays each list out two
 * entries per row, so reordering an array changes the help layout.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Godot;

/// <summary>
/// 全局快捷键登记表。
///
/// 设计：
/// - 单一权威：OverworldMenuController._Input 按 Overworld 表分发（FlyKey 因需打开/隐藏 FlyLayer 单独处理）；
///   HelpLayer 的快捷键汇总文本由 BuildLoginHelp() 自动生成。
/// - WindowId 即 OverworldMenuController 的窗口 ID。
/// - FlightKey 是「不开窗口的特例」，单独成项、不进表。
/// </summary>
public static class HotkeyRegistry
{
    /// <summary>飞行/降落切换键（不开面板，FlyLayer 自管生命周期）。Godot.Key.F9=4194340L</summary>
    public const Key FlightKey = Key.F9;

    /// <summary>大世界单快捷键 → 打开对应窗口。SkipInBattle=该快捷键在 BattleHud 激活时不触发
    /// （仅 C 战斗期可弹）。</summary>
    public readonly record struct OverworldKey(
        Key Key, string Combo, string Label, bool SkipInBattle, int WindowId);

    /// <summary>
    /// Array order is also help order. Alt+C is the only entry with SkipInBattle false; Combo is
    /// display text, while Key holds the key value itself.
    /// </summary>
    public static readonly OverworldKey[] Overworld =
    {
        new(Key.W, "Alt+W", "人物",     SkipInBattle: true,  5),
        new(Key.S, "Alt+S", "设置",     SkipInBattle: true,  13),
        new(Key.T, "Alt+T", "队伍",     SkipInBattle: true,  14),
        new(Key.K, "Alt+K", "技能",     SkipInBattle: true,  15),
        new(Key.J, "Alt+J", "霓裳宝阁", SkipInBattle: true,  55),
        new(Key.C, "Alt+C", "快捷",   SkipInBattle: false, 3),
        new(Key.D, "Alt+D", "召唤兽",     SkipInBattle: true,  16),
        new(Key.L, "Alt+L", "炼妖",     SkipInBattle: true,  38),
        new(Key.P, "Alt+P", "宠物", SkipInBattle: true,  70),
        new(Key.E, "Alt+E", "背包",     SkipInBattle: true,  17),
        new(Key.Q, "Alt+Q", "任务",     SkipInBattle: true,  18),
        new(Key.F, "Alt+F", "好友",     SkipInBattle: true,  61),
        new(Key.B, "Alt+B", "百科",     SkipInBattle: true,  23),
        new(Key.A, "Alt+A", "悬赏",     SkipInBattle: true,  21),
        new(Key.V, "Alt+V", "成就",  SkipInBattle: true,  22),
        new(Key.Y, "Alt+Y", "影神图", SkipInBattle: true,  63),
    };

    /// <summary>战斗命令快捷键（PreBattleHud/BattleHud）。Combo 展示用。</summary>
    public static readonly DisplayKey[] BattleCommands =
    {
        new("Alt+W", "法术"),
        new("Alt+E", "道具"),
        new("Alt+D", "防御"),
        new("Alt+T", "保护"),
        new("Alt+G", "捕捉"),
        new("Alt+A", "普攻"),
        new("Alt+Q", "重复"),
        new("Alt+Z", "自动"),
    };

    /// <summary>
    /// Listed before BattleCommands in the help, so the battle section starts with these three.
    /// </summary>
    public static readonly DisplayKey[] BattleBasics =
    {
        new("Tab", "切换目标"),
        new("E(按)", "详情"),
        new("ESC", "脱战"),
    };

    public readonly record struct DisplayKey(string Combo, string Label);

    /// <summary>由登记表自动生成 HelpLayer 的快捷键汇总文本，
    /// 排版为两列（左右成对，大世界末尾补 F9）。</summary>
    public static string BuildLoginHelp()
    {
        var sb = new StringBuilder();
        // Section headings are prefixed with #R and rows with #Y, each starting on its own line.
        sb.Append("#R★ 快捷键速览 ★");
        sb.Append("\n#R〖大世界〗");

        // 大世界两列：左成对 + 末尾追加 F9
        var ow = new List<(string, string)>();
        foreach (var e in Overworld) ow.Add((e.Combo, e.Label));
        // F9 is written literally rather than read from FlightKey, so the two need to change
        // together. This makes 17 entries: eight full rows, with F9 alone on the last.
        ow.Add(("F9", "飞行/降落"));
        AppendPairs(sb, ow);

        sb.Append("\n#R〖战斗中〗");
        var bt = new List<(string, string)>();
        foreach (var e in BattleBasics) bt.Add((e.Combo, e.Label));
        // Basics plus commands make 11 entries, so Alt+Z ends up alone on the sixth row.
        foreach (var e in BattleCommands) bt.Add((e.Combo, e.Label));
        AppendPairs(sb, bt);

        return sb.ToString();
    }

    /// <summary>
    /// Each row starts on a new line prefixed with #Y, joins combo and label with a space, and
    /// separates the two columns with four spaces; an odd count leaves the last item by itself.
    /// </summary>
    private static void AppendPairs(StringBuilder sb, List<(string, string)> items)
    {
        for (int i = 0; i < items.Count; i += 2)
        {
            string left = items[i].Item1 + " " + items[i].Item2;
            if (i + 1 < items.Count)
            {
                string right = items[i + 1].Item1 + " " + items[i + 1].Item2;
                sb.Append($"\n#Y{left}    {right}");
            }
            else
            {
                sb.Append($"\n#Y{left}");
            }
        }
    }
}
