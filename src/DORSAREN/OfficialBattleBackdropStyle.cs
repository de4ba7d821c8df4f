/*
 * Holds one battle backdrop's settings, keyed to a static UI texture.
 */
namespace DORSAREN
{
    public sealed record OfficialBattleBackdropStyle(string Id, string SourceTag, OfficialStaticUiAssets.UiTex TextureKey, int BaseMaskAlpha, bool IsWideBackdrop)
    {
        /// <summary>
        /// Recomputed on every read from the texture key; never stored.
        /// </summary>
        public string Sha256 => OfficialStaticUiAssets.GetSha(TextureKey);
    }
}
