/*
 * Reads WDF-family resource packs and returns entry bytes by name or hash. The constructor opens
 * the file through a native OS handle when the path maps to a real file, and otherwise through
 * Godot.FileAccess. It reads the 12-byte header and hands it to ContinueAfterMagicAssignment. That
 * method bounds-checks the index table, decrypts it according to the magic, and fills _entries
 * keyed by hash. Lookups turn a name into a hash with StringId, or parse a 0x hex string, then
 * read from whichever backend is open. Native reads are positional and lock-free, while Godot
 * reads share a cursor and run under _fsLock. After Close, reads return null. Static helpers
 * classify containers, list ZIP entries, XOR GEPK lists and salvage SP streams.
 */
using Godot;
using System;
using System.Collections.Concurrent;
using System.Collections.Frozen;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Win32.SafeHandles;
/// <summary>
/// WDF 系列资源包读取器（PFDW / RXPK / MHWD / MH** / XXGE）
///
/// 容器结构：
///   MAGIC(4 字节) + Files(u32 LE) + Offset(u32 LE)
///   在 Offset 处有 Files×16 字节的索引表
///   每项：Hash(uint LE) + Offset(uint LE) + Size(uint LE) + Spaces(uint LE)，总 16 字节
///   Hash 由 StringId() 计算
///   除 PFDW 外，索引表需先按 magic 对应的密钥循环 XOR（RXPK 用专用表）解密后再读取
/// </summary>
public class WdfReader : IDisposable
{
    /// <summary>
    /// Result of DetectContainer, chosen from the first four bytes. Unknown covers missing,
    /// unopenable, too-short and unrecognised files.
    /// </summary>
    public enum ContainerType
    {
        Unknown,
        Wdf,           // PFDW/MHWD/RXPK/XXGE/MH* 容器
        ZipEncrypted,  // PK\x03\x04 伪装为 .mpk
        GepkEncrypted, // GEPK 文件列表
    }

    // ====== 容器 Magic × 索引 XOR 密钥 ======
    private static readonly Dictionary<string, byte[]> MagicKeys = new()
    {
        { "MHWD", new byte[]{0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00} },
        { "MH25", HexBytes("45536745664A6B494A5A316457324D643579376A") },
        { "MH26", HexBytes("326D33396A52756F764E324E3265313164666735") },
        { "MH28", HexBytes("6B45394B476C7777434831673373644733424171") },
        { "MH31", HexBytes("5445526A5250414F4B3732683231647335353535") },
        { "MH32", HexBytes("6A496D69706B73644F613264336734683362376A") },
        { "MH33", HexBytes("395A676869446256757161316634623468386432") },
        { "MH34", HexBytes("65624973736D35413975317331673241354F3150") },
        { "MH35", HexBytes("43757944467A4F34653647326134663667376232") },
        { "MH36", HexBytes("646A586B63513939506B77317666366A386A3666") },
        { "MH37", HexBytes("32396C5A77387548326F326B386B376933637338") },
        { "MH38", HexBytes("4C4A365172467867375735663242366830613362") },
        { "MH39", HexBytes("6A4E4A623635654B47483264366E38763566346B") },
        { "MH40", HexBytes("453672326B78727A324A64327334763668377373") },
        { "MH41", HexBytes("7631783368654568495332663367366837626737") },
        { "MH42", HexBytes("613158556B4969326C34326431666775396D6432") },
        { "MH43", HexBytes("664A633068747141344831663466356837666433") },
        { "MH44", HexBytes("744B7234636F70397A4232683664327336683468") },
        { "MH45", HexBytes("67654E6A476E584C5132643167376A6635643366") },
        { "MH47", HexBytes("55336C3231797134477732733566327837676832") },
        { "MH48", HexBytes("4E317837755370596862326164366D34766B3879") },
        { "MH49", HexBytes("7362333876744766397032643768346765356E38") },
        { "MH50", HexBytes("485A4F676E515466446E3164396B3768386E3973") },
        { "MH51", HexBytes("46586644536D6B31385432643164676835686D33") },
        { "MH52", HexBytes("5077365945725539413032643339696B31736134") },
        { "MH53", HexBytes("497A43726A634C367A723261366866386D6E3839") },
        { "MH54", HexBytes("6E485061316A5266584577336735663273396D30") },
        { "MH55", HexBytes("5575567862365862304132717336676E36646363") },
        { "MH56", HexBytes("3546793139383868414C77327663377371366A32") },
        { "MH96", HexBytes("45686641466B6E4D7A336461366E3862396B6933") },
        { "MH97", HexBytes("5A64346F5777434A646A32643173366264366E37") },
        { "MH98", HexBytes("433657706D676F6A786D32646D33613667396467") },
        { "MH99", HexBytes("385233655A447A43524C326F3070773466643176") },
        { "XXGE", HexBytes("48753535756F50554545304F70333251317739536F69").AsSpan(0, 20).ToArray() },
    };

