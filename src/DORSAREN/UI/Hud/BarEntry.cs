using Godot;

namespace DORSAREN.UI.Hud;

/// <summary>
/// Data for a single stat bar.
/// </summary>
/// <param name="Name">Display label on/above the bar.</param>
/// <param name="FillColor">Fill color of the filled portion.</param>
/// <param name="Current">Current value of the bar.</param>
/// <param name="Max">Maximum value of the bar range.</param>
/// <param name="AsPercent">Whether the value is shown as a percentage.</param>
public record BarEntry(string Name, Color FillColor, int Current, int Max, bool AsPercent = false);
