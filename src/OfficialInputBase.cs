/// <summary>Code values for <c>OfficialInput.BgStretchFlag</c>.</summary>
public static class OfficialInputBase
{
    public static class StretchFlags
    {
        /// <summary>Nine-slice background, the input's default.</summary>
        public const int Patch3x = 3;
    }
}
