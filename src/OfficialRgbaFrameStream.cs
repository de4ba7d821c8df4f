/*
 * Decodes a zlib-compressed OWC1 RGBA frame stream forward-only, one frame at a time, reopening
 * from the start whenever an earlier frame is requested.
 */
using System;
using System.IO;
using System.IO.Compression;

public sealed class OfficialRgbaFrameStream : IDisposable
{
    private readonly byte[] _compressed;
    private readonly string _key;
    private BinaryReader _reader;
    private OfficialWardrobeLibrary.Frame _frame;
    /// <summary>
    /// -1 means no frame has been read yet; _frame always holds the frame at _index.
    /// </summary>
    private int _index = -1;

    public int FrameCount { get; private set; }

    public OfficialRgbaFrameStream(byte[] compressed, string key)
    {
        _compressed = compressed;
        _key = key;
        Open();
    }

    private void Open()
    {
        _reader?.Dispose();
        var memory = new MemoryStream(_compressed, writable: false);
        _reader = new BinaryReader(new ZLibStream(memory, CompressionMode.Decompress));
        // Header: the four characters "OWC1", a format byte that must be 2, then an int32 frame
        // count of at least 1.
        if (new string(_reader.ReadChars(4)) != "OWC1" || _reader.ReadByte() != 2)
            throw new InvalidDataException("地图视频帧缓存必须为 OWC1/RGBA：" + _key);
        FrameCount = _reader.ReadInt32();
        if (FrameCount < 1)
            throw new InvalidDataException("地图视频没有帧：" + _key);
        _index = -1;
    }

    public OfficialWardrobeLibrary.Frame GetFrame(int index)
    {
        // Going back reopens and decompresses from the first frame; going forward reads and
        // discards every frame in between, so sequential access is cheapest.
        if (index < _index)
            Open();
        while (_index < index)
        {
            int offsetX = _reader.ReadInt32();
            int offsetY = _reader.ReadInt32();
            int width = _reader.ReadInt32();
            int height = _reader.ReadInt32();
            int rgbaLength = _reader.ReadInt32();
            int maskLength = _reader.ReadInt32();
            // Each record is six int32s followed by pixels and mask; pixel length must equal
            // width*height*4, e.g. 10x5 gives 200, computed with overflow checking.
            if (width < 0 || height < 0 || rgbaLength != checked(width * height * 4) || maskLength < 0)
                throw new InvalidDataException("地图视频帧尺寸错误：" + _key);
            // The previous pixel buffer is reused when lengths match, so an earlier returned Frame
            // can see its pixels overwritten by later calls.
            byte[] pixels = _frame is not null && _frame.Pixels.Length == rgbaLength
                ? _frame.Pixels
                : new byte[rgbaLength];
            _reader.BaseStream.ReadExactly(pixels);
            byte[] mask = _reader.ReadBytes(maskLength);
            if (mask.Length != maskLength)
                throw new EndOfStreamException(_key);
            _frame = new OfficialWardrobeLibrary.Frame(offsetX, offsetY, width, height, pixels, mask);
            _index++;
        }
        return _frame!;
    }

    public void Dispose()
    {
        _reader.Dispose();
    }
}
