namespace Lordemex.SharedLogic.Network.Dto.Game;

/// <summary>服务端权威的列表上限。</summary>
public static class ServerAuthoritative
{
    /// <summary>道具生成器里技能书下拉最多列出的技能数（同可发道具检索的 50 条截断）。</summary>
    public const int GenSkillRegisterMaxItems = 50;
}
