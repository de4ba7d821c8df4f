/*
 * Maps a heading to an image row using a lookup table chosen by the row count.
 */
namespace Lordemex.Client.ContentPlay
{
    public static class ContentNpcHeading
    {
        private static readonly int[] FourRows = { 0, 1, 0, 0, 1, 0, 3, 2, 2, 3 };
        private static readonly int[] EightRows = { 0, 1, 4, 0, 5, 0, 7, 2, 6, 3 };
        private static readonly int[] TwoRows = { 0, 1, 0, 0, 1, 0, 0, 0, 0, 0 };

        public static int ImageRow(int rows, int heading)
        {
            // For 2, 4 or 8 rows a heading outside 0–9 throws; other counts return 0. For example,
            // rows 8 with heading 4 gives 5.
            return rows switch
            {
                4 => FourRows[heading],
                8 => EightRows[heading],
                2 => TwoRows[heading],
                _ => 0
            };
        }
    }
}
