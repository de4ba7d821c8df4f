/*
 * Lazily builds and caches a translucent head-and-body silhouette for use as a placeholder, both
 * as a one-frame WasReader and as a square avatar texture. Both caches share one lock, and
 * IsPlaceholder recognises the cached reader by reference.
 */
using System;
using Godot;

public static class PlaceholderSpriteFactory
{
    private const int DefaultReaderWidth = 56;
    private const int DefaultReaderHeight = 84;
    private const int DefaultAvatarSize = 44;
    private static readonly object Gate = new();
    private static WasReader? _cachedReader;
    private static ImageTexture? _cachedAvatarTexture;

    public static WasReader GetOrCreatePlaceholderReader()
    {
        lock (Gate)
        {
            // A cached reader that is no longer valid is rebuilt, which replaces the instance
            // IsPlaceholder compares against.
            if (_cachedReader is { IsValid: true })
                return _cachedReader;

            var indexed = BuildSilhouetteRgba(DefaultReaderWidth, DefaultReaderHeight, 0.42f);
            // Centres the sprite horizontally and puts its bottom 8 px below the anchor: for 56x84
            // this gives (-28, -76).
            var frame = new OfficialWardrobeLibrary.Frame(
                -DefaultReaderWidth / 2,
                -DefaultReaderHeight + 8,
                DefaultReaderWidth,
                DefaultReaderHeight,
                indexed,
                Array.Empty<byte>());
            _cachedReader = WasReader.FromComposedDirections(new[] { new[] { frame } });
            return _cachedReader;
        }
    }

    public static ImageTexture GetOrCreateAvatarTexture()
    {
        lock (Gate)
        {
            if (_cachedAvatarTexture != null)
                return _cachedAvatarTexture;

            var indexed = BuildSilhouetteRgba(DefaultAvatarSize, DefaultAvatarSize, 0.35f);
            using var image = Image.CreateFromData(DefaultAvatarSize, DefaultAvatarSize, false, Image.Format.Rgba8, indexed);
            _cachedAvatarTexture = ImageTexture.CreateFromImage(image);
            return _cachedAvatarTexture;
        }
    }

    public static bool IsPlaceholder(WasReader? reader)
    {
        if (reader == null)
            return false;
        lock (Gate)
            return ReferenceEquals(reader, _cachedReader);
    }

    /// <summary>
    /// Produces RGBA bytes. Pixels inside either ellipse, where the normalised distance d is at
    /// most 1, get a fixed bluish grey; all other pixels stay fully zero, so they are transparent.
    /// </summary>
    private static byte[] BuildSilhouetteRgba(int width, int height, float alphaScale)
    {
        var indexed = new byte[width * height * 4];
        float cx = (width - 1) / 2f;
        float headY = height * 0.28f;
        float headRadius = width * 0.19f;
        float bodyY = height * 0.64f;
        float bodyRadiusX = width * 0.28f;
        float bodyRadiusY = height * 0.28f;
        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                float dx = (x - cx) / headRadius;
                float dy = (y - headY) / (height * 0.14f);
                float headD = dx * dx + dy * dy;

                float bx = (x - cx) / bodyRadiusX;
                float by = (y - bodyY) / bodyRadiusY;
                float bodyD = bx * bx + by * by;

                float d = Math.Min(headD, bodyD);
                if (d > 1f)
                    continue;

                // Falloff is 1 for d up to about 0.55 and drops to 0.25 at the edge. With
                // alphaScale 0.42, alpha is 107 at the centre and 26 at the edge, always within 16
                // to 160.
                float falloff = Math.Clamp((1f - d) * 2.2f, 0.25f, 1f);
                byte a = (byte)Math.Clamp(255f * alphaScale * falloff, 16, 160);
                int o = (y * width + x) * 4;
                indexed[o] = 176;
                indexed[o + 1] = 194;
                indexed[o + 2] = 212;
                indexed[o + 3] = a;
            }
        }
        return indexed;
    }
}
