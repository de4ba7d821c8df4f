/*
 * Wire names for four request types; ForgeEquipRequest equals the literal the forge client passes
 * to SendRequestAsync.
 */
namespace DORSAREN.Net;

/// <summary>请求消息类型字（与其余调用处的线上名一致）。</summary>
public static class RequestMessageType
{
    public const string ForgeEquipRequest = "forge_equip_request";
    public const string GemSynthesizeRequest = "gem_synthesize_request";
    public const string IdentifyItemRequest = "identify_item_request";
    public const string LingShiTraitOpRequest = "lingshi_trait_op_request";
}
