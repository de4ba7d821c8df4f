/*
 * Exposes one byte range of a larger pack file as if it were a file of its own, or a whole file on
 * disk when no range is registered. Open asks ResourcePackRegistry for the range under the "场景地图"
 * pack. It checks the range against the real file length and seeks to the range start. Every later
 * read is limited to the range: past its end, reads give 0 or a shorter buffer instead of crossing
 * into neighbouring data. Position and Seek count from the range start, and Dispose closes the
 * handle this object owns.
 */
using System;
using System.IO;
using Godot;
using FileAccess = Godot.FileAccess;

/// <summary>场景地图 WDF 子档读取：将 [Offset, Offset+Size) 视为独立逻辑文件。</summary>
public sealed class MapSliceFile : IDisposable
{
    readonly FileAccess _file;
    readonly ulong _baseOffset;
    readonly ulong _length;

    MapSliceFile(FileAccess file, ulong baseOffset, ulong length)
    {
        _file = file;
        _baseOffset = baseOffset;
        _length = length;
    }

    public static MapSliceFile Open(string mapPath)
    {
        if (string.IsNullOrEmpty(mapPath))
            return null;

        var relKey = ResourcePackRegistry.KeyFromAssetPath(mapPath);
        if (ResourcePackRegistry.TryGetSlice("场景地图", relKey,
                out var wdfPath, out var offset, out var size))
        {
            var fa = FileAccess.Open(wdfPath, FileAccess.ModeFlags.Read);
            if (fa != null)
            {
                var fileLen = fa.GetLength();
                // Written as size <= fileLen - offset so offset + size cannot wrap around in
                // ulong; the first test keeps the subtraction itself from wrapping. Example:
                // offset 100, size 50, file 120 gives 50 <= 20, which fails and rejects the range.
                if (offset <= fileLen && size <= fileLen - offset)
                {
                    fa.Seek(offset);
                    return new MapSliceFile(fa, offset, size);
                }
                // A bad range or a failed open does not return null here; control falls through to
                // the direct-file fallback.
                fa.Dispose();
            }
        }

        var direct = OpenDirectFallback(mapPath, relKey);
        // A direct file is treated as a range that starts at 0 and covers the whole file.
        return direct == null ? null : new MapSliceFile(direct, 0, direct.GetLength());
    }

    /// <summary>地图清单无切片时的直读回退（tmp/[洗白].res → tmp/tmp.res，与图集「直读回退」同款容错）。</summary>
    static FileAccess OpenDirectFallback(string mapPath, string relKey)
    {
        // Candidates are tried in turn: the path as given, its AssetPaths.FromRes form, then the
        // relative key under the client asset root. A candidate equal to one already tried is
        // skipped.
        if (FileAccess.FileExists(mapPath))
            return FileAccess.Open(mapPath, FileAccess.ModeFlags.Read);

        var resAbs = AssetPaths.FromRes(mapPath);
        if (resAbs != mapPath && FileAccess.FileExists(resAbs))
            return FileAccess.Open(resAbs, FileAccess.ModeFlags.Read);

        if (!Path.IsPathRooted(relKey))
        {
            var underRoot = AssetPaths.ClientAsset(relKey);
            if (underRoot != mapPath && underRoot != resAbs &&
                FileAccess.FileExists(underRoot))
                return FileAccess.Open(underRoot, FileAccess.ModeFlags.Read);
        }

        return null;
    }

    public ulong Position
    {
        get
        {
            var pos = _file.GetPosition();
            // A position before the range start reports 0, and one past the end reports the
            // length.
            if (pos < _baseOffset) return 0;
            return Math.Min(pos - _baseOffset, _length);
        }
    }

    public ulong Length => _length;
    public bool EofReached => Position >= _length || _file.EofReached();

    public void Seek(ulong relPos)
    {
        // Example: relPos 500 with a length of 300 seeks to base + 300, the range end.
        var clamped = relPos > _length ? _length : relPos;
        _file.Seek(_baseOffset + clamped);
    }

    public byte Get8()
    {
        if (Position >= _length) return 0;
        return _file.Get8();
    }

    public uint Get32()
    {
        // Example: length 10, position 8 gives 12 > 10, so the read moves to the end and returns
        // 0, and later reads also see the end.
        if (Position + 4 > _length)
        {
            Seek(_length);
            return 0;
        }
        return _file.Get32();
    }

    public byte[] GetBuffer(long len)
    {
        if (len <= 0) return System.Array.Empty<byte>();
        var pos = Position;
        // Example: length 10, position 7, len 5 gives 3 bytes, so the caller gets a shorter array
        // than it asked for.
        var avail = pos < _length ? (long)(_length - pos) : 0;
        var toRead = Math.Min((ulong)len, (ulong)avail);
        if (toRead == 0) return System.Array.Empty<byte>();
        return _file.GetBuffer((long)toRead);
    }

    public void Dispose() => _file.Dispose();
}
