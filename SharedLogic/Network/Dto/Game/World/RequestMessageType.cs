namespace Lordemex.SharedLogic.Network.Dto.Game;

/// <summary>请求消息类型字。</summary>
public static class RequestMessageType
{
    public const string ForgeEquipRequest = "forge_equip_request";
    public const string GemSynthesizeRequest = "gem_synthesize_request";
    public const string IdentifyItemRequest = "identify_item_request";
    public const string LingShiTraitOpRequest = "lingshi_trait_op_request";
}
