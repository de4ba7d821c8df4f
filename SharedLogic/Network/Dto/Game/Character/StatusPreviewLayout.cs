/*
 * Computes where a status preview layer sits: a z-index around the actor's fixed z of 10, and an
 * offset from the actor's feet. ResolveOfficialLayer maps an attachment keyword to an anchor and
 * takes depth from ZFor; ResolveLegacyLayer picks front or back from cp alone. No state is held.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

/// <summary>
/// 状态百科预览的图层摆放：偏移相对角色脚底，预览角色本身的层级为 <see cref="ActorZIndex"/>。
/// </summary>
public static class StatusPreviewLayout
{
    private const int ActorZIndex = 10;
    private const float DefaultCenterX = 0f;
    private const float DefaultCenterY = -12f;
    private const float DefaultTopY = -32f;

    /// <summary>
    /// 官服图层：attachment 为 head/top 挂头顶，foot/bottom/ground 挂脚底，其余挂身体中心。
    /// layerBias 非 0 时层级 = 角色层级 + layerBias；为 0 时脚底图层在角色后、其余在角色前。
    /// </summary>
    public static (int ZIndex, float OffsetX, float OffsetY) ResolveOfficialLayer(
        string? attachment, int layerBias,
        float actorCenterX = DefaultCenterX, float actorCenterY = DefaultCenterY, float actorTopY = DefaultTopY)
    {
        // A null attachment stays null through ?. and falls to the default; trimming and
        // lowercasing let " HEAD " match head.
        switch (attachment?.Trim().ToLowerInvariant())
        {
            case "head":
            case "top":
                return (ZFor(layerBias, false), actorCenterX, actorTopY);
            case "foot":
            case "bottom":
            case "ground":
                // Foot anchors return (0, 0) and ignore the actor center arguments, since offsets
                // are already measured from the feet.
                return (ZFor(layerBias, true), 0f, 0f);
            default:
                return (ZFor(layerBias, false), actorCenterX, actorCenterY);
        }
    }

    /// <summary>
    /// 传统状态切片（与战斗中一致）：cp 为真时盖在角色前、按 py 相对脚底偏移；
    /// 否则垫在角色后、按 py 相对身体中心偏移。py 缺省或不足两项按 (0,0)。
    /// </summary>
    public static (int ZIndex, float OffsetX, float OffsetY) ResolveLegacyLayer(bool cp, int[]? py)
    {
        // Both coordinates come from py only when it has at least two entries; null or shorter
        // arrays give (0, 0), and extra entries are ignored.
        float px = py is { Length: >= 2 } ? py[0] : 0f;
        float pyy = py is { Length: >= 2 } ? py[1] : 0f;
        // Uses the default center, never caller geometry: cp false with py [3, 4] gives (9, 3,
        // -8); cp true gives (11, 3, 4).
        return cp
            ? (ActorZIndex + 1, px, pyy)
            : (ActorZIndex - 1, DefaultCenterX + px, DefaultCenterY + pyy);
    }

    /// <summary>
    /// Bias -2 gives 8 whatever underActor is; bias 0 gives 9 under the actor and 11 otherwise.
    /// </summary>
    private static int ZFor(int layerBias, bool underActor)
        => layerBias != 0 ? ActorZIndex + layerBias : underActor ? ActorZIndex - 1 : ActorZIndex + 1;
}
