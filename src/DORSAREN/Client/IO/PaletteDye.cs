/*
 * Recolors a palette by rotating hue separately in four bands of 64 entries each. Apply returns
 * the input when no band has a usable angle. Otherwise it clones the palette, builds HueMatrix
 * once per rotated band and rewrites each non-transparent entry, with Clamp8 rounding every
 * channel back into a byte.
 */
using System;
using DORSAREN.Autoload;
using Godot;

namespace DORSAREN.Client.IO;

/// <summary>调色板染色 = 运行时色相旋转。
/// 调色板分成 4 段，每段各有一个旋转角（度）；该角经 3x3 色相变换矩阵作用到
/// 那段调色板的每个像素（RGB），Alpha 不动，全透明像素跳过。
/// 像素字节序：R | G<<8 | B<<16 | A<<24。
/// 角度为 0 / NaN / 空时原样返回。</summary>
public static class PaletteDye
{
    // 段边界（左闭右开）：[0,64) [64,128) [128,192) [192,256)
    private static readonly int[] BandBounds = { 0, 64, 128, 192, 256 };

    /// <summary>按每段色相角返回染色后的调色板副本。bandHueDeg 有几项用几项，缺省置 0；
    /// 全 0 时直接返回原数组（不分配）。</summary>
    public static uint[] Apply(uint[] pal, float[] bandHueDeg)
    {
        // A null palette comes back as null, and a null angle array returns the input palette
        // itself.
        if (pal == null || bandHueDeg == null) return pal;
        bool any = false;
        // Only the first four angles are checked, and any further entries are ignored.
        for (int i = 0; i < bandHueDeg.Length && i < 4; i++)
            if (bandHueDeg[i] != 0f && !float.IsNaN(bandHueDeg[i])) { any = true; break; }
        if (!any) return pal;

        var outp = (uint[])pal.Clone();
        for (int b = 0; b < 4; b++)
        {
            float deg = b < bandHueDeg.Length ? bandHueDeg[b] : 0f;
            if (deg == 0f || float.IsNaN(deg)) continue;
            float[] m = HueMatrix(deg);
            // With angles {0, 30}, only entries 64 to 127 change, because band 0 has angle 0 and
            // bands 2 and 3 default to 0.
            int lo = BandBounds[b], hi = BandBounds[b + 1];
            // A palette shorter than 256 entries stops early, so with 100 entries band 1 covers 64
            // to 99 and bands 2 and 3 do nothing.
            for (int i = lo; i < hi && i < pal.Length; i++)
            {
                uint px = pal[i];
                uint a = (px >> 24) & 0xFFu;
                if (a == 0) continue; // 透明像素不动
                // The entry 0x80FF2010 unpacks to r=0x10, g=0x20, b=0xFF and a=0x80.
                float r = px & 0xFFu, g = (px >> 8) & 0xFFu, bl = (px >> 16) & 0xFFu;
                int nr = Clamp8(r * m[0] + g * m[1] + bl * m[2]);
                int ng = Clamp8(r * m[3] + g * m[4] + bl * m[5]);
                int nb = Clamp8(r * m[6] + g * m[7] + bl * m[8]);
                outp[i] = (uint)nr | ((uint)ng << 8) | ((uint)nb << 16) | (a << 24);
            }
        }
        return outp;
    }

    /// <summary>
    /// Clamps to 0..255, then rounds half up, so 12.5 gives 13, 300 gives 255 and -3 gives 0.
    /// </summary>
    private static int Clamp8(float v) => v < 0f ? 0 : (v > 255f ? 255 : (int)(v + 0.5f));

    /// <summary>3x3 色相旋转矩阵（deg 度），行主序 {R,G,B} × {r,g,b}。</summary>
    private static float[] HueMatrix(float deg)
    {
        // At 0 degrees cos is 1 and sin is 0, so the matrix is the identity. For example, row 0 is
        // 0.213+0.787, 0.715-0.715 and 0.072-0.072, which gives 1, 0 and 0.
        double ang = deg * Math.PI / 180.0;
        double cosA = Math.Cos(ang), sinA = Math.Sin(ang);
        return new[]
        {
            (float)(0.213 + cosA * 0.787 + sinA * (-0.213)),
            (float)(0.715 + cosA * (-0.715) + sinA * (-0.715)),
            (float)(0.072 + cosA * (-0.072) + sinA * 0.928),
            (float)(0.213 + cosA * (-0.213) + sinA * 0.143),
            (float)(0.715 + cosA * 0.285 + sinA * 0.140),
            (float)(0.072 + cosA * (-0.072) + sinA * (-0.283)),
            (float)(0.213 + cosA * (-0.213) + sinA * (-0.787)),
            (float)(0.715 + cosA * (-0.715) + sinA * 0.715),
            (float)(0.072 + cosA * 0.928 + sinA * 0.072),
        };
    }
}