    // ====== RXPK 索引解密表 ======
    private static readonly byte[] Key2_RXPK = HexBytes(
        "BEB4F98105FD6F2D6462EB7ECA6496B21915429AC8B3D073252A8385A2B107CF" +
        "98C515FC10E519FAEE6E354071F4A7A7D31304FE5587300BE3865CD97AE98AB1" +
        "5B1CE4054F98A332FA47AA5A7F90033081DBB08FAD087B12960B1A888A3E8006" +
        "E382E35510A3583B6FD1040EDCD48B53832D599E39F904549FD36D457F1BA6BC" +
        "C5A476FBACAD20DD837621DB046D34C17EC6055EE4E1CCE87E8FB43B3614BB54" +
        "2B4648385F8EA6D50D7B1BC1D92850339FABC5B81749D7E2D78C7E1DF7E3A770" +
        "B9CBB1BD26FB63EF212E5169C70B0F573F829B894D043EE06D6460D11189DD28" +
        "D2A9090F76920DA349D597E7F76E1CCC7D27DC76491E24B68DCF50C19C90DE96" +
        "50");

    // ====== GEPK 演示密钥 ======
    public static readonly byte[] GepkDemoKey =
        Encoding.ASCII.GetBytes("GEPK_DEMO_KEY_PLACEHOLDER");

    /// <summary>
    /// Registers the code-page provider so that Encoding.GetEncoding("GBK") in StringId resolves on
    /// .NET, where only a few encodings are built in.
    /// </summary>
    static WdfReader()
    {
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
    }

