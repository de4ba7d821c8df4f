/*
 * Categories start at Normal = 0, so an unset value reads as Normal.
 */
namespace Lordemex.SharedLogic.Network.Dto.Game;

/// <summary>小地图 NPC 标记分类。</summary>
public enum MinimapNpcCategory
{
    Normal = 0,
    Business,
    Special,
    Teleport,
    Quest,
    Exit,
}
