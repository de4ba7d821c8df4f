/*
 * One status preview layer: asset, placement, blend, frame timing, entry uid and byte size.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public class StatusEncyclopediaLayerDto
{
    public OfficialAssetRefDto? AssetRef { get; set; }
    public bool PairedSpRows { get; set; }
    /// <summary>挂点：head/top、foot/bottom/ground，其余为身体中心。</summary>
    public string? Attachment { get; set; }
    /// <summary>
    /// Matches the layerBias argument of StatusPreviewLayout.ResolveOfficialLayer, where 0 lets the
    /// attachment choose the order and any other value gives z-index 10 plus the bias, so -2 gives
    /// 8.
    /// </summary>
    public int LayerBias { get; set; }
    /// <summary>"add" 为叠加混合。</summary>
    public string? Blend { get; set; }
    public int FrameTick { get; set; }
    public int Frames { get; set; }
    public uint EntryUid { get; set; }
    public long Bytes { get; set; }
}
