namespace Lordemex.SharedLogic.Network.Dto.Game;

/// <summary>导演台的内置启动目录。</summary>
public static class DirectorLaunchCatalog
{
    /// <summary>服务端未下发目录时的官服叙事兜底清单；本库不内置条目，由导演台自行登记。</summary>
    public static DirectorF2NarrativeSceneOptionDto[] BuildOfficialFallbackNarratives() => Array.Empty<DirectorF2NarrativeSceneOptionDto>();
}
