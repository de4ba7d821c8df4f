/*
 * Keeps decoded sprite clips on disk as gzip-compressed binary files, one per source hash, so a
 * clip can be restored without reading the source again. QueueWrite chains every write onto one
 * shared task, so writes run one at a time in call order, and it records any failure under its
 * target path. FlushAsync waits for that chain and rethrows the recorded failures, and a
 * process-exit hook calls it. Read checks the header, counts, lengths and a SHA-256 digest for
 * each frame, and deletes any file that fails those checks. Write fills a temporary file and then
 * moves it into place, and both methods report to the per-path disk quota.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;

/// <summary>
/// 官服部件解码源的磁盘缓存。
/// 它保存的不是PNG，也不是Godot纹理，而是 WasReader 已解码的原始每向帧；
/// 重启后直接复原 SpriteClip，由 WasReader.ComponentAssembler 重新决定当前动作和方向。
/// 所有字段都是追加读取需要的完整语义，避免把派生表现烤死在缓存里。
/// </summary>
public static class OfficialComponentSourceCache
{
    /// <summary>
    /// Every cache path includes this value, so a new value starts a separate subtree and files
    /// under the old value are never looked up.
    /// </summary>
    public const string DecoderAbi = "native-component-pixels-v2";
    private static readonly object WriteGate = new();
    private static Task pendingWrites = Task.CompletedTask;
    /// <summary>
    /// An entry is removed only when a later write of the same path succeeds, so until then every
    /// FlushAsync throws it again.
    /// </summary>
    private static readonly Dictionary<string, Exception> writeFailures = new();

    static OfficialComponentSourceCache()
    {
        // Blocks process exit until queued writes finish, and prints any failure to standard error
        // instead of letting it escape the handler.
        AppDomain.CurrentDomain.ProcessExit += static (_, _) =>
        {
            try { FlushAsync().GetAwaiter().GetResult(); }
            catch (Exception e) { Console.Error.WriteLine("[ComponentSourceCache] exit_write_failed " + e); }
        };
    }

    /// <summary>
    /// 等待此前已排队且尚未完成的写入。
    /// 正常性能观测会在写内存缓存时安排一次缓盘，但GUI无须也不能假装它已经落盘。
    /// 需要排除磁盘缓存时调用此方法；进程赶在异步写盘前退出时，这能防止误测。
    /// </summary>
    public static async Task FlushAsync()
    {
        Task pending;
        // The snapshot is taken under the lock, so writes queued after this point are not awaited.
        lock (WriteGate) pending = pendingWrites;
        await pending.ConfigureAwait(false);
        lock (WriteGate)
            if (writeFailures.Count > 0)
                throw new AggregateException("官服部件缓存写入失败", writeFailures.Values);
    }

    public static void QueueWrite(string directory, string sha, WasReader.SpriteClip clip)
    {
        lock (WriteGate)
        {
            var previous = pendingWrites;
            // Each task awaits the one before it and catches its own errors, so a failed write
            // never stops later writes from running.
            pendingWrites = Task.Run(async () =>
            {
                await previous.ConfigureAwait(false);
                string path = null;
                try
                {
                    // FilePath throws for a hash shorter than two characters, which is why it sits
                    // inside the try; the failure key then falls back to the directory and hash
                    // joined by a bar.
                    path = FilePath(directory, sha);
                    Write(directory, sha, clip);
                    lock (WriteGate) writeFailures.Remove(path);
                }
                catch (Exception e)
                {
                    lock (WriteGate) writeFailures[path ?? directory + "|" + sha] = e;
                    GameLog.E("[ComponentSourceCache] write_failed source=" + sha + " reason=" + e);
                }
            });
        }
    }

    /// <summary>
    /// Shards by the first two characters: hash "ab12" maps to
    /// directory/native-component-pixels-v2/ab/ab12.bin.gz.
    /// </summary>
    private static string FilePath(string directory, string sha)
        => Path.Combine(directory, DecoderAbi, sha[..2], sha + ".bin.gz");

    internal static void DeleteIfExists(string directory, string sha)
    {
        // Returns early for inputs FilePath cannot handle; delete errors are ignored, but the
        // quota entry is still removed.
        if (string.IsNullOrEmpty(directory) || string.IsNullOrEmpty(sha) || sha.Length < 2) return;
        var path = FilePath(directory, sha);
        try { if (File.Exists(path)) File.Delete(path); } catch { }
        OfficialWardrobeDiskQuota.ForPath(path)?.Remove(path);
    }

    public static WasReader.SpriteClip Read(string directory, string sha)
    {
        var path = FilePath(directory, sha);
        if (!File.Exists(path)) return null;
        try
        {
            using var file = File.OpenRead(path);
            long fileBytes = file.Length;
            if (fileBytes <= 0) throw new EndOfStreamException("官服部件帧缓存为空：" + sha);
            using var gzip = new GZipStream(file, CompressionMode.Decompress);
            using var reader = new BinaryReader(gzip);
            // From here on the field order must match Write exactly: magic, hash, direction count,
            // frames per direction, clip format, premultiplied flag, then the frames.
            if (reader.ReadUInt32() != 0x3146434F || reader.ReadString() != sha)
                throw new InvalidDataException("官服部件帧缓存头不符：" + sha);
            int directions = reader.ReadInt32();
            int framesPerDirection = reader.ReadInt32();
            var format = (WasReader.SpritePixelFormat)reader.ReadByte();
            bool premultiplied = reader.ReadBoolean();
            // Impossible counts are rejected before the array is allocated, and an overflowing
            // product raises OverflowException, which is handled below as corruption.
            if (directions < 1 || directions > 8 || framesPerDirection < 1)
                throw new InvalidDataException("官服部件帧缓存数量不符：" + sha);
            var frames = new WasReader.SpriteFrame[checked(directions * framesPerDirection)];
            for (int i = 0; i < frames.Length; i++)
            {
                int keyX = reader.ReadInt32(), keyY = reader.ReadInt32(), width = reader.ReadInt32(), height = reader.ReadInt32();
                var frameFormat = (WasReader.SpritePixelFormat)reader.ReadByte();
                int pixelBytes = reader.ReadInt32(), auxiliaryBytes = reader.ReadInt32();
                // Expected size is width times height times two for Depth16 and four otherwise, so
                // a 10 by 20 RGBA frame must declare 800 bytes.
                if (width < 0 || height < 0 || pixelBytes != checked(width * height * (frameFormat == WasReader.SpritePixelFormat.Depth16 ? 2 : 4)) || auxiliaryBytes < 0)
                    throw new InvalidDataException("官服部件缓存像素长度不符：" + sha);
                var digest = reader.ReadBytes(32);
                var pixels = reader.ReadBytes(pixelBytes);
                var auxiliary = reader.ReadBytes(auxiliaryBytes);
                // ReadBytes returns fewer bytes at the end of the stream, which is how a truncated
                // file is caught.
                if (pixels.Length != pixelBytes || auxiliary.Length != auxiliaryBytes) throw new EndOfStreamException(sha);
                using var checksum = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                checksum.AppendData(pixels);
                checksum.AppendData(auxiliary);
                if (!checksum.GetHashAndReset().SequenceEqual(digest)) throw new InvalidDataException("官服部件缓存像素校验失败：" + sha);
                frames[i] = new WasReader.SpriteFrame(keyX, keyY, width, height, frameFormat, pixels, auxiliary);
            }
            OfficialWardrobeDiskQuota.ForPath(path)?.Touch(path);
            GameLog.I($"[ComponentSourceCache] disk_hit source={sha} directions={directions} frames={framesPerDirection} bytes={fileBytes}");
            return new WasReader.SpriteClip(format, directions, framesPerDirection, frames) { Premultiplied = premultiplied };
        }
        catch (FileNotFoundException)
        {
            // 读取探测与删除之间允许其他缓存清理器移除文件；缺失是正常竞态，不能放进异常流控制。
            return null;
        }
        catch (Exception e) when (e is InvalidDataException or EndOfStreamException or OverflowException)
        {
            // Only format, truncation and overflow errors reach this handler, and it deletes the
            // bad file so the next call misses; other IO errors propagate to the caller.
            try
            {
                if (File.Exists(path)) File.Delete(path);
            }
            catch { }
            OfficialWardrobeDiskQuota.ForPath(path)?.Remove(path);
            GameLog.W("[ComponentSourceCache] corrupt_deleted source=" + sha + " reason=" + e.Message);
            return null;
        }
    }

    public static void Write(string directory, string sha, WasReader.SpriteClip clip)
    {
        var path = FilePath(directory, sha);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        // Each call gets its own suffix, so concurrent writers of the same hash never share a
        // temporary file.
        var partial = path + "." + Guid.NewGuid().ToString("N") + ".writing";
        try
        {
            using (var file = File.Create(partial))
            using (var gzip = new GZipStream(file, CompressionLevel.Fastest))
            using (var writer = new BinaryWriter(gzip))
            {
                writer.Write(0x3146434Fu); writer.Write(sha); writer.Write(clip.Directions); writer.Write(clip.FramesPerDirection);
                writer.Write((byte)clip.Format); writer.Write(clip.Premultiplied);
                foreach (var frame in clip.Frames)
                {
                    writer.Write(frame.KeyX); writer.Write(frame.KeyY); writer.Write(frame.Width); writer.Write(frame.Height);
                    writer.Write((byte)frame.Format); writer.Write(frame.Pixels.Length); writer.Write(frame.Auxiliary.Length);
                    using (var checksum = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
                    {
                        checksum.AppendData(frame.Pixels); checksum.AppendData(frame.Auxiliary);
                        writer.Write(checksum.GetHashAndReset());
                    }
                    writer.Write(frame.Pixels);
                    writer.Write(frame.Auxiliary);
                }
            }
            File.Move(partial, path, true);
        }
        catch
        {
            // After any failure the temporary file is removed where possible and the exception is
            // rethrown, which lets QueueWrite record it.
            try
            {
                if (File.Exists(partial)) File.Delete(partial);
            }
            catch { }
            throw;
        }
        // The size is measured after the move and passed to the quota together with the final
        // path.
        long fileBytes = new FileInfo(path).Length;
        OfficialWardrobeDiskQuota.ForPath(path)?.RecordWrite(path, fileBytes);
        GameLog.I($"[ComponentSourceCache] stored source={sha} bytes={fileBytes} permanent=true");
    }
}
