/// <summary>
/// Panel container tier: T1 core windows, T2 functional windows, T3 reference windows.
/// TierVisualConfig holds the look of each tier.
/// </summary>
public enum ContainerTier
{
    T1_Core = 0,
    T2_Functional = 1,
    T3_Reference = 2,
}
