using System.Collections.Generic;
using Godot;

// Foundation visual configuration (pure data, no I/O, no logic).
// Single source of truth for "each tier looks like what" in the UI.
// New tier → add to dict.
public static class TierVisualConfig
{
    /// <summary>
    /// Visual tokens for one tier. Record equality is by value, so two tiers with identical tokens
    /// compare equal even though they are separate instances.
    /// </summary>
    public record TierTokens(
        Color BgColor,
        int OuterBorderWidth,
        Color OuterBorderColor,
        int CornerRadius);

    /// <summary>
    /// Alpha falls with tier: T1 0.92, T2 0.84, T3 0.75, steps of 0.08 then 0.09. A tier missing
    /// here makes the indexer throw KeyNotFoundException.
    /// </summary>
    public static readonly Dictionary<ContainerTier, TierTokens> Tokens = new()
    {
        [ContainerTier.T1_Core] = new(
            BgColor: new Color(ClassicColorRules.BLACK, 0.92f),
            OuterBorderWidth: 1,
            OuterBorderColor: ClassicColorRules.PANEL_BORDER_INNER,
            CornerRadius: 6),
        [ContainerTier.T2_Functional] = new(
            BgColor: new Color(ClassicColorRules.BLACK, 0.84f),
            OuterBorderWidth: 1,
            OuterBorderColor: ClassicColorRules.PANEL_BORDER_INNER,
            CornerRadius: 6),
        [ContainerTier.T3_Reference] = new(
            BgColor: new Color(ClassicColorRules.BLACK, 0.75f),
            OuterBorderWidth: 1,
            OuterBorderColor: ClassicColorRules.PANEL_BORDER_INNER,
            CornerRadius: 6),
    };
}