    // ---------- 工具 ----------
    private static byte[] HexBytes(string hex)
    {
        // Each pair of hex digits becomes one byte, so "0A1B" gives {0x0A, 0x1B}. An odd trailing
        // digit is dropped because Length / 2 truncates.
        int n = hex.Length / 2;
        byte[] o = new byte[n];
        for (int i = 0; i < n; i++) o[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
        return o;
    }

    /// <summary>res:// / user:// 资源路径 → OS 绝对路径（文件存在时）；普通路径存在时原样返回，否则为 null。</summary>
    private static string ResolvePhysicalPath(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return null;
        if (!path.StartsWith("res://", StringComparison.OrdinalIgnoreCase) &&
            !path.StartsWith("user://", StringComparison.OrdinalIgnoreCase))
        {
            return File.Exists(path) ? path : null;
        }
        try
        {
            var p = ProjectSettings.GlobalizePath(path);
            if (!string.IsNullOrEmpty(p) && File.Exists(p))
                return p;
        }
        catch { }
        return null;
    }

    /// <summary>从句柄的指定偏移读取 size 字节；文件不足时返回实际读到的部分。大包勿用 <see cref="File.ReadAllBytes"/> 全量读入。</summary>
    private static byte[] ReadExactFromHandle(SafeFileHandle handle, long offset, int size)
    {
        // Zero or negative sizes return an empty array without touching the handle.
        if (size <= 0) return Array.Empty<byte>();
        var buf = new byte[size];
        int got = 0;
        while (got < size)
        {
            // RandomAccess.Read is positional, so there is no shared cursor. It can return fewer
            // bytes than asked, hence the loop, and 0 means end of file.
            int n = RandomAccess.Read(handle, buf.AsSpan(got, size - got), offset + got);
            if (n <= 0) break;
            got += n;
        }
        // A short read is trimmed rather than padded, so callers detect truncation by Length. For
        // example, asking for 16 bytes with only 10 left gives a 10-byte array.
        if (got != size)
        {
            var tmp = new byte[got];
            Buffer.BlockCopy(buf, 0, tmp, 0, got);
            return tmp;
        }
        return buf;
    }

    // -------  实例 API  -------
    private readonly Dictionary<uint, WdfEntry> _entries = new();
    /// <summary>
    /// Kept only for log messages.
    /// </summary>
    private readonly string _path;
    /// <summary>
    /// Set when the path resolves to an OS file. The constructor returns after that branch, so at
    /// most one of _nativeHandle and _fs is ever opened.
    /// </summary>
    private SafeFileHandle _nativeHandle;
    private Godot.FileAccess _fs;
    /// <summary>
    /// Volatile so that reads on other threads see Close without taking the lock.
    /// </summary>
    private volatile bool _closed;
    /// <summary>
    /// Upper bound for the index table and for every entry slice.
    /// </summary>
    private ulong _fileLength;
    /// <summary>
    /// Guards each Seek+GetBuffer pair on _fs and the handle swap in Close.
    /// </summary>
    private readonly object _fsLock = new();
    /// <summary>
    /// Becomes true only after the whole index has been parsed; a failed open leaves it false
    /// instead of throwing.
    /// </summary>
    public bool IsValid { get; private set; }
    /// <summary>
    /// Assigned from the header even when the magic is later rejected.
    /// </summary>
    public string Magic { get; private set; }

    public WdfReader(string path)
    {
        _path = path;
        string nativeFile = ResolvePhysicalPath(path);
        if (nativeFile != null)
        {
            byte[] magicHdr;
            try
            {
                // FileShare.ReadWrite lets the file stay open for writing elsewhere;
                // FileOptions.RandomAccess matches the positional reads used throughout.
                _nativeHandle = File.OpenHandle(nativeFile, FileMode.Open, System.IO.FileAccess.Read, FileShare.ReadWrite, FileOptions.RandomAccess, 0);
                _fileLength = (ulong)RandomAccess.GetLength(_nativeHandle);
                magicHdr = ReadExactFromHandle(_nativeHandle, 0, 12);
            }
            catch (Exception ex)
            {
                GameLog.E("[WdfReader] OpenHandle 失败: " + nativeFile + " · " + ex.Message);
                // Releases the handle if GetLength or the header read failed after OpenHandle
                // succeeded.
                Close();
                return;
            }
            ContinueAfterMagicAssignment(magicHdr);
            return;
        }
        // A missing file leaves the reader invalid without logging.
        if (!Godot.FileAccess.FileExists(path)) return;
        _fs = Godot.FileAccess.Open(path, Godot.FileAccess.ModeFlags.Read);
        if (_fs == null)
        {
            GameLog.E($"[WdfReader] FileAccess.Open 失败: {path} · err={Godot.FileAccess.GetOpenError()}");
            return;
        }
        _fileLength = _fs.GetLength();
        // GetBuffer can return fewer than 12 bytes on a short file, which is rejected just below.
        byte[] hdr = _fs.GetBuffer(12);
        if (hdr == null || hdr.Length < 12)
        {
            Close();
            return;
        }
        ContinueAfterMagicAssignment(hdr);
    }

    /// <summary>
    /// Runs after the header is read. It picks the index decryption from the magic, validates the
    /// table range, reads and decrypts the table, then registers entries. Every failure path calls
    /// Close, so IsValid stays false.
    /// </summary>
    private void ContinueAfterMagicAssignment(byte[] hdr)
    {
        if (hdr == null || hdr.Length < 12)
        {
            Close();
            return;
        }
        // The magic is the first four header bytes read as ASCII.
        var magic = Encoding.ASCII.GetString(hdr, 0, 4);
        Magic = magic;

        string mode = null;            // null = plain; "xor" 或 "rxpk"
        byte[] xorKey = null;
        if (magic == "PFDW")
        {
            // 明文索引，无需解密
        }
        else if (magic == "RXPK") { mode = "rxpk"; }
        else if (MagicKeys.TryGetValue(magic, out var k)) { xorKey = k; mode = "xor"; }
        else
        {
            GameLog.E("[WdfReader] 不支持 magic: " + magic);
            Close();
            return;
        }

        // BitConverter uses host byte order, which matches the little-endian layout on
        // little-endian machines.
        uint files  = BitConverter.ToUInt32(hdr, 4);
        uint offset = BitConverter.ToUInt32(hdr, 8);
        // Computed in ulong so that large counts cannot wrap; files = 0x20000000 gives
        // 0x200000000.
        ulong tblLen = (ulong)files * 16u;
        // Written as a subtraction to avoid overflowing offset + tblLen. The int.MaxValue cap
        // exists because buffers and reads take int sizes. Example: length 1000, offset 900, 10
        // files means tblLen 160 > 100, so the table is rejected.
        if (offset > _fileLength || tblLen > _fileLength - offset || tblLen > int.MaxValue)
        {
            GameLog.E($"[WdfReader] 索引表越出文件长度: {_path} · files={files} offset={offset} len={_fileLength}");
            Close();
            return;
        }
        int  tbl    = (int)tblLen;
        byte[] index;
        if (_nativeHandle != null)
            index = ReadExactFromHandle(_nativeHandle, offset, tbl);
        else
        {
            _fs.Seek(offset);
            index = _fs.GetBuffer(tbl);
        }
        // A truncated table is rejected rather than parsed partially.
        if (index == null || index.Length < tbl)
        {
            GameLog.E("[WdfReader] 索引表读取不完整: " + _path);
            Close();
            return;
        }
        if (mode == "xor" && xorKey != null)
        {
            int n = xorKey.Length;
            // The key repeats cyclically: byte i uses key[i % n], so with a 20-byte key, byte 20
            // reuses key[0].
            for (int i = 0; i < index.Length; i++) index[i] ^= xorKey[i % n];
        }
        else if (mode == "rxpk")
        {
            // The RXPK walk skips key position 33 and wraps after position 256. Indices run 0..32,
            // then 34..256, then restart at 0, giving 256 key bytes per cycle. Key[33] is never
            // used.
            int idx = 0;
            for (int i = 0; i < index.Length; i++)
            {
                index[i] ^= Key2_RXPK[idx];
                idx++;
                if (idx == 33) idx++;
                if (idx == 257) idx = 0;
            }
        }
        // "plain" mode: 不需要解密，直接读取

        for (long i = 0; i < files; i++)
        {
            // Cannot overflow, because files * 16 was already capped at int.MaxValue.
            int off = checked((int)(i * 16));
            var e = new WdfEntry
            {
                Hash   = BitConverter.ToUInt32(index, off + 0),
                Offset = BitConverter.ToUInt32(index, off + 4),
                Size   = BitConverter.ToUInt32(index, off + 8),
                Spaces = BitConverter.ToUInt32(index, off + 12),
            };
            // If two records share a hash, the later one overwrites the earlier.
            _entries[e.Hash] = e;
        }
        IsValid = true;
    }

    /// <summary>返回容器索引中的所有 Hash。</summary>
    public IEnumerable<uint> AllHashes() => _entries.Keys;

    /// <summary>
    /// Can be called repeatedly. _closed is set first so new reads bail out; the fields are swapped
    /// out under the lock. The Godot file is closed only while its instance is still valid, and
    /// non-disposal errors are logged. _fs is nulled in every case.
    /// </summary>
    public void Close()
    {
        _closed = true;
        SafeFileHandle h;
        lock (_fsLock) { h = _nativeHandle; _nativeHandle = null; if (_fs != null) { try { if (GodotObject.IsInstanceValid(_fs)) _fs.Close(); _fs.Dispose(); } catch (ObjectDisposedException) { } catch (Exception ex) { GameLog.E($"[WdfReader.Close] 异常守门 · {ex.GetType().Name} · {ex.Message}"); } finally { _fs = null; } } }
        // The native handle is disposed outside the lock. A concurrent GetRaw or GetFlag holding a
        // copy may then hit ObjectDisposedException, which those methods catch.
        if (h != null) { try { h.Dispose(); } catch { } }
    }
    public void Dispose() => Close();

    /// <summary>按名称或 0x 开头的十六进制 Hash 取整个原始 payload。</summary>
    public byte[] GetRaw(string nameOrHex)
    {
        // Works after Close only to the extent of returning null; the index itself stays in
        // memory.
        if (_closed || string.IsNullOrEmpty(nameOrHex)) return null;
        // Convert.ToUInt32 with base 16 accepts the 0x prefix, and malformed hex throws here
        // instead of returning null.
        uint h = nameOrHex.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
            ? Convert.ToUInt32(nameOrHex, 16) : StringId(nameOrHex);
        if (!_entries.TryGetValue(h, out var e)) return null;
        // Clamps the read to the bytes remaining. Offset 900, size 300 in a 1000-byte file reads
        // 100 bytes; an offset at or past EOF reads nothing.
        ulong avail = e.Offset < _fileLength ? _fileLength - e.Offset : 0;
        // checked makes a clamped size above int.MaxValue throw OverflowException.
        int len = checked((int)Math.Min(e.Size, avail));
        // Local copy, so Close nulling the field mid-call cannot cause a null dereference.
        var nh = _nativeHandle;
        if (nh != null)
        {
            if (_closed || nh.IsClosed || nh.IsInvalid) return null;
            try { return ReadExactFromHandle(nh, e.Offset, len); }
            catch (ObjectDisposedException) { return null; }
        }
        // The Godot backend needs the lock because Seek and GetBuffer share one cursor.
        lock (_fsLock)
        {
            if (_closed || _fs == null || !GodotObject.IsInstanceValid(_fs)) return null;
            _fs.Seek(e.Offset);
            return _fs.GetBuffer(len);
        }
    }

    /// <summary>读取条目开头 2 字节的 ASCII 标识。</summary>
    public string GetFlag(string nameOrHex)
    {
        // Reads only the first two bytes of the entry, without loading its payload.
        if (_closed || string.IsNullOrEmpty(nameOrHex)) return null;
        uint h = nameOrHex.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
            ? Convert.ToUInt32(nameOrHex, 16) : StringId(nameOrHex);
        if (!_entries.TryGetValue(h, out var e)) return null;
        var nh = _nativeHandle;
        if (nh != null)
        {
            if (_closed || nh.IsClosed || nh.IsInvalid) return null;
            try
            {
                var fb = ReadExactFromHandle(nh, e.Offset, 2);
                return fb.Length >= 2 ? Encoding.ASCII.GetString(fb, 0, 2) : null;
            }
            catch (ObjectDisposedException) { return null; }
        }
        lock (_fsLock)
        {
            if (_closed || _fs == null || !GodotObject.IsInstanceValid(_fs)) return null;
            _fs.Seek(e.Offset);
            var two = _fs.GetBuffer(2);
            // Unlike the native branch, this decodes whatever GetBuffer returned, so a short read
            // yields a string of fewer than two characters rather than null.
            return Encoding.ASCII.GetString(two);
        }
    }

    /// <summary>
    /// Checks only the in-memory index, so it still answers after Close. A null argument throws.
    /// </summary>
    public bool Contains(string nameOrHex)
    {
        uint h = nameOrHex.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
            ? Convert.ToUInt32(nameOrHex, 16) : StringId(nameOrHex);
        return _entries.ContainsKey(h);
    }

    // ====== 文件名 → Hash ======
    public static uint StringId(string s)
    {
        // Names are hashed from their GBK bytes. Up to 256 bytes are copied into uint words in
        // host byte order, and the rest of the 70-word buffer stays zero.
        byte[] bytes = Encoding.GetEncoding("GBK").GetBytes(s);
        uint[] m = new uint[70];
        Buffer.BlockCopy(bytes, 0, m, 0, Math.Min(bytes.Length, 256));
        int count = 0;
        while (count < 64 && m[count] != 0) count++;
        // Two constant words are appended; with at most 64 data words, count reaches at most 66
        // and fits in m. The 5-byte example therefore runs 4 rounds.
        m[count++] = 0x9BE74448;
        m[count++] = 0x66F42C48;

        uint v = 0xF4FA8928;
        uint esi = 0x37A8470E;
        uint edi = 0x7758B42B;
        for (int i = 0; i < count; i++)
        {
            // Rotates v left by one bit each round.
            v = (v << 1) | (v >> 31);
            uint mask = 0x267B0B11u ^ v;
            // Both accumulators absorb the same word before their multiplications.
            esi ^= m[i];
            edi ^= m[i];

            uint mulA = unchecked(mask + edi);
            mulA = (mulA | 0x02040801u) & 0xBFEF7FDFu;
            ulong prodA = (ulong)esi * mulA;
            uint lo = (uint)prodA;
            uint hi = (uint)(prodA >> 32);
            // Folds the 64-bit product into 32 bits by adding the high half to the low half, plus
            // 1 when the high half is nonzero; any carry out is added back in the next line.
            ulong sumA = (ulong)lo + hi + (hi != 0 ? 1u : 0u);
            uint carryA = sumA > uint.MaxValue ? 1u : 0u;
            uint nextEsi = unchecked((uint)sumA + carryA);

            // mulB must use esi from before this round's update, which is why the new value is
            // held in nextEsi until after this line.
            uint mulB = unchecked(mask + esi);
            mulB = (mulB | 0x00804021u) & 0x7DFEFBFFu;
            esi = nextEsi;

            ulong prodB = (ulong)edi * mulB;
            lo = (uint)prodB;
            hi = (uint)(prodB >> 32);
            // Here the high half is added twice; an overflow out of the 32-bit sum adds 2 to the
            // result.
            ulong doubled = (ulong)hi + hi;
            uint carryB = doubled > uint.MaxValue ? 1u : 0u;
            ulong sumB = (ulong)lo + (uint)doubled + carryB;
            uint nextEdi = (uint)sumB;
            if (sumB > uint.MaxValue) nextEdi = unchecked(nextEdi + 2);
            edi = nextEdi;
        }
        // The hash matches the Hash field of index records.
        return esi ^ edi;
    }

    /// <summary>按文件头 4 字节判断容器类型。</summary>
    public static ContainerType DetectContainer(string path)
    {
        if (!Godot.FileAccess.FileExists(path)) return ContainerType.Unknown;
        using var fa = Godot.FileAccess.Open(path, Godot.FileAccess.ModeFlags.Read);
        if (fa == null) return ContainerType.Unknown;
        var head = fa.GetBuffer(4);
        if (head.Length < 4) return ContainerType.Unknown;
        // Any file starting with "PK" is classified as ZIP before the magic is checked.
        if (head[0] == 80 && head[1] == 75) return ContainerType.ZipEncrypted; // "PK"
        var s = Encoding.ASCII.GetString(head);
        if (s == "GEPK") return ContainerType.GepkEncrypted;
        // Any "MH" prefix counts as Wdf even when MagicKeys has no key for it; the constructor
        // then rejects it as unsupported.
        if (s == "PFDW" || s == "MHWD" || s == "RXPK" || s == "XXGE" || s.StartsWith("MH")) return ContainerType.Wdf;
        return ContainerType.Unknown;
    }

    /// <summary>PK\x03\x04 伪装容器里的文件名列表。</summary>
    public static List<string> ListZipEntries(string path)
    {
        // Errors are logged, and the entries gathered so far are returned, which may be an empty
        // list. ZipFile.OpenRead takes an OS path.
        var list = new List<string>();
        try
        {
            using var z = ZipFile.OpenRead(path);
            foreach (var e in z.Entries) list.Add(e.FullName);
        }
        catch (Exception ex) { GameLog.E("[WdfReader] ZIP 列文件失败 " + path + ": " + ex.Message); }
        return list;
    }

    // ====== GEPK 文件列表循环 XOR 解密 ======
    public static byte[] DecryptGepkFileList(byte[] encryptedList, byte[] key64)
    {
        // Null input, or a null or empty key, gives null rather than throwing.
        if (encryptedList == null || key64 == null || key64.Length == 0) return null;
        var o = new byte[encryptedList.Length];
        for (int i = 0; i < encryptedList.Length; i++)
            o[i] = (byte)(encryptedList[i] ^ key64[i % key64.Length]);
        return o;
    }

    /// <summary>查找数据中第一个以 "SP" 开头的子流并返回从该处起的内容；已以 "SP" 开头则原样返回，找不到返回 null。</summary>
    public static byte[] SalvageEmbeddedSp(byte[] raw)
    {
        // Null or very short input is returned unchanged without searching.
        if (raw == null || raw.Length < 4) return raw;
        if (raw[0] == (byte)'S' && raw[1] == (byte)'P') return raw;
        // 跳过前置头，查找 SP 起始位置
        for (int i = 1; i + 1 < raw.Length; i++)
        {
            if (raw[i] == (byte)'S' && raw[i + 1] == (byte)'P')
            {
                int n = raw.Length - i;
                var o = new byte[n];
                Array.Copy(raw, i, o, 0, n);
                return o;
            }
        }
        return null;
    }

    /// <summary>
    /// Reports index values without checking IsValid, _closed or the file length.
    /// </summary>
    public bool GetEntryInfo(string nameOrHex, out long offset, out long size)
    {
        uint h = nameOrHex.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
            ? Convert.ToUInt32(nameOrHex, 16) : StringId(nameOrHex);
        if (_entries.TryGetValue(h, out var e)) { offset = e.Offset; size = e.Size; return true; }
        offset = 0; size = 0; return false;
    }

    /// <summary>按 Hash 查绝对偏移与大小，并校验不越出文件长度。</summary>
    public bool TryGetSlice(uint uid, out ulong offset, out ulong size)
    {
        // Unlike GetRaw, which clamps, this rejects any entry that would run past EOF. It also
        // fails once the reader is closed.
        offset = 0; size = 0;
        if (!IsValid || _closed || (_nativeHandle == null && _fs == null) || !_entries.TryGetValue(uid, out var e)) return false;
        ulong o = e.Offset, s = e.Size;
        // Written as a subtraction to avoid overflowing o + s.
        if (o > _fileLength || s > _fileLength - o) return false;
        offset = o; size = s; return true;
    }

    public bool TryGetSlice(string relativePath, out ulong offset, out ulong size)
    {
        offset = 0; size = 0;
        if (string.IsNullOrEmpty(relativePath) || !IsValid || _closed || (_nativeHandle == null && _fs == null)) return false;
        uint id;
        if (relativePath.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
        {
            // The HexNumber style does not accept a 0x prefix, hence AsSpan(2). TryParse turns bad
            // hex into false instead of an exception.
            if (!uint.TryParse(relativePath.AsSpan(2), System.Globalization.NumberStyles.HexNumber,
                    System.Globalization.CultureInfo.InvariantCulture, out id))
                return false;
        }
        else id = StringId(relativePath);
        return TryGetSlice(id, out offset, out size);
    }

    /// <summary>
    /// One 16-byte index record, with fields in file order.
    /// </summary>
    private struct WdfEntry
    {
        public uint Hash;
        public uint Offset;
        public uint Size;
        public uint Spaces;
    }
}
