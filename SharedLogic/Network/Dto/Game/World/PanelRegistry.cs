/*
 * Holds window ids, where Pet at 16 is the only entry.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

/// <summary>面板窗口编号。</summary>
public static class PanelRegistry
{
    public enum PanelId
    {
        Pet = 16,
    }
}
