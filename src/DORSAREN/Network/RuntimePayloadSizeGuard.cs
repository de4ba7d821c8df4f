/*
 * Decompresses a GZip byte array in 64 KiB reads and throws RuntimePayloadTooLargeException as
 * soon as the running total exceeds the cap.
 */
using System.IO.Compression;

namespace DORSAREN.Network;

/// <summary>运行时热修复负载大小上界（防 GZip 解压炸弹）。</summary>
public sealed class RuntimePayloadTooLargeException : IOException
{
    public long MaxAllowedBytes { get; }

    public RuntimePayloadTooLargeException(long maxAllowedBytes, string message)
        : base(message)
    {
        MaxAllowedBytes = maxAllowedBytes;
    }
}

/// <summary>Manifest / Files 字节上界与 GZip 解压边界。</summary>
public static class RuntimePayloadSizeGuard
{
    /// <summary>
    /// 64 MiB, which is 67,108,864 bytes.
    /// </summary>
    public const int DefaultMaxDecompressedBytes = 64 * 1024 * 1024;

    public static byte[] DecompressGzipBounded(byte[] gzBytes, int maxDecompressedBytes = DefaultMaxDecompressedBytes)
    {
        if (maxDecompressedBytes <= 0)
            throw new ArgumentOutOfRangeException(nameof(maxDecompressedBytes));

        using var ms = new MemoryStream(gzBytes);
        using var gz = new GZipStream(ms, CompressionMode.Decompress);
        using var output = new MemoryStream();
        var buffer = new byte[64 * 1024];
        long total = 0;
        while (true)
        {
            var read = gz.Read(buffer, 0, buffer.Length);
            if (read <= 0)
                break;
            // The total is checked before the write, so output never grows past the cap, and an
            // output of exactly the cap is allowed. With a cap of 10 and reads of 8 and 4, the
            // total of 12 throws.
            total += read;
            if (total > maxDecompressedBytes)
                throw new RuntimePayloadTooLargeException(maxDecompressedBytes,
                    $"GZip 解压负载超过上限 {maxDecompressedBytes} 字节");
            output.Write(buffer, 0, read);
        }

        return output.ToArray();
    }
}
