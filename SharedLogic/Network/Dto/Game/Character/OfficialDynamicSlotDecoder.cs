namespace Lordemex.SharedLogic.Network.Dto.Game;

/// <summary>
/// Downloaded official parts may come wrapped in a "dynamic slot" container. Unwrapping it would undo
/// the assets' own protection, which this code base does not do: no container is recognised, and the
/// caller refuses a download whose hash does not match.
/// </summary>
public static class OfficialDynamicSlotDecoder
{
    public static bool IsDynamicSlotHeader(byte[] data) => false;

    public static (byte[] Payload, OfficialDynamicSlotStatus Status, string CodecTag) Decode(byte[] data)
        => (Array.Empty<byte>(), OfficialDynamicSlotStatus.NotDynamicSlot, "");
}
