/*
 * Holds the settings for one movie theater play, such as the script type, the skip and dialog
 * rules, the party and spell asset snapshots, and the battle handoff time. The Effective*
 * properties combine each raw flag with the script type, so a FullStage script always hides the
 * map animation and the HUD and blocks world input. FromDocument is built on FullStageDefaults and
 * then copies in the caller's arguments.
 */
using System.Collections.Generic;
using Lordemex.SharedLogic.MovieScript;

/// <summary>
/// 一次电影剧院演播的选项：剧本类型、隔离/隐藏、可跳过、对话托管、队伍与法术素材快照、战斗交接时刻。
/// FullStage 总是隐藏 HUD、屏蔽大地图输入并隐藏地图动画。
/// </summary>
public sealed class MovieTheaterOptions
{
    public MovieScriptType ScriptType { get; set; } = MovieScriptType.FullStage;
    public bool HideAnimation { get; set; }
    public bool HideHud { get; set; }
    public bool BlockWorldInput { get; set; }
    public bool UseSceneMusic { get; set; }
    public bool CanSkip { get; set; } = true;
    /// <summary>等宿主对话框收起后再开幕。</summary>
    public bool WaitDialogClose { get; set; }
    public string? HeroNameOverride { get; set; }
    public IReadOnlyList<MoviePartyMemberSnapshot>? PartySnapshots { get; set; }
    public IReadOnlyList<MovieMagicAssetEntry>? MagicAssets { get; set; }
    public string? RunId { get; set; }
    public string? BatchId { get; set; }
    /// <summary>播放到该毫秒时交接战斗；0 表示无交接。</summary>
    public int BattleHandoffAtMs { get; set; }

    /// <summary>
    /// These are OR-ed with the script type: with FullStage and HideAnimation false,
    /// EffectiveHideAnimation is still true. For any other script type, only the raw flag decides.
    /// </summary>
    public bool EffectiveHideAnimation => HideAnimation || ScriptType == MovieScriptType.FullStage;
    public bool EffectiveHideHud => HideHud || ScriptType == MovieScriptType.FullStage;
    public bool EffectiveBlockWorldInput => BlockWorldInput || ScriptType == MovieScriptType.FullStage;

    public static MovieTheaterOptions FullStageDefaults() => new()
    {
        ScriptType = MovieScriptType.FullStage,
        HideHud = true,
        BlockWorldInput = true,
    };

    /// <summary>按剧本文档建全舞台选项；剧本要求隐藏地图动画时一并隐藏。</summary>
    public static MovieTheaterOptions FromDocument(
        MovieScriptDocument doc,
        IReadOnlyList<MoviePartyMemberSnapshot>? partySnapshots,
        IReadOnlyList<MovieMagicAssetEntry>? magicAssets,
        bool canSkip = true,
        bool waitDialogClose = false,
        string? heroNameOverride = null,
        string? runId = null,
        string? batchId = null,
        bool? useSceneMusic = null,
        int battleHandoffAtMs = 0)
    {
        // The defaults already set HideHud and BlockWorldInput to true, so these two stay true
        // even if ScriptType is changed to a non-FullStage type later.
        var options = FullStageDefaults();
        options.HideAnimation = doc != null && doc.HideMapAnimation;
        options.CanSkip = canSkip;
        options.WaitDialogClose = waitDialogClose;
        // An override that is empty or only whitespace is stored as null, and any other value is
        // trimmed, so "  Hero  " becomes "Hero".
        options.HeroNameOverride = string.IsNullOrWhiteSpace(heroNameOverride) ? null : heroNameOverride.Trim();
        options.PartySnapshots = partySnapshots;
        options.MagicAssets = magicAssets;
        options.RunId = runId;
        options.BatchId = batchId;
        options.UseSceneMusic = useSceneMusic ?? false;
        options.BattleHandoffAtMs = battleHandoffAtMs;
        return options;
    }
}
