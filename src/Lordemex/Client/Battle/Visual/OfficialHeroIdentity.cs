/*
 * Picks a unit's definition file: the "official_actor" meta value if set, else
 * OfficialCosmeticActor, with empty mapped to null.
 */
using Godot;

namespace Lordemex.Client.Battle.Visual;
public static class OfficialHeroIdentity
{
    public static string DefinitionFile(BattleUnitEntity unit)
        => unit.HasMeta("official_actor") ? unit.GetMeta("official_actor").AsString()
            : string.IsNullOrEmpty(unit.OfficialCosmeticActor) ? null : unit.OfficialCosmeticActor;
}
