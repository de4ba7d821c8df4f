/*
 * Outcome of a dynamic-slot decode: not a container, or decoded.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

public enum OfficialDynamicSlotStatus
{
    NotDynamicSlot,
    Decoded,
}
