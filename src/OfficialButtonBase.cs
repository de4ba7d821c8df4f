/// <summary>Code values for <c>OfficialButton.CheckMode</c> and <c>OfficialButton.StretchFlag</c>.</summary>
public static class OfficialButtonBase
{
    public static class CheckModeEnum
    {
        /// <summary>Plain button: no selected state.</summary>
        public const int None = 0;
        /// <summary>Click selects and clears the other buttons of the same SelectionGroup.</summary>
        public const int Check = 2;
    }

    public static class StretchFlags
    {
        /// <summary>Nine-slice frame.</summary>
        public const int Patch3x = 3;
    }
}
