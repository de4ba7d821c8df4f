/// <summary>
/// Fixed table of nine window sizes in ascending order, with lookups by size and by index. Both
/// lookups fall back to index 0 (800×600) instead of failing.
/// </summary>
public static class ResolutionPresets
{
    public const int DEFAULT_W = 1280;
    public const int DEFAULT_H = 960;
    /// <summary>
    /// Index 5 is 1920×1080, not the DEFAULT_W×DEFAULT_H size, which sits at index 2.
    /// </summary>
    public const int STARTUP_DEFAULT_INDEX = 5;

    public static int ChatTotal => 360;

    public static readonly Preset[] All = new Preset[]
    {
        new Preset(800, 600),
        new Preset(1024, 768),
        new Preset(1280, 960),
        new Preset(1600, 960),
        new Preset(1600, 1080),
        new Preset(1920, 1080),
        new Preset(1920, 1200),
        new Preset(2560, 1440),
        new Preset(3840, 2160)
    };

    /// <summary>
    /// A size that matches nothing also yields 0, the same result as an exact 800×600 match.
    /// </summary>
    public static int IndexOf(int w, int h)
    {
        for (int i = 0; i < All.Length; i++)
        {
            if (All[i].W == w && All[i].H == h)
            {
                return i;
            }
        }
        return 0;
    }

    public static Preset At(int idx)
    {
        if (idx < 0 || idx >= All.Length)
        {
            return All[0];
        }
        return All[idx];
    }

    public readonly struct Preset
    {
        public readonly int W;
        public readonly int H;

        public Preset(int w, int h)
        {
            W = w;
            H = h;
        }

        public override string ToString() => $"{W}×{H}";
    }
}
