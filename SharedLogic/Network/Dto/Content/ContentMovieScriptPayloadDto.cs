/*
 * Delivers a movie script as JSON text with the party snapshots, magic assets, aliases, map
 * manifests and music handles it draws on, plus flags for skipping, scene music and waiting for
 * dialog close.
 */
using Lordemex.SharedLogic.MovieScript;
using Lordemex.SharedLogic.Network.Dto.Game;

namespace Lordemex.SharedLogic.Network.Dto.Content;

/// <summary>movie_script 表现项：剧本 JSON 与演出所需的视图、队伍与资源。</summary>
public class ContentMovieScriptPayloadDto
{
    public string? ScriptId { get; set; }
    /// <summary>
    /// An omitted ScriptType deserializes to zero, which is FullStage.
    /// </summary>
    public MovieScriptType ScriptType { get; set; }
    public string? DocumentJson { get; set; }
    public bool UseSceneMusic { get; set; }
    public bool CanSkip { get; set; }
    public bool WaitDialogClose { get; set; }
    public string? HeroName { get; set; }
    public int BattleHandoffAtMs { get; set; }
    public List<MovieScriptPartyMemberSnapshotDto>? Party { get; set; }
    public List<MovieScriptMagicAssetDto>? MagicAssets { get; set; }
    public List<ContentMovieScriptAliasDto>? Aliases { get; set; }
    public List<MapTileManifestDto>? MapManifests { get; set; }
    public List<MapBgmHandleDto>? MapBgms { get; set; }
}
