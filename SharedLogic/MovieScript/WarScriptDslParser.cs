/*
 * Turns a battle-script command word into a command kind, checking the alias table of older names
 * first and then the enum names themselves, both ignoring case. ToCommandToken maps a kind back to
 * its canonical enum name, using "Unknown" for undefined values.
 */
namespace Lordemex.SharedLogic.MovieScript;

/// <summary>战中剧本指令字：规范名即枚举名，另收官方旧名（前导 '.' 忽略，不区分大小写）。</summary>
public static class WarScriptDslParser
{
    /// <summary>
    /// Aliases are checked before enum names, and several old names can share one kind, for example
    /// Protect and BackUpSprite both give GuardFor.
    /// </summary>
    private static readonly Dictionary<string, WarScriptCommandKind> Aliases = new(StringComparer.OrdinalIgnoreCase)
    {
        ["LoadActor"] = WarScriptCommandKind.TeachWord,
        ["SpawnUnit"] = WarScriptCommandKind.TeachWord,
        ["AddUnit"] = WarScriptCommandKind.TeachWord,
        ["QuickAdd"] = WarScriptCommandKind.MakeSpriteAdd,
        ["DelUnit"] = WarScriptCommandKind.ClrAllSprite,
        ["Defend"] = WarScriptCommandKind.Warding,
        ["BackUpSprite"] = WarScriptCommandKind.GuardFor,
        ["Protect"] = WarScriptCommandKind.GuardFor,
        ["BookSpeak"] = WarScriptCommandKind.Chat,
        ["LegacyCmd_TeamTalk"] = WarScriptCommandKind.LegacyTeamTalk,
        ["LoadSprite"] = WarScriptCommandKind.Change,
        ["SetUnitSpacialState"] = WarScriptCommandKind.SetStatus,
        ["NormalMoveTimes"] = WarScriptCommandKind.IMoveSprite,
        ["Animation"] = WarScriptCommandKind.IMoveSprite,
        ["PlayScreenCapEffect"] = WarScriptCommandKind.ScreenCapEffect,
    };

    public static bool TryResolveCommandKind(string? command, out WarScriptCommandKind kind)
    {
        kind = WarScriptCommandKind.Unknown;
        string word = (command ?? "").Trim().TrimStart('.');
        // Numeric words are rejected because Enum.TryParse accepts digits. Example: ".Attack "
        // becomes "Attack" and resolves, while "7" returns false.
        if (word.Length == 0 || int.TryParse(word, out _)) return false;
        if (Aliases.TryGetValue(word, out kind)) return true;
        // Parsing "Unknown" succeeds but is reported as unresolved, so Unknown is never returned
        // together with true.
        return Enum.TryParse(word, true, out kind) && kind != WarScriptCommandKind.Unknown;
    }

    /// <summary>执行记录里的指令记号（规范名）。</summary>
    public static string ToCommandToken(WarScriptCommandKind kind) =>
        Enum.IsDefined(kind) ? kind.ToString() : WarScriptCommandKind.Unknown.ToString();
}
