/*
 * Only code in this assembly, such as the catalog loader, can replace the array.
 */
namespace Lordemex.SharedLogic.Wardrobe;

/// <summary>冒泡框预览舞台背景图（资源 sha256），随 <see cref="OfficialBubbleFrameCatalog.Load"/> 装入。</summary>
public static class OfficialBubbleFrameAssets
{
    public static string[] StageBackgroundShas { get; internal set; } = Array.Empty<string>();
}
