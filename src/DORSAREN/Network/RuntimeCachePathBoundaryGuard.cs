/*
 * Keeps cache file operations inside a root directory by proving, before each access, that no
 * directory between an optional anchor (or the filesystem root) and the target is a reparse point
 * or symbolic link, and that resolved paths stay under the root. Path-string checks
 * (IsSafePathStrictlyWithinRoot, IsTrustedRootChainSafe) run first. After them, Windows compares
 * GetFinalPathNameByHandleW results, while Unix re-walks the chain with openat and O_NOFOLLOW so
 * that each step is taken relative to a directory fd that is already open.
 * TryPinVerifiedParentDirectory returns a VerifiedParentDirPin that holds the parent directory
 * handle or fd. The write, publish, replace and unlink helpers take that pin and act on single
 * file names beneath it, so a caller pins first, calls them, and disposes the pin last. Reads pin
 * internally, open the leaf without following links, check its type and size on the opened handle,
 * and report a SafeRegularFileReadStatus.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Microsoft.Win32.SafeHandles;

namespace DORSAREN.Network
{
    /// <summary>
    /// 运行时缓存根下的路径边界守卫：父链逐级校验（拒绝 reparse / 符号链接）、父目录 pin、
    /// 受控暂存写入、无覆盖发布、有界读取与安全删除。
    /// </summary>
    public static class RuntimeCachePathBoundaryGuard
    {
        /// <summary>
        /// POSIX 原子发布旁的内部 staging 目录名前缀（点号隐藏 + 固定前缀 + 下划线，后接 GUID）。
        /// </summary>
        public const string UnixStagingDirPrefix = ".brinobex_stg_";

        // ---------- Win32 P/Invoke ----------

        private const uint GenericRead = 0x8000_0000;
        /// <summary>
        /// Share flags are combined per call. Directories along a chain are opened with read, write
        /// and delete sharing, while a parent pin leaves out FileShareDelete, so any other open
        /// that asks for delete access, which rename and delete need, fails while the pin's handle
        /// is held.
        /// </summary>
        private const uint FileShareRead = 0x0000_0001;
        private const uint FileShareWrite = 0x0000_0002;
        private const uint FileShareDelete = 0x0000_0004;
        /// <summary>
        /// With the OpenExisting disposition CreateFileW fails on a missing path instead of
        /// creating it, so these helpers never create a file system entry through CreateFileW;
        /// creation goes through FileStream or Directory.CreateDirectory.
        /// </summary>
        private const uint OpenExisting = 3;
        /// <summary>
        /// CreateFileW needs BackupSemantics to return a handle to a directory.
        /// TryGetWin32HandleFinalPath adds it only when isDirectory is true, so a file open never
        /// gets a directory handle by accident.
        /// </summary>
        private const uint FileFlagBackupSemantics = 0x0200_0000;
        /// <summary>
        /// OpenReparsePoint makes CreateFileW open a link or junction itself rather than its
        /// target, so the attributes read afterwards describe the entry at the given path and its
        /// reparse flag can be seen and rejected.
        /// </summary>
        private const uint FileFlagOpenReparsePoint = 0x0020_0000;
        private const uint FileAttributeDirectory = 0x0000_0010;
        private const uint FileAttributeReparsePoint = 0x0000_0400;
        /// <summary>
        /// GetFileType returns this value for on-disk files. Pipes and character devices return
        /// other values, and TryOpenVerifiedWin32ReadHandle rejects them before any byte is read.
        /// </summary>
        private const uint FileTypeDisk = 1;
        /// <summary>
        /// Passed to GetFinalPathNameByHandleW to request the drive-letter form. That form comes
        /// back with a \\?\ prefix, which StripWin32ExtendedPrefix removes before paths are
        /// compared as strings.
        /// </summary>
        private const uint VolumeNameDos = 0;
        /// <summary>Win32 错误：文件不存在（确定缺失）。</summary>
        private const int WinErrorFileNotFound = 2;
        /// <summary>Win32 错误：路径不存在（确定缺失）。</summary>
        private const int WinErrorPathNotFound = 3;
        /// <summary>Win32 错误：拒绝访问。</summary>
        private const int WinErrorAccessDenied = 5;
        /// <summary>Win32 错误：共享访问冲突（可重试）。</summary>
        private const int WinErrorSharingViolation = 32;
        /// <summary>Win32 错误：锁冲突（可重试）。</summary>
        private const int WinErrorLockViolation = 33;

        /// <summary>
        /// Two 32-bit halves of a Win32 FILETIME. TryOpenVerifiedWin32ReadHandle joins them as
        /// (High &lt;&lt; 32) | Low and converts the result with DateTime.FromFileTimeUtc.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct FileTimeNative
        {
            public uint LowDateTime;
            public uint HighDateTime;
        }

        /// <summary>
        /// The sequential layout must match the native by-handle information record field for
        /// field, since it is filled by marshaling. Only FileAttributes, the size halves,
        /// LastWriteTime and NumberOfLinks are read here.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct ByHandleFileInformation
        {
            public uint FileAttributes;
            public FileTimeNative CreationTime;
            public FileTimeNative LastAccessTime;
            public FileTimeNative LastWriteTime;
            public uint VolumeSerialNumber;
            public uint FileSizeHigh;
            public uint FileSizeLow;
            public uint NumberOfLinks;
            public uint FileIndexHigh;
            public uint FileIndexLow;
        }

        /// <summary>
        /// SetLastError = true lets TryOpenVerifiedWin32ReadHandle read the failure code with
        /// Marshal.GetLastWin32Error and tell not-found (2 or 3) apart from denied or sharing
        /// failures.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern SafeFileHandle CreateFileW(
            string lpFileName,
            uint dwDesiredAccess,
            uint dwShareMode,
            IntPtr lpSecurityAttributes,
            uint dwCreationDisposition,
            uint dwFlagsAndAttributes,
            IntPtr hTemplateFile);

        /// <summary>
        /// Used only on a read handle, to refuse anything that is not a disk file before it is
        /// read.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern uint GetFileType(SafeFileHandle hFile);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetFileInformationByHandle(
            SafeFileHandle hFile,
            out ByHandleFileInformation lpFileInformation);

        /// <summary>
        /// Returns the number of characters written without the terminator or, when the buffer is
        /// too small, the size it needs. Callers spot the second case by len &gt;= buffer.Length
        /// and retry once with a larger buffer.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern uint GetFinalPathNameByHandleW(
            SafeFileHandle hFile,
            [Out] char[] lpszFilePath,
            uint cchFilePath,
            uint dwFlags);

        /// <summary>剥离 Windows 扩展长路径前缀 <c>\\?\</c> / <c>\\?\UNC\</c>，得到普通可比较的绝对路径。</summary>
        private static string StripWin32ExtendedPrefix(string path)
        {
            // Null or empty input gives an empty string. Every caller tests the result with
            // IsNullOrEmpty and treats empty as failure.
            if (string.IsNullOrEmpty(path))
            {
                return string.Empty;
            }

            var p = path;
            // The UNC form is tested first because it also begins with \\?\. For example,
            // \\?\UNC\srv\share\dir becomes \\srv\share\dir: the 8-character marker is dropped and
            // the two leading backslashes are put back.
            if (p.StartsWith(@"\\?\UNC\", StringComparison.OrdinalIgnoreCase))
            {
                p = @"\\" + p.Substring(8);
            }
            else if (p.StartsWith(@"\\?\", StringComparison.Ordinal))
            {
                p = p.Substring(4);
            }

            // Trailing separators are trimmed to match the TrimEnd applied to GetFullPath results
            // elsewhere, so \\?\C:\cache\ compares equal to C:\cache. A bare drive root C:\
            // becomes C:.
            return p.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }

        /// <summary>
        /// 对既有路径用「无跟随 reparse」意图打开 handle，取 final path 并校验未落在 reparse 上。
        /// 调用方完成比较后应对返回的 handle 调用 Dispose。
        /// </summary>
        private static bool TryGetWin32HandleFinalPath(
            string path,
            bool isDirectory,
            uint shareMode,
            out SafeFileHandle openedHandle,
            out string finalPath,
            out bool isReparsePoint)
        {
            // Outputs start pessimistic. isReparsePoint stays true until the attributes show
            // otherwise, so any early false return still leaves the entry marked as a reparse
            // point.
            openedHandle = null;
            finalPath = string.Empty;
            isReparsePoint = true;

            if (!OperatingSystem.IsWindows())
            {
                return false;
            }

            var flags = FileFlagOpenReparsePoint;
            if (isDirectory)
            {
                flags |= FileFlagBackupSemantics;
            }

            // Desired access 0 opens the entry for attribute and name queries only, so the call
            // works without read permission on the entry. The caller's share mode decides what
            // other openers may still do while this handle is open.
            var handle = CreateFileW(
                path,
                0,
                shareMode,
                IntPtr.Zero,
                OpenExisting,
                flags,
                IntPtr.Zero);
            // A failed open, whether the path is missing, access is denied or sharing conflicts,
            // is reported as a plain false with no handle. Callers cannot tell these causes apart.
            if (handle == null || handle.IsInvalid)
            {
                handle?.Dispose();
                return false;
            }

            // 失败/异常路径释放 handle，避免残留句柄阻碍后续操作。
            try
            {
                if (!GetFileInformationByHandle(handle, out var fi))
                {
                    handle.Dispose();
                    return false;
                }

                // A reparse entry returns true with isReparsePoint set, no handle and an empty
                // finalPath. Callers must test that flag before trusting finalPath; the callers in
                // this file reject the path at once.
                isReparsePoint = (fi.FileAttributes & FileAttributeReparsePoint) != 0;
                if (isReparsePoint)
                {
                    handle.Dispose();
                    return true;
                }

                // The kind of the opened entry must match the request, a directory when
                // isDirectory is true and a file when it is false. A mismatch is a plain false,
                // not a reparse result.
                if (isDirectory && (fi.FileAttributes & FileAttributeDirectory) == 0)
                {
                    handle.Dispose();
                    return false;
                }

                if (!isDirectory && (fi.FileAttributes & FileAttributeDirectory) != 0)
                {
                    handle.Dispose();
                    return false;
                }

                // The first try uses 512 characters. If the path is longer, the call returns the
                // size it needs, for example 700, so a 702-character buffer is allocated and the
                // call is repeated. It fails if the path no longer fits on the second call.
                var buffer = new char[512];
                var len = GetFinalPathNameByHandleW(handle, buffer, (uint)buffer.Length, VolumeNameDos);
                if (len == 0)
                {
                    handle.Dispose();
                    return false;
                }

                if (len >= buffer.Length)
                {
                    buffer = new char[(int)len + 2];
                    len = GetFinalPathNameByHandleW(handle, buffer, (uint)buffer.Length, VolumeNameDos);
                    if (len == 0 || len >= buffer.Length)
                    {
                        handle.Dispose();
                        return false;
                    }
                }

                // On success the open handle passes to the caller, who owns it and must dispose it
                // after comparing the final path. Every caller in this file disposes it right
                // away, except the leaf pin.
                finalPath = StripWin32ExtendedPrefix(new string(buffer, 0, (int)len));
                openedHandle = handle;
                return !string.IsNullOrEmpty(finalPath);
            }
            catch
            {
                // An exception disposes the handle, so a failed probe does not leave an open
                // handle whose share mode would block later operations on the same path.
                handle.Dispose();
                return false;
            }
        }

        /// <summary>路径为 reparse point 或符号链接时返回 true；不存在返回 false；无法判定时按不安全处理。</summary>
        public static bool IsReparsePointOrLink(string path)
        {
            // Blank input counts as a link so that callers reject it, in line with the rule that a
            // case that cannot be decided is refused.
            if (string.IsNullOrWhiteSpace(path))
            {
                return true;
            }

            try
            {
                // The ReparsePoint bit catches junctions and links that the runtime reports that
                // way. The LinkTarget checks below catch links whose attributes do not carry that
                // bit.
                var attrs = File.GetAttributes(path);
                if ((attrs & FileAttributes.ReparsePoint) != 0)
                {
                    return true;
                }

                if ((attrs & FileAttributes.Directory) != 0)
                {
                    // LinkTarget is non-null only for a link, so a directory or file symbolic link
                    // is caught even without the reparse bit. The Directory bit decides whether
                    // DirectoryInfo or FileInfo is asked.
                    if (new DirectoryInfo(path).LinkTarget != null)
                    {
                        return true;
                    }
                }
                else if (new FileInfo(path).LinkTarget != null)
                {
                    return true;
                }

                return false;
            }
            catch (FileNotFoundException)
            {
                // A not-found outcome means there is nothing at the path to follow, so callers
                // walking a chain can pass levels that are absent. Any other exception, such as
                // access denied, returns true and makes callers refuse the path.
                return false;
            }
            catch (DirectoryNotFoundException)
            {
                return false;
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// 父链逐级校验。
        /// 允许最外层客户端信任锚（由宿主传入），锚以上的系统级 reparse 不否决该根判定；
        /// 若未提供锚，或目标不在锚内，则上溯至文件系统根，任意祖先均不得为 reparse。
        /// </summary>
        public static bool IsTrustedRootChainSafe(string targetRootDir, string trustedAnchorDir = null)
        {
            // A blank target fails. Paths are normalised with GetFullPath and stripped of trailing
            // separators, so that the equality and prefix comparisons below line up.
            if (string.IsNullOrWhiteSpace(targetRootDir))
            {
                return false;
            }

            try
            {
                var targetFull = Path.GetFullPath(targetRootDir)
                    .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                if (string.IsNullOrEmpty(targetFull))
                {
                    return false;
                }

                // Comparison is case-insensitive on Windows and macOS and ordinal elsewhere. The
                // same rule is repeated in every method here that compares full paths.
                var comparison = OperatingSystem.IsWindows() || OperatingSystem.IsMacOS()
                    ? StringComparison.OrdinalIgnoreCase
                    : StringComparison.Ordinal;

                // 仅当目标确实落在锚内时，才允许在锚处停止上溯；否则视为无锚。
                string anchorFull = null;
                if (!string.IsNullOrWhiteSpace(trustedAnchorDir))
                {
                    var candidateAnchor = Path.GetFullPath(trustedAnchorDir)
                        .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                    // The separator suffix keeps the anchor test on component boundaries. Anchor
                    // /srv/a covers /srv/a and /srv/a/b but not /srv/ab; in that case anchorFull
                    // stays null and the walk runs to the filesystem root.
                    if (string.Equals(targetFull, candidateAnchor, comparison)
                        || targetFull.StartsWith(candidateAnchor + Path.DirectorySeparatorChar, comparison))
                    {
                        anchorFull = candidateAnchor;
                    }
                }

                // The walk goes upward from the target. With target /c/u/cache/app and anchor /c/u
                // it checks /c/u/cache/app, /c/u/cache and /c/u, then stops at the anchor. Without
                // an anchor it continues to / and checks every level except / itself.
                var cur = targetFull;
                while (!string.IsNullOrEmpty(cur))
                {
                    var pathRoot = Path.GetPathRoot(cur)
                        ?.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                    var isFsRoot = !string.IsNullOrEmpty(pathRoot)
                        && string.Equals(cur, pathRoot, comparison);

                    // 文件系统根跳过 reparse 判定。
                    if (!isFsRoot)
                    {
                        // Existing levels go through IsReparsePointOrLink. Missing levels are
                        // allowed, so a root that has not been created yet can still pass, which
                        // TryEnsureSafeParentDirectoryWithinRoot depends on before it creates the
                        // root.
                        if (Directory.Exists(cur) || File.Exists(cur))
                        {
                            if (IsReparsePointOrLink(cur))
                            {
                                return false;
                            }
                        }
                        else
                        {
                            // When neither Exists call reports the entry, its attributes are still
                            // read, so an entry with the reparse flag that Exists does not report
                            // is rejected. Only not-found exceptions let the walk continue, and
                            // any other error fails.
                            try
                            {
                                if ((File.GetAttributes(cur) & FileAttributes.ReparsePoint) != 0)
                                {
                                    return false;
                                }
                            }
                            catch (FileNotFoundException)
                            {
                                // 不存在：继续向上
                            }
                            catch (DirectoryNotFoundException)
                            {
                            }
                            catch
                            {
                                return false;
                            }
                        }
                    }

                    // 到达信任锚或文件系统根即停止上溯。
                    if ((anchorFull != null && string.Equals(cur, anchorFull, comparison)) || isFsRoot)
                    {
                        break;
                    }

                    var parent = Path.GetDirectoryName(cur);
                    if (string.IsNullOrEmpty(parent))
                    {
                        break;
                    }

                    var parentTrimmed = parent.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                    // A parent equal to the current path ends the loop, so a path form whose
                    // parent does not shrink cannot make the loop spin.
                    if (string.Equals(parentTrimmed, cur, comparison))
                    {
                        break;
                    }

                    cur = parentTrimmed;
                }

                // The string walk cannot see where a path really resolves. On Windows an existing
                // target is opened by handle and must not be a reparse point, and its final path
                // must equal the anchor's final path or lie beneath it. Handles are disposed at
                // once, so the result holds only at the moment of the check.
                if (Directory.Exists(targetFull) && OperatingSystem.IsWindows())
                {
                    if (!TryGetWin32HandleFinalPath(targetFull, true, FileShareRead | FileShareWrite | FileShareDelete, out var th, out var targetFinal, out var targetReparse))
                    {
                        return false;
                    }

                    th?.Dispose();

                    if (targetReparse)
                    {
                        return false;
                    }

                    if (anchorFull != null && Directory.Exists(anchorFull))
                    {
                        if (!TryGetWin32HandleFinalPath(anchorFull, true, FileShareRead | FileShareWrite | FileShareDelete, out var ah, out var anchorFinal, out var anchorReparse))
                        {
                            return false;
                        }

                        ah?.Dispose();
                        if (anchorReparse)
                        {
                            return false;
                        }

                        if (!string.Equals(targetFinal, anchorFinal, StringComparison.OrdinalIgnoreCase)
                            && !targetFinal.StartsWith(
                                anchorFinal + Path.DirectorySeparatorChar,
                                StringComparison.OrdinalIgnoreCase))
                        {
                            return false;
                        }
                    }
                }

                return true;
            }
            catch
            {
                // Any exception, such as an invalid path rejected by GetFullPath, gives false.
                return false;
            }
        }

        /// <summary>目标必须位于受信任根「之下」，且链上各段均不得为 reparse。</summary>
        public static bool IsSafePathStrictlyWithinRoot(string rootDir, string targetPath)
        {
            // Both arguments are required. Unlike VerifyDirectoryHandleWithinRoot, a target equal
            // to the root is rejected here, because the prefix test below needs a separator after
            // the root.
            if (string.IsNullOrWhiteSpace(rootDir) || string.IsNullOrWhiteSpace(targetPath))
            {
                return false;
            }

            try
            {
                var rootFull = Path.GetFullPath(rootDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                var targetFull = Path.GetFullPath(targetPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                if (string.IsNullOrEmpty(rootFull) || string.IsNullOrEmpty(targetFull))
                {
                    return false;
                }

                var comparison = OperatingSystem.IsWindows() || OperatingSystem.IsMacOS()
                    ? StringComparison.OrdinalIgnoreCase
                    : StringComparison.Ordinal;

                // The separator suffix makes the test strict and aware of component boundaries.
                // Root /data/cache accepts /data/cache/a but rejects /data/cache itself and
                // /data/cache2/x.
                var prefix = rootFull + Path.DirectorySeparatorChar;
                if (!targetFull.StartsWith(prefix, comparison))
                {
                    return false;
                }

                // Path.GetFullPath 已折叠 .. ；根本身及链上任一段若为 reparse 则拒绝。
                if (!Directory.Exists(rootFull) || IsReparsePointOrLink(rootFull))
                {
                    return false;
                }

                // Walks from the target up to the root and rejects any level that is a link.
                // Levels that do not exist pass, because IsReparsePointOrLink returns false for
                // missing paths, so a file that is about to be created can be approved. For
                // /data/cache/a/b.bin the levels checked are b.bin and a.
                var cur = targetFull;
                while (!string.IsNullOrEmpty(cur) && !string.Equals(cur, rootFull, comparison))
                {
                    if (IsReparsePointOrLink(cur))
                    {
                        return false;
                    }

                    // A parent that is empty, or unchanged after trimming, ends the walk before
                    // the root is reached and gives false.
                    var parent = Path.GetDirectoryName(cur);
                    if (string.IsNullOrEmpty(parent))
                    {
                        return false;
                    }

                    parent = parent.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                    if (string.Equals(parent, cur, comparison))
                    {
                        return false;
                    }

                    cur = parent;
                }

                // Success requires that the walk really arrived at rootFull, not merely that the
                // loop ended.
                return string.Equals(cur, rootFull, comparison);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>瞬时目录句柄 / final path 二次核验；Unix 依赖链上 <see cref="IsReparsePointOrLink"/>。</summary>
        public static bool VerifyDirectoryHandleWithinRoot(string rootDir, string targetDir)
        {
            // Accepts a target equal to the root. Both paths must exist as directories and neither
            // may be a link; everything is checked again here rather than relying on the caller.
            if (string.IsNullOrWhiteSpace(rootDir) || string.IsNullOrWhiteSpace(targetDir))
            {
                return false;
            }

            try
            {
                var rootFull = Path.GetFullPath(rootDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                var targetFull = Path.GetFullPath(targetDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                var comparison = OperatingSystem.IsWindows() || OperatingSystem.IsMacOS()
                    ? StringComparison.OrdinalIgnoreCase
                    : StringComparison.Ordinal;

                // 在首次 Open 前先做包含性 + reparse 拒绝。
                if (!string.Equals(targetFull, rootFull, comparison)
                    && !IsSafePathStrictlyWithinRoot(rootFull, targetFull))
                {
                    return false;
                }

                if (!Directory.Exists(rootFull) || !Directory.Exists(targetFull))
                {
                    return false;
                }

                if (IsReparsePointOrLink(rootFull) || IsReparsePointOrLink(targetFull))
                {
                    return false;
                }

                // Windows resolves both directories through handles and requires the target's
                // final path to equal the root's or to start with it plus a separator. Handles are
                // disposed immediately, so this is a check at one point in time, not a pin.
                if (OperatingSystem.IsWindows())
                {
                    if (!TryGetWin32HandleFinalPath(rootFull, true, FileShareRead | FileShareWrite | FileShareDelete, out var rh, out var rootFinal, out var rootReparse))
                    {
                        return false;
                    }

                    rh?.Dispose();
                    if (rootReparse)
                    {
                        return false;
                    }

                    if (!TryGetWin32HandleFinalPath(targetFull, true, FileShareRead | FileShareWrite | FileShareDelete, out var th, out var targetFinal, out var targetReparse))
                    {
                        return false;
                    }

                    th?.Dispose();
                    if (targetReparse)
                    {
                        return false;
                    }

                    return string.Equals(targetFinal, rootFinal, StringComparison.OrdinalIgnoreCase)
                        || targetFinal.StartsWith(rootFinal + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
                }

                // Off Windows the string and link checks above are the whole test. Binding later
                // operations to the directory actually reached is left to the fd walk in
                // TryOpenUnixNoFollowDirFdChain.
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Unix openat / fstatat 所需的平台 flags（Darwin 与 Linux 常量不同，Linux 上另按架构区分）。
        /// </summary>
        public readonly record struct UnixOpenFlagsSpec(
            int AtFdCwd,
            int O_Directory,
            int O_NoFollow,
            int O_NonBlock,
            int O_CloExec,
            int AtSymlinkNoFollow,
            int AtRemoveDir);

        /// <summary><see cref="UnixSyscalls.DarwinStat64"/> 与 <see cref="UnixSyscalls.LinuxStatx"/> 布局探针。</summary>
        public readonly record struct UnixStatStructAbiSpec(
            int LinuxStatxSize,
            int LinuxStatxModeOffset,
            int LinuxStatxInoOffset,
            int LinuxStatxDevMajorOffset,
            int LinuxStatxDevMinorOffset,
            int DarwinStat64Size,
            int DarwinStat64DevOffset,
            int DarwinStat64ModeOffset,
            int DarwinStat64InoOffset);

        /// <summary>nlink / uid / size / mtime 布局探针。</summary>
        public readonly record struct UnixExtendedStatStructAbiSpec(
            int LinuxStatxNlinkOffset,
            int LinuxStatxUidOffset,
            int LinuxStatxSizeOffset,
            int LinuxStatxMtimeSecOffset,
            int LinuxStatxMtimeNsecOffset,
            int DarwinStat64NlinkOffset,
            int DarwinStat64UidOffset,
            int DarwinStat64MtimeSecOffset,
            int DarwinStat64MtimeNsecOffset,
            int DarwinStat64SizeOffset);

        /// <summary>fd 级 stat 快照（mode + uid + nlink + dev + ino + size + mtime）。</summary>
        /// <remarks>
        /// <see cref="Dev"/> 在 Darwin 上为 ABI <c>dev_t</c>（32 位语义）；
        /// Linux 侧从 <c>statx</c> 的 major:minor 拼装，勿与 Darwin 混用为同一数值解释。
        /// </remarks>
        public readonly record struct UnixFileStatInfo(
            uint Mode,
            uint Uid,
            uint Nlink,
            ulong Dev,
            ulong Ino,
            long Size,
            long LastWriteUtcTicks);

        /// <summary>libc 系统调用封装与 stat 结构布局。</summary>
        private static class UnixSyscalls
        {
            /// <summary>
            /// Errno values that are the same on Linux and macOS. ENOSYS and EOPNOTSUPP differ
            /// between the two and are computed per platform below.
            /// </summary>
            public const int O_RDONLY = 0;
            public const int ENOENT = 2;
            public const int EACCES = 13;
            public const int EEXIST = 17;
            public const int EINVAL = 22;

            /// <summary>
            /// Flags for renameat2 on Linux and renameatx_np on macOS that make the rename fail
            /// with EEXIST when the destination name already exists, instead of replacing it.
            /// </summary>
            public const uint LinuxRenameNoReplace = 1u;
            public const uint DarwinRenameExcl = 4u;

            public const uint Mode0700 = 448u; // octal 0700
            public const uint S_IFMT = 61440u; // octal 0170000
            public const uint S_IFDIR = 16384u;
            public const uint S_IFREG = 32768u;

            /// <summary>Linux statx: AT_EMPTY_PATH（直接对 fd 做 stat）。</summary>
            public const int LinuxAtEmptyPath = 0x1000;

            /// <summary>Linux statx basic mask。</summary>
            public const uint StatxBasicMask = 0x7FF;

            /// <summary>
            /// openat is bound without a mode argument, so here it only opens existing entries. New
            /// directories come from mkdirat and new files from FileStream.
            /// </summary>
            [DllImport("libc", SetLastError = true, EntryPoint = "openat")]
            public static extern int OpenAt(int dirfd, string pathname, int flags);

            /// <summary>
            /// Returns 0 on success. Callers either ignore the result and let the openat that
            /// follows decide, or treat any non-zero result as failure.
            /// </summary>
            [DllImport("libc", SetLastError = true, EntryPoint = "mkdirat")]
            public static extern int MkdirAt(int dirfd, string pathname, uint mode);

            /// <summary>
            /// Plain renameat replaces an existing destination. It is used for the overwriting
            /// replace and for moving a staged file out of its staging directory.
            /// </summary>
            [DllImport("libc", SetLastError = true, EntryPoint = "renameat")]
            public static extern int RenameAt(int olddirfd, string oldpath, int newdirfd, string newpath);

            /// <summary>
            /// renameat2 and renameatx_np may be missing from libc. That shows up as
            /// EntryPointNotFoundException, which makes the no-overwrite publish fall back to
            /// linkat.
            /// </summary>
            [DllImport("libc", SetLastError = true, EntryPoint = "renameat2")]
            public static extern int LinuxRenameAt2(
                int olddirfd,
                string oldpath,
                int newdirfd,
                string newpath,
                uint flags);

            [DllImport("libc", SetLastError = true, EntryPoint = "renameatx_np")]
            public static extern int DarwinRenameAtXNp(
                int olddirfd,
                string oldpath,
                int newdirfd,
                string newpath,
                uint flags);

            /// <summary>
            /// linkat with flags 0 adds a second name for the same inode and fails with EEXIST if
            /// that name is taken. This is what keeps the fallback publish from overwriting an
            /// existing target.
            /// </summary>
            [DllImport("libc", SetLastError = true, EntryPoint = "linkat")]
            public static extern int LinkAt(
                int olddirfd,
                string oldpath,
                int newdirfd,
                string newpath,
                int flags);

            [DllImport("libc", SetLastError = true, EntryPoint = "unlinkat")]
            public static extern int UnlinkAt(int dirfd, string pathname, int flags);

            /// <summary>
            /// Callers close with this every raw fd they own. An fd wrapped in a SafeFileHandle
            /// with ownsHandle is closed by Dispose instead and must not be closed here as well.
            /// </summary>
            [DllImport("libc", SetLastError = true, EntryPoint = "close")]
            public static extern int CloseFd(int fd);

            [DllImport("libc", EntryPoint = "geteuid")]
            public static extern uint GetEuid();

            /// <summary>
            /// Private. Results reach callers only through TryFstatFd and TryStatAtNoFollow, which
            /// turn the raw struct into a UnixFileStatInfo.
            /// </summary>
            [DllImport("libc", SetLastError = true, EntryPoint = "statx")]
            private static extern int LinuxStatxCall(
                int dirfd,
                string pathname,
                int flags,
                uint mask,
                out LinuxStatx buf);

            // Darwin：arm64 用裸符号 fstat / fstatat，x64 用 $INODE64 变体（均为 64 位 inode 的 stat 布局）。
            [DllImport("libc", SetLastError = true, EntryPoint = "fstat")]
            private static extern int DarwinArm64Fstat(int fd, out DarwinStat64 buf);

            [DllImport("libc", SetLastError = true, EntryPoint = "fstat$INODE64")]
            private static extern int DarwinX64Fstat(int fd, out DarwinStat64 buf);

            [DllImport("libc", SetLastError = true, EntryPoint = "fstatat")]
            private static extern int DarwinArm64FstatAt(
                int dirfd,
                string pathname,
                out DarwinStat64 buf,
                int flags);

            [DllImport("libc", SetLastError = true, EntryPoint = "fstatat$INODE64")]
            private static extern int DarwinX64FstatAt(
                int dirfd,
                string pathname,
                out DarwinStat64 buf,
                int flags);

            /// <summary>ENOSYS：Darwin 78 / Linux 38。</summary>
            public static int ENOSYS => OperatingSystem.IsMacOS() ? 78 : 38;

            /// <summary>Darwin <c>EOPNOTSUPP=45</c> vs Linux <c>95</c>。</summary>
            public static int EOPNOTSUPP => OperatingSystem.IsMacOS() ? 45 : 95;

            /// <summary>整套常量必须来自同一平台与架构。</summary>
            public static UnixOpenFlagsSpec CurrentFlags =>
                GetUnixOpenFlagsForPlatform(
                    OperatingSystem.IsMacOS(),
                    RuntimeInformation.ProcessArchitecture);

            /// <summary>
            /// Each flag property rebuilds the whole spec through CurrentFlags, so on every access
            /// all values come from the same OS and architecture pair.
            /// </summary>
            public static int AtFdCwd => CurrentFlags.AtFdCwd;

            public static int O_DIRECTORY => CurrentFlags.O_Directory;

            public static int O_NOFOLLOW => CurrentFlags.O_NoFollow;

            public static int O_NONBLOCK => CurrentFlags.O_NonBlock;

            public static int O_CLOEXEC => CurrentFlags.O_CloExec;

            public static int AT_SYMLINK_NOFOLLOW => CurrentFlags.AtSymlinkNoFollow;

            public static int AT_REMOVEDIR => CurrentFlags.AtRemoveDir;

            /// <summary>fd 级 stat 必须验证 REG 类型位。</summary>
            public static bool IsRegularFileMode(uint mode)
            {
                return (mode & S_IFMT) == S_IFREG;
            }

            /// <summary>目录节点同样必须显式 S_IFDIR 校验。</summary>
            public static bool IsDirectoryMode(uint mode)
            {
                // Same masking as the regular-file test. It confirms that an fd opened as the
                // staging directory really is a directory and not some other object with that
                // name.
                return (mode & S_IFMT) == S_IFDIR;
            }

            /// <summary>将 POSIX timespec（秒 + 纳秒）折算为 .NET UTC tick；溢出时回落到 Unix 纪元。</summary>
            private static long ComputeUtcTicksFromUnixTimespec(long sec, long nsec)
            {
                try
                {
                    // Nanoseconds outside 0 to 999,999,999 are dropped. For example, sec 1 and
                    // nsec 500 give UnixEpoch.Ticks + 10,000,000 + 5. A sec * TicksPerSecond that
                    // overflows throws in the checked block and returns the epoch itself.
                    var ns = nsec is >= 0L and < 1_000_000_000L ? nsec : 0L;
                    return DateTime.UnixEpoch.Ticks + checked(sec * TimeSpan.TicksPerSecond) + ns / 100L;
                }
                catch
                {
                    return DateTime.UnixEpoch.Ticks;
                }
            }

            /// <summary>
            /// 对 fd 做 fstat，返回 mode/dev/ino/owner/nlink/size/mtime 快照。
            /// Darwin 采用 stat64 布局；Linux 采用 statx(AT_EMPTY_PATH)。
            /// </summary>
            public static bool TryFstatFd(int fd, out UnixFileStatInfo info)
            {
                info = default;
                // A negative fd or Windows returns false without any native call. Every Unix other
                // than macOS takes the statx branch.
                if (fd < 0 || OperatingSystem.IsWindows())
                {
                    return false;
                }

                try
                {
                    if (OperatingSystem.IsMacOS())
                    {
                        // macOS chooses the fstat symbol by process architecture. st is declared
                        // in the first branch and reused by the second, so both fill the same
                        // variable.
                        var rc = RuntimeInformation.ProcessArchitecture == Architecture.Arm64
                            ? DarwinArm64Fstat(fd, out var st)
                            : DarwinX64Fstat(fd, out st);
                        if (rc != 0)
                        {
                            return false;
                        }

                        // StDev is read as int and cast to uint, so a negative value such as -1
                        // becomes 4294967295 rather than being sign-extended into the 64-bit Dev.
                        info = new UnixFileStatInfo(
                            st.StMode,
                            st.StUid,
                            st.StNlink,
                            (uint)st.StDev,
                            st.StIno,
                            st.StSize,
                            ComputeUtcTicksFromUnixTimespec(st.StMtimeSec, st.StMtimeNsec));
                        return true;
                    }

                    // On Linux statx runs on the fd itself, with an empty path and AT_EMPTY_PATH.
                    // The device is packed as (major << 32) | minor, so 8:1 gives 34359738369, and
                    // a size above long.MaxValue is capped.
                    if (LinuxStatxCall(fd, string.Empty, LinuxAtEmptyPath, StatxBasicMask, out var statx) != 0)
                    {
                        return false;
                    }

                    info = new UnixFileStatInfo(
                        statx.StxMode,
                        statx.StxUid,
                        statx.StxNlink,
                        ((ulong)statx.StxDevMajor << 32) | statx.StxDevMinor,
                        statx.StxIno,
                        statx.StxSize <= long.MaxValue ? (long)statx.StxSize : long.MaxValue,
                        ComputeUtcTicksFromUnixTimespec(statx.StxMtimeSec, statx.StxMtimeNsec));
                    return true;
                }
                catch
                {
                    // Exceptions, such as a missing libc symbol, become false with a default
                    // snapshot.
                    return false;
                }
            }

            /// <summary>仅 mode/dev/ino 轻量探针。</summary>
            public static bool TryFstatFd(int fd, out uint mode, out ulong dev, out ulong ino)
            {
                // Narrows the full snapshot to mode, dev and ino. On failure all three outputs are
                // zero.
                if (TryFstatFd(fd, out var info))
                {
                    mode = info.Mode;
                    dev = info.Dev;
                    ino = info.Ino;
                    return true;
                }

                mode = 0;
                dev = 0;
                ino = 0;
                return false;
            }

            /// <summary>在已持有 SafeFileHandle 上 fstat（持引用期间取原始 fd）。</summary>
            public static bool TryFstatFd(SafeFileHandle handle, out UnixFileStatInfo info)
            {
                info = default;
                if (handle == null || handle.IsInvalid || handle.IsClosed)
                {
                    return false;
                }

                // DangerousAddRef keeps the handle from being closed while its raw fd is in use.
                // The release in finally runs only if the reference was really taken.
                var addRefLocked = false;
                try
                {
                    handle.DangerousAddRef(ref addRefLocked);
                    // On Unix the handle value is the fd itself, so it is narrowed to int for the
                    // native call.
                    var fd = handle.DangerousGetHandle().ToInt32();
                    return TryFstatFd(fd, out info);
                }
                catch
                {
                    return false;
                }
                finally
                {
                    if (addRefLocked)
                    {
                        handle.DangerousRelease();
                    }
                }
            }

            /// <summary>在已持有 SafeFileHandle 上仅取 mode/dev/ino。</summary>
            public static bool TryFstatFd(SafeFileHandle handle, out uint mode, out ulong dev, out ulong ino)
            {
                if (TryFstatFd(handle, out var info))
                {
                    mode = info.Mode;
                    dev = info.Dev;
                    ino = info.Ino;
                    return true;
                }

                mode = 0;
                dev = 0;
                ino = 0;
                return false;
            }

            /// <summary>fstatat(AT_SYMLINK_NOFOLLOW) 取目录 fd 下名字的 stat；不解引用 symlink。</summary>
            public static bool TryStatAtNoFollow(int dirFd, string name, out UnixFileStatInfo info, out int errno)
            {
                // Does not follow a final symlink, so a link with this name reports its own type
                // and fails the regular-file or directory checks that callers apply.
                info = default;
                errno = 0;
                if (dirFd < 0 || OperatingSystem.IsWindows())
                {
                    return false;
                }

                try
                {
                    if (OperatingSystem.IsMacOS())
                    {
                        var rc = RuntimeInformation.ProcessArchitecture == Architecture.Arm64
                            ? DarwinArm64FstatAt(dirFd, name, out var st, AT_SYMLINK_NOFOLLOW)
                            : DarwinX64FstatAt(dirFd, name, out st, AT_SYMLINK_NOFOLLOW);
                        if (rc != 0)
                        {
                            // errno is read right after the failing call through
                            // GetLastWin32Error, which returns errno here because the import sets
                            // SetLastError. Callers map ENOENT to NotFound and EACCES to
                            // TransientError.
                            errno = Marshal.GetLastWin32Error();
                            return false;
                        }

                        info = new UnixFileStatInfo(
                            st.StMode,
                            st.StUid,
                            st.StNlink,
                            (uint)st.StDev,
                            st.StIno,
                            st.StSize,
                            ComputeUtcTicksFromUnixTimespec(st.StMtimeSec, st.StMtimeNsec));
                        return true;
                    }

                    if (LinuxStatxCall(dirFd, name, AT_SYMLINK_NOFOLLOW, StatxBasicMask, out var statx) != 0)
                    {
                        errno = Marshal.GetLastWin32Error();
                        return false;
                    }

                    info = new UnixFileStatInfo(
                        statx.StxMode,
                        statx.StxUid,
                        statx.StxNlink,
                        ((ulong)statx.StxDevMajor << 32) | statx.StxDevMinor,
                        statx.StxIno,
                        statx.StxSize <= long.MaxValue ? (long)statx.StxSize : long.MaxValue,
                        ComputeUtcTicksFromUnixTimespec(statx.StxMtimeSec, statx.StxMtimeNsec));
                    return true;
                }
                catch
                {
                    // -1 marks an exception rather than a system errno. Callers send it to their
                    // default branch, UnsafeOrInvalidType.
                    errno = -1;
                    return false;
                }
            }

            /// <summary>仅 mode/dev/ino 的 NoFollow 探针。</summary>
            public static bool TryStatAtNoFollow(
                int dirFd,
                string name,
                out uint mode,
                out ulong dev,
                out ulong ino,
                out int errno)
            {
                if (TryStatAtNoFollow(dirFd, name, out var info, out errno))
                {
                    mode = info.Mode;
                    dev = info.Dev;
                    ino = info.Ino;
                    return true;
                }

                mode = 0;
                dev = 0;
                ino = 0;
                return false;
            }

            /// <summary>
            /// The 144-byte explicit layout covers the whole native struct so the call has room to
            /// write. Only the fields read here are declared and the rest stays unused.
            /// GetUnixStatStructAbiProbe reports these offsets.
            /// </summary>
            [StructLayout(LayoutKind.Explicit, Size = 144)]
            public struct DarwinStat64
            {
                [FieldOffset(0)]
                public int StDev;

                [FieldOffset(4)]
                public ushort StMode;

                [FieldOffset(6)]
                public ushort StNlink;

                [FieldOffset(8)]
                public ulong StIno;

                [FieldOffset(16)]
                public uint StUid;

                [FieldOffset(48)]
                public long StMtimeSec;

                [FieldOffset(56)]
                public long StMtimeNsec;

                [FieldOffset(96)]
                public long StSize;
            }

            /// <summary>
            /// A 256-byte buffer for statx with only the needed fields mapped. StxMode is 16 bits
            /// and widens to uint in UnixFileStatInfo, and StxMask is declared but not read.
            /// </summary>
            [StructLayout(LayoutKind.Explicit, Size = 256)]
            public struct LinuxStatx
            {
                [FieldOffset(0)]
                public uint StxMask;

                [FieldOffset(16)]
                public uint StxNlink;

                [FieldOffset(20)]
                public uint StxUid;

                [FieldOffset(28)]
                public ushort StxMode;

                [FieldOffset(32)]
                public ulong StxIno;

                [FieldOffset(40)]
                public ulong StxSize;

                [FieldOffset(112)]
                public long StxMtimeSec;

                [FieldOffset(120)]
                public uint StxMtimeNsec;

                [FieldOffset(136)]
                public uint StxDevMajor;

                [FieldOffset(140)]
                public uint StxDevMinor;
            }
        }

        /// <summary>已验证父目录的固定句柄（Windows 目录句柄或 Unix 目录 fd）。</summary>
        public sealed class VerifiedParentDirPin : IDisposable
        {
            /// <summary>
            /// Owns the directory handle or fd. Dispose closes it, after which UnixDirFd returns -1
            /// and every pinned operation fails on its fd check.
            /// </summary>
            private readonly SafeFileHandle _handle;

            public string VerifiedParentDir { get; }

            /// <summary>
            /// For Windows pins this is the root's final path from the verified chain. For Unix
            /// pins it holds the normalised root path, since no final path is resolved there.
            /// </summary>
            public string VerifiedRootFinalPath { get; }

            public string RootDir { get; }

            internal bool IsUnixDirFd { get; }

            /// <summary>
            /// Returns the raw fd without adding a reference, so the pin must stay undisposed for
            /// as long as the returned number is in use.
            /// </summary>
            internal int UnixDirFd
            {
                get
                {
                    if (!IsUnixDirFd || _handle == null || _handle.IsInvalid || _handle.IsClosed)
                    {
                        return -1;
                    }

                    return _handle.DangerousGetHandle().ToInt32();
                }
            }

            /// <summary>
            /// TryPinVerifiedParentDirectory builds pins after proving the chain. The pin takes
            /// ownership of handle, and isUnixDirFd selects the Unix fd code paths.
            /// </summary>
            internal VerifiedParentDirPin(
                SafeFileHandle handle,
                string parentDir,
                string rootFinalPath,
                string rootDir,
                bool isUnixDirFd = false)
            {
                _handle = handle;
                VerifiedParentDir = parentDir;
                VerifiedRootFinalPath = rootFinalPath;
                RootDir = rootDir;
                IsUnixDirFd = isUnixDirFd;
            }

            public void Dispose()
            {
                _handle?.Dispose();
            }
        }

        /// <summary>
        /// A pure mapping from platform and architecture to flag numbers, public so that tests can
        /// check each combination. On macOS the architecture is ignored; on Linux only O_DIRECTORY
        /// and O_NOFOLLOW depend on whether it is Arm or Arm64.
        /// </summary>
        public static UnixOpenFlagsSpec GetUnixOpenFlagsForPlatform(
            bool isMacOs,
            Architecture arch)
        {
            return new UnixOpenFlagsSpec(
                AtFdCwd: isMacOs ? -2 : -100,
                O_Directory: isMacOs ? 0x100000 : (arch is Architecture.Arm or Architecture.Arm64 ? 0x4000 : 0x10000),
                O_NoFollow: isMacOs ? 0x100 : (arch is Architecture.Arm or Architecture.Arm64 ? 0x8000 : 0x20000),
                O_NonBlock: isMacOs ? 0x0004 : 0x800,
                O_CloExec: isMacOs ? 0x1000000 : 0x80000,
                AtSymlinkNoFollow: isMacOs ? 0x0020 : 0x100,
                AtRemoveDir: isMacOs ? 0x0080 : 0x200);
        }

        /// <summary>锁定手写 stat 结构布局；验收探针，勿在热路径调用。</summary>
        public static UnixStatStructAbiSpec GetUnixStatStructAbiProbe()
        {
            // Reports the Marshal size and field offsets of the private stat structs so that tests
            // can lock them down. With the current attributes LinuxStatxSize is 256 and
            // LinuxStatxModeOffset is 28.
            return new UnixStatStructAbiSpec(
                LinuxStatxSize: Marshal.SizeOf<UnixSyscalls.LinuxStatx>(),
                LinuxStatxModeOffset: Marshal.OffsetOf<UnixSyscalls.LinuxStatx>(nameof(UnixSyscalls.LinuxStatx.StxMode)).ToInt32(),
                LinuxStatxInoOffset: Marshal.OffsetOf<UnixSyscalls.LinuxStatx>(nameof(UnixSyscalls.LinuxStatx.StxIno)).ToInt32(),
                LinuxStatxDevMajorOffset: Marshal.OffsetOf<UnixSyscalls.LinuxStatx>(nameof(UnixSyscalls.LinuxStatx.StxDevMajor)).ToInt32(),
                LinuxStatxDevMinorOffset: Marshal.OffsetOf<UnixSyscalls.LinuxStatx>(nameof(UnixSyscalls.LinuxStatx.StxDevMinor)).ToInt32(),
                DarwinStat64Size: Marshal.SizeOf<UnixSyscalls.DarwinStat64>(),
                DarwinStat64DevOffset: Marshal.OffsetOf<UnixSyscalls.DarwinStat64>(nameof(UnixSyscalls.DarwinStat64.StDev)).ToInt32(),
                DarwinStat64ModeOffset: Marshal.OffsetOf<UnixSyscalls.DarwinStat64>(nameof(UnixSyscalls.DarwinStat64.StMode)).ToInt32(),
                DarwinStat64InoOffset: Marshal.OffsetOf<UnixSyscalls.DarwinStat64>(nameof(UnixSyscalls.DarwinStat64.StIno)).ToInt32());
        }

        /// <summary>nlink/uid/size/mtime 布局锁定探针。</summary>
        public static UnixExtendedStatStructAbiSpec GetUnixExtendedStatStructAbiProbe()
        {
            // Same probe for the extended fields. The values follow directly from the FieldOffset
            // attributes, for example 96 for DarwinStat64SizeOffset and 16 for
            // LinuxStatxNlinkOffset.
            return new UnixExtendedStatStructAbiSpec(
                LinuxStatxNlinkOffset: Marshal.OffsetOf<UnixSyscalls.LinuxStatx>(nameof(UnixSyscalls.LinuxStatx.StxNlink)).ToInt32(),
                LinuxStatxUidOffset: Marshal.OffsetOf<UnixSyscalls.LinuxStatx>(nameof(UnixSyscalls.LinuxStatx.StxUid)).ToInt32(),
                LinuxStatxSizeOffset: Marshal.OffsetOf<UnixSyscalls.LinuxStatx>(nameof(UnixSyscalls.LinuxStatx.StxSize)).ToInt32(),
                LinuxStatxMtimeSecOffset: Marshal.OffsetOf<UnixSyscalls.LinuxStatx>(nameof(UnixSyscalls.LinuxStatx.StxMtimeSec)).ToInt32(),
                LinuxStatxMtimeNsecOffset: Marshal.OffsetOf<UnixSyscalls.LinuxStatx>(nameof(UnixSyscalls.LinuxStatx.StxMtimeNsec)).ToInt32(),
                DarwinStat64NlinkOffset: Marshal.OffsetOf<UnixSyscalls.DarwinStat64>(nameof(UnixSyscalls.DarwinStat64.StNlink)).ToInt32(),
                DarwinStat64UidOffset: Marshal.OffsetOf<UnixSyscalls.DarwinStat64>(nameof(UnixSyscalls.DarwinStat64.StUid)).ToInt32(),
                DarwinStat64MtimeSecOffset: Marshal.OffsetOf<UnixSyscalls.DarwinStat64>(nameof(UnixSyscalls.DarwinStat64.StMtimeSec)).ToInt32(),
                DarwinStat64MtimeNsecOffset: Marshal.OffsetOf<UnixSyscalls.DarwinStat64>(nameof(UnixSyscalls.DarwinStat64.StMtimeNsec)).ToInt32(),
                DarwinStat64SizeOffset: Marshal.OffsetOf<UnixSyscalls.DarwinStat64>(nameof(UnixSyscalls.DarwinStat64.StSize)).ToInt32());
        }

        /// <summary>当前进程的有效 uid；Windows 上返回 0。</summary>
        public static uint GetUnixEffectiveUid()
        {
            // geteuid is called only off Windows. On Windows 0 is returned without any native
            // call.
            if (!OperatingSystem.IsWindows())
            {
                return UnixSyscalls.GetEuid();
            }

            return 0;
        }

        /// <summary>单一路径分量：非空、非 . / ..、不含分隔符与 NUL。</summary>
        private static bool IsSingleSafeFileName(string name)
        {
            // Accepts exactly one path component. "a.bin" and "..." pass; "", ".", "..", "a/b",
            // "a\b" and names containing NUL fail. Both separators are rejected on every OS.
            return !string.IsNullOrEmpty(name)
                   && name != "."
                   && name != ".."
                   && name.IndexOf('/') < 0
                   && name.IndexOf('\\') < 0
                   && name.IndexOf('\0') < 0;
        }

        /// <summary>
        /// Walks the Windows chain from the anchor, or from just below the drive root, through the
        /// root down to targetDir. Each level is opened with a no-follow handle, and its final path
        /// must lie under the previous level's, so no level can redirect elsewhere. Returns the
        /// root's and the leaf's final paths. When pinLeafNoDeleteShare is set, the leaf handle
        /// stays open without delete sharing and the caller owns it.
        /// </summary>
        private static bool TryWalkAndVerifyWin32DirectoryChain(
            string? trustedAnchorDir,
            string fullRoot,
            string targetDir,
            bool pinLeafNoDeleteShare,
            out SafeFileHandle? leafHandle,
            out string finalRoot,
            out string finalLeaf)
        {
            leafHandle = null;
            finalRoot = string.Empty;
            finalLeaf = string.Empty;
            if (!OperatingSystem.IsWindows())
            {
                return false;
            }

            try
            {
                // The string-level chain check runs first. canonAnchor below is then chosen by the
                // same rule: only if the root equals the anchor or lies inside it.
                if (!IsTrustedRootChainSafe(fullRoot, trustedAnchorDir))
                {
                    return false;
                }

                string? canonAnchor = null;
                if (!string.IsNullOrWhiteSpace(trustedAnchorDir))
                {
                    var candidate =
                        Path.GetFullPath(trustedAnchorDir).TrimEnd(Path.DirectorySeparatorChar,
                            Path.AltDirectorySeparatorChar);
                    if (string.Equals(fullRoot, candidate, StringComparison.OrdinalIgnoreCase)
                        || fullRoot.StartsWith(
                            candidate + Path.DirectorySeparatorChar,
                            StringComparison.OrdinalIgnoreCase))
                    {
                        canonAnchor = candidate;
                    }
                }

                var chain = new List<string>();
                if (canonAnchor != null)
                {
                    chain.Add(canonAnchor);
                    if (!string.Equals(fullRoot, canonAnchor, StringComparison.OrdinalIgnoreCase))
                    {
                        var rel = Path.GetRelativePath(canonAnchor, fullRoot)
                            .Split(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar },
                                StringSplitOptions.RemoveEmptyEntries);
                        var curPath = canonAnchor;
                        foreach (var seg in rel)
                        {
                            if (!IsSingleSafeFileName(seg))
                            {
                                return false;
                            }

                            curPath = Path.Combine(curPath, seg);
                            chain.Add(curPath);
                        }
                    }
                }
                else
                {
                    var systemRoot = Path.GetPathRoot(fullRoot);
                    if (string.IsNullOrEmpty(systemRoot))
                    {
                        return false;
                    }

                    var rel = Path.GetRelativePath(systemRoot, fullRoot)
                        .Split(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar },
                            StringSplitOptions.RemoveEmptyEntries);
                    var curPath = systemRoot.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) +
                                  Path.DirectorySeparatorChar;
                    foreach (var seg in rel)
                    {
                        if (!IsSingleSafeFileName(seg))
                        {
                            return false;
                        }

                        curPath = Path.Combine(curPath, seg);
                        chain.Add(curPath);
                    }

                    if (chain.Count == 0)
                    {
                        chain.Add(fullRoot);
                    }
                }

                // The root's index is recorded before the target tail is appended, so the loop
                // knows when to capture finalRoot.
                var rootChainIdx = chain.Count - 1;
                // A target that is not the root and does not lie under it by the separator-aware
                // prefix fails before any handle is opened.
                if (!string.Equals(targetDir, fullRoot, StringComparison.OrdinalIgnoreCase))
                {
                    if (!targetDir.StartsWith(fullRoot + Path.DirectorySeparatorChar,
                            StringComparison.OrdinalIgnoreCase))
                    {
                        return false;
                    }

                    var tail = Path.GetRelativePath(fullRoot, targetDir)
                        .Split(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar },
                            StringSplitOptions.RemoveEmptyEntries);
                    var curPath = fullRoot;
                    foreach (var seg in tail)
                    {
                        if (!IsSingleSafeFileName(seg))
                        {
                            return false;
                        }

                        curPath = Path.Combine(curPath, seg);
                        chain.Add(curPath);
                    }
                }

                string? canonPrev = null;

                for (var i = 0; i < chain.Count; i++)
                {
                    var isLeaf = i == chain.Count - 1;
                    // 链上目录放宽共享；需要 pin 的叶子不共享删除。
                    var share = isLeaf && pinLeafNoDeleteShare
                        ? FileShareRead | FileShareWrite
                        : FileShareRead | FileShareWrite | FileShareDelete;
                    if (!TryGetWin32HandleFinalPath(chain[i], isDirectory: true, share, out var h, out var fp, out var rp))
                    {
                        return false;
                    }

                    if (rp)
                    {
                        h?.Dispose();
                        return false;
                    }

                    // Each final path must start with the previous level's final path plus a
                    // separator. A level that resolves elsewhere, for example through a redirected
                    // or renamed directory, breaks the chain.
                    if (canonPrev != null)
                    {
                        if (!fp.StartsWith(canonPrev + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                        {
                            h?.Dispose();
                            return false;
                        }
                    }

                    if (i == rootChainIdx)
                    {
                        finalRoot = fp;
                    }

                    canonPrev = fp;

                    // The leaf must also resolve to the root's final path or below it. Only the
                    // leaf handle can survive the loop, and only when pinning was asked for; every
                    // other handle is disposed in the same pass.
                    if (isLeaf)
                    {
                        if (string.IsNullOrEmpty(finalRoot) ||
                            (!string.Equals(fp, finalRoot, StringComparison.OrdinalIgnoreCase) &&
                             !fp.StartsWith(finalRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)))
                        {
                            h?.Dispose();
                            return false;
                        }

                        finalLeaf = fp;
                        if (pinLeafNoDeleteShare)
                        {
                            leafHandle = h;
                        }
                        else
                        {
                            h?.Dispose();
                        }
                    }
                    else
                    {
                        h?.Dispose();
                    }
                }

                // Both final paths must have been captured. When targetDir equals the root, the
                // root and the leaf are the same chain entry.
                return !string.IsNullOrEmpty(finalRoot) && !string.IsNullOrEmpty(finalLeaf);
            }
            catch
            {
                // If an exception comes after the leaf handle was kept, that handle is disposed,
                // so a false result never hands out a handle.
                leafHandle?.Dispose();
                leafHandle = null;
                finalRoot = string.Empty;
                finalLeaf = string.Empty;
                return false;
            }
        }

        /// <summary>
        /// Unix：从信任锚（或 "/"）起以 O_NOFOLLOW|O_DIRECTORY 打开目录 fd，再用相对 openat 逐级下降；
        /// 可选 createMissingUnderRoot 时在 fd 上 mkdirat(0700)。
        /// </summary>
        private static bool TryOpenUnixNoFollowDirFdChain(
            string fullRoot,
            string fullTargetDir,
            bool createMissingUnderRoot,
            out int openedDirFd,
            string? trustedAnchorDir = null)
        {
            // Returns in openedDirFd an fd that the caller must close. Each intermediate fd is
            // closed as soon as the next level is open, so at most two are held at once.
            openedDirFd = -1;
            if (OperatingSystem.IsWindows())
            {
                return false;
            }

            if (string.IsNullOrWhiteSpace(fullRoot) || string.IsNullOrWhiteSpace(fullTargetDir))
            {
                return false;
            }

            var cur = -1;
            try
            {
                // O_NOFOLLOW makes openat fail on a final symlink, and O_DIRECTORY makes it fail
                // on a non-directory, so each step has to be a real directory under the previous
                // fd. O_CLOEXEC keeps the fds out of child processes.
                var openDirFlags = UnixSyscalls.O_RDONLY | UnixSyscalls.O_DIRECTORY | UnixSyscalls.O_CLOEXEC;
                var openDirNoFollow = openDirFlags | UnixSyscalls.O_NOFOLLOW;
                var comparison = OperatingSystem.IsMacOS()
                    ? StringComparison.OrdinalIgnoreCase
                    : StringComparison.Ordinal;

                string[] segments;
                string? anchor = null;
                if (!string.IsNullOrWhiteSpace(trustedAnchorDir))
                {
                    var candidate = Path.GetFullPath(trustedAnchorDir).TrimEnd(
                        Path.DirectorySeparatorChar,
                        Path.AltDirectorySeparatorChar);
                    if (string.Equals(fullRoot, candidate, comparison)
                        || fullRoot.StartsWith(candidate + "/", comparison))
                    {
                        anchor = candidate;
                    }
                }
                // With an anchor, the anchor is opened by absolute path and the walk continues
                // with the segments relative to it. Anchor /home/u and root /home/u/cache/app give
                // the segments [cache, app].
                if (anchor != null)
                {
                    cur = UnixSyscalls.OpenAt(UnixSyscalls.AtFdCwd, anchor, openDirNoFollow);
                    if (cur < 0)
                    {
                        return false;
                    }

                    segments = string.Equals(fullRoot, anchor, comparison)
                        ? Array.Empty<string>()
                        : Path.GetRelativePath(anchor, fullRoot).Split(
                            '/',
                            StringSplitOptions.RemoveEmptyEntries);
                }
                else
                {
                    // Without an anchor the walk starts at / and descends through every segment of
                    // the root path. / itself is opened without O_NOFOLLOW.
                    cur = UnixSyscalls.OpenAt(UnixSyscalls.AtFdCwd, "/", openDirFlags);
                    if (cur < 0)
                    {
                        return false;
                    }

                    segments = fullRoot.Split(
                        '/',
                        StringSplitOptions.RemoveEmptyEntries);
                }
                for (var i = 0; i < segments.Length; i++)
                {
                    var seg = segments[i];
                    if (!IsSingleSafeFileName(seg))
                    {
                        UnixSyscalls.CloseFd(cur);
                        return false;
                    }

                    // Opening each segment relative to cur means a checked component cannot be
                    // swapped for a link before it is used. Creation is tried only for the last
                    // root segment, so a missing higher level makes the walk fail.
                    var next = UnixSyscalls.OpenAt(cur, seg, openDirNoFollow);
                    if (next < 0 && createMissingUnderRoot && i == segments.Length - 1)
                    {
                        // mkdirat's result is ignored. If another process created the directory
                        // first, the reopen still succeeds; if some other kind of entry is there,
                        // the O_NOFOLLOW and O_DIRECTORY reopen fails.
                        _ = UnixSyscalls.MkdirAt(cur, seg, UnixSyscalls.Mode0700);
                        next = UnixSyscalls.OpenAt(cur, seg, openDirNoFollow);
                    }

                    // The previous fd is closed before next is checked, so a failed step leaves no
                    // fd open.
                    UnixSyscalls.CloseFd(cur);
                    cur = next;
                    if (cur < 0)
                    {
                        return false;
                    }
                }

                // Below the root, every missing segment on the way to the target may be created
                // with mode 0700 when creation is allowed.
                if (!string.Equals(fullTargetDir, fullRoot, comparison))
                {
                    var tail = Path.GetRelativePath(fullRoot, fullTargetDir).Split('/',
                        StringSplitOptions.RemoveEmptyEntries);
                    foreach (var seg in tail)
                    {
                        if (!IsSingleSafeFileName(seg))
                        {
                            UnixSyscalls.CloseFd(cur);
                            return false;
                        }

                        var next = UnixSyscalls.OpenAt(cur, seg, openDirNoFollow);
                        if (next < 0 && createMissingUnderRoot)
                        {
                            _ = UnixSyscalls.MkdirAt(cur, seg, UnixSyscalls.Mode0700);
                            next = UnixSyscalls.OpenAt(cur, seg, openDirNoFollow);
                        }

                        UnixSyscalls.CloseFd(cur);
                        cur = next;
                        if (cur < 0)
                        {
                            return false;
                        }
                    }
                }

                // Ownership of the final fd passes to the caller; the closes above leave exactly
                // this one open.
                openedDirFd = cur;
                return true;
            }
            catch
            {
                // Cleanup after an exception closes the fd being held, and swallows any error from
                // close so the method still returns false.
                if (cur >= 0)
                {
                    try
                    {
                        UnixSyscalls.CloseFd(cur);
                    }
                    catch
                    {
                    }
                }

                openedDirFd = -1;
                return false;
            }
        }

        /// <summary>
        /// 父链逐级证明后 pin 住目标文件的父目录：Windows 持不共享删除的目录句柄，Unix 持 O_NOFOLLOW 打开的目录 fd。
        /// </summary>
        public static VerifiedParentDirPin? TryPinVerifiedParentDirectory(
            string rootDir,
            string targetFilePath,
            string? trustedAnchorDir = null)
        {
            // Returns null on any failure. A non-null pin must be disposed by the caller, which
            // closes the pinned handle or fd.
            if (string.IsNullOrWhiteSpace(rootDir) || string.IsNullOrWhiteSpace(targetFilePath))
            {
                return null;
            }

            try
            {
                var rootFull = Path.GetFullPath(rootDir)
                    .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                var targetFull = Path.GetFullPath(targetFilePath)
                    .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

                // The target must lie strictly inside the root, and its parent must already exist.
                // This method never creates directories.
                if (!IsSafePathStrictlyWithinRoot(rootFull, targetFull))
                {
                    return null;
                }

                var parentDir = Path.GetDirectoryName(targetFull)
                    ?.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                if (string.IsNullOrEmpty(parentDir) || !Directory.Exists(parentDir))
                {
                    return null;
                }

                if (OperatingSystem.IsWindows())
                {
                    // Windows pins the parent by keeping its chain-verified handle without delete
                    // sharing. winRoot becomes VerifiedRootFinalPath, which
                    // TryOpenVerifiedWin32ReadHandle later compares leaf final paths against.
                    if (!TryWalkAndVerifyWin32DirectoryChain(
                            trustedAnchorDir,
                            rootFull,
                            parentDir,
                            pinLeafNoDeleteShare: true,
                            out var leafPinHandle,
                            out var winRoot,
                            out _))
                    {
                        return null;
                    }

                    return new VerifiedParentDirPin(leafPinHandle, parentDir, winRoot, rootFull);
                }
                else
                {
                    // Unix runs the path-level checks first, then walks the chain again with
                    // openat, so the kept fd refers to the directory actually reached without
                    // following links.
                    if (!IsTrustedRootChainSafe(rootFull, trustedAnchorDir)
                        || !VerifyDirectoryHandleWithinRoot(rootFull, parentDir))
                    {
                        return null;
                    }

                    if (!TryOpenUnixNoFollowDirFdChain(
                            rootFull,
                            parentDir,
                            createMissingUnderRoot: false,
                            out var pinFd,
                            trustedAnchorDir))
                    {
                        return null;
                    }

                    // The fd is wrapped with ownsHandle set to true, so disposing the pin closes
                    // it.
                    return new VerifiedParentDirPin(
                        new SafeFileHandle(new IntPtr(pinFd), ownsHandle: true),
                        parentDir,
                        rootFull,
                        rootFull,
                        isUnixDirFd: true);
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Unix：在已验证父 fd 下创建 fresh staging 子目录，于其中写 tmp 文件并以 (dev, ino) 复核身份，
        /// 最后 renameat 到父目录下同名 tmp；staging 目录在结束时清除。
        /// </summary>
        [UnsupportedOSPlatform("windows")]
        private static bool TryCreateUnixStagedTempFileUnderPinnedParent(
            VerifiedParentDirPin pin,
            string tmpFileName,
            byte[] bytes,
            bool flushToDisk)
        {
            // Needs a live pin fd. Everything below runs relative to that fd or to the staging
            // directory fd.
            var dirFd = pin.UnixDirFd;
            if (dirFd < 0)
            {
                return false;
            }

            var euid = UnixSyscalls.GetEuid();
            // A fresh name made of the fixed prefix and a 32-hex-digit GUID, created with mkdirat
            // and mode 0700. If the name already exists, mkdirat fails and nothing is written.
            var stagingDirName = $"{UnixStagingDirPrefix}{Guid.NewGuid():N}";
            if (UnixSyscalls.MkdirAt(dirFd, stagingDirName, UnixSyscalls.Mode0700) != 0)
            {
                return false;
            }

            var stagingFd = -1;
            try
            {
                stagingFd = UnixSyscalls.OpenAt(
                    dirFd,
                    stagingDirName,
                    UnixSyscalls.O_RDONLY | UnixSyscalls.O_DIRECTORY | UnixSyscalls.O_NOFOLLOW | UnixSyscalls.O_CLOEXEC);
                if (stagingFd < 0)
                {
                    return false;
                }

                // The opened staging directory must be a directory owned by the effective uid,
                // with permission bits exactly 0700 (0x1C0 after masking with 0x1FF); otherwise
                // the attempt is abandoned and the finally removes it.
                if (!UnixSyscalls.TryFstatFd(stagingFd, out var stagingDirInfo)
                    || !UnixSyscalls.IsDirectoryMode(stagingDirInfo.Mode)
                    || stagingDirInfo.Uid != euid
                    || (stagingDirInfo.Mode & 0x1FF) != 0x1C0)
                {
                    return false;
                }

                // FileStream creates the file by path through the staging directory. CreateNew
                // fails if the name exists, and UnixCreateMode gives the file owner read and write
                // only.
                var tmpPath = Path.Combine(pin.VerifiedParentDir, stagingDirName, tmpFileName);
                FileStreamOptions options = new()
                {
                    Mode = FileMode.CreateNew,
                    Access = FileAccess.ReadWrite,
                    Share = FileShare.None,
                    UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite
                };

                UnixFileStatInfo tmpPostInfo;
                // The new file must be a regular file owned by euid, with one link and size 0.
                // This snapshot's dev and ino become the identity that every later check compares
                // against.
                using (var fs = new FileStream(tmpPath, options))
                {
                    // CreateNew 后重新 open staging 目录，核对 (dev, ino) 与 mkdirat 出来的目录一致。
                    if (!UnixSyscalls.TryFstatFd(fs.SafeFileHandle, out tmpPostInfo)
                        || !UnixSyscalls.IsRegularFileMode(tmpPostInfo.Mode)
                        || tmpPostInfo.Uid != euid
                        || tmpPostInfo.Nlink != 1
                        || tmpPostInfo.Size != 0)
                    {
                        return false;
                    }

                    // Reopening the staging name without following links and comparing dev and ino
                    // with the mkdirat result confirms that the path FileStream used still names
                    // the same directory.
                    var reopenedStagingFd = UnixSyscalls.OpenAt(
                        dirFd,
                        stagingDirName,
                        UnixSyscalls.O_RDONLY | UnixSyscalls.O_DIRECTORY | UnixSyscalls.O_NOFOLLOW | UnixSyscalls.O_CLOEXEC);
                    if (reopenedStagingFd < 0)
                    {
                        return false;
                    }

                    bool stagingIdentityMatched;
                    try
                    {
                        stagingIdentityMatched = UnixSyscalls.TryFstatFd(reopenedStagingFd, out var reopenedInfo)
                            && UnixSyscalls.IsDirectoryMode(reopenedInfo.Mode)
                            && reopenedInfo.Uid == euid
                            && (reopenedInfo.Mode & 0x1FF) == 0x1C0
                            && reopenedInfo.Dev == stagingDirInfo.Dev
                            && reopenedInfo.Ino == stagingDirInfo.Ino;
                    }
                    finally
                    {
                        UnixSyscalls.CloseFd(reopenedStagingFd);
                    }

                    if (!stagingIdentityMatched)
                    {
                        return false;
                    }

                    // The tmp name is reopened relative to the staging fd with O_NOFOLLOW and
                    // O_NONBLOCK. Matching dev and ino with the FileStream handle shows the name
                    // refers to the file being written.
                    var reopenedTmpFd = UnixSyscalls.OpenAt(
                        stagingFd,
                        tmpFileName,
                        UnixSyscalls.O_RDONLY | UnixSyscalls.O_NOFOLLOW | UnixSyscalls.O_NONBLOCK | UnixSyscalls.O_CLOEXEC);
                    if (reopenedTmpFd < 0)
                    {
                        return false;
                    }

                    bool tmpIdentityMatched;
                    try
                    {
                        tmpIdentityMatched = UnixSyscalls.TryFstatFd(reopenedTmpFd, out var reopenedInfo)
                            && UnixSyscalls.IsRegularFileMode(reopenedInfo.Mode)
                            && reopenedInfo.Uid == euid
                            && reopenedInfo.Nlink == 1
                            && reopenedInfo.Dev == tmpPostInfo.Dev
                            && reopenedInfo.Ino == tmpPostInfo.Ino;
                    }
                    finally
                    {
                        UnixSyscalls.CloseFd(reopenedTmpFd);
                    }

                    if (!tmpIdentityMatched)
                    {
                        return false;
                    }

                    // Bytes are written only after both identity checks. When flushToDisk is true,
                    // Flush also pushes the data to disk.
                    fs.Write(bytes, 0, bytes.Length);
                    fs.Flush(flushToDisk);
                }

                // After the stream is closed the tmp file is checked once more, now requiring its
                // size to equal bytes.Length, so 1024 bytes written must read back as size 1024.
                var finalTmpFd = UnixSyscalls.OpenAt(
                    stagingFd,
                    tmpFileName,
                    UnixSyscalls.O_RDONLY | UnixSyscalls.O_NOFOLLOW | UnixSyscalls.O_NONBLOCK | UnixSyscalls.O_CLOEXEC);
                if (finalTmpFd < 0)
                {
                    return false;
                }

                try
                {
                    if (!UnixSyscalls.TryFstatFd(finalTmpFd, out var finalInfo)
                        || !UnixSyscalls.IsRegularFileMode(finalInfo.Mode)
                        || finalInfo.Uid != euid
                        || finalInfo.Nlink != 1
                        || finalInfo.Dev != tmpPostInfo.Dev
                        || finalInfo.Ino != tmpPostInfo.Ino
                        || finalInfo.Size != bytes.Length)
                    {
                        return false;
                    }
                }
                finally
                {
                    UnixSyscalls.CloseFd(finalTmpFd);
                }

                // 身份已钉死，将 tmp 从 staging 目录移到父目录下同名。
                return UnixSyscalls.RenameAt(stagingFd, tmpFileName, dirFd, tmpFileName) == 0;
            }
            finally
            {
                // Cleanup always runs. Unlinking tmp inside staging removes it when the rename did
                // not happen; after a rename the name is gone and the call simply fails. Then the
                // staging directory is removed with AT_REMOVEDIR, and any error is swallowed.
                if (stagingFd >= 0)
                {
                    try
                    {
                        UnixSyscalls.UnlinkAt(stagingFd, tmpFileName, 0);
                    }
                    catch
                    {
                    }

                    try
                    {
                        UnixSyscalls.CloseFd(stagingFd);
                    }
                    catch
                    {
                    }
                }

                try
                {
                    UnixSyscalls.UnlinkAt(dirFd, stagingDirName, UnixSyscalls.AT_REMOVEDIR);
                }
                catch
                {
                }
            }
        }

        /// <summary>在已 pin 的父目录下新建 tmp 文件并写入字节（Unix 经 staging 子目录）。</summary>
        public static bool TryCreateTempFileUnderPinnedParent(
            VerifiedParentDirPin pin,
            string tmpFileName,
            byte[] bytes,
            bool flushToDisk = false)
        {
            // tmpFileName must be a single component, so it cannot name anything outside the
            // pinned parent.
            if (pin == null || !IsSingleSafeFileName(tmpFileName))
            {
                return false;
            }

            try
            {
                // Unix pins use the staging route. Other pins create the file by path under
                // VerifiedParentDir: CreateNew refuses an existing name, and FileShare.None keeps
                // other openers out during the write.
                if (pin.IsUnixDirFd && !OperatingSystem.IsWindows())
                {
                    return TryCreateUnixStagedTempFileUnderPinnedParent(pin, tmpFileName, bytes, flushToDisk);
                }

                var p = Path.Combine(pin.VerifiedParentDir, tmpFileName);
                using var fs = new FileStream(p, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                fs.Write(bytes, 0, bytes.Length);
                fs.Flush(flushToDisk);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// 在已 pin 的父目录下以 tmp 替换目标（允许覆盖）：Unix 用 renameat，Windows 用 File.Move(overwrite: true)。
        /// </summary>
        public static bool TryAtomicReplaceUnderPinnedParent(
            VerifiedParentDirPin pin,
            string tmpFileName,
            string targetFileName)
        {
            // Both names must be single components. Any exception gives false, and no cleanup of
            // tmp is done here.
            if (pin == null || !IsSingleSafeFileName(tmpFileName) || !IsSingleSafeFileName(targetFileName))
            {
                return false;
            }

            try
            {
                if (pin.IsUnixDirFd)
                {
                    var dirFd = pin.UnixDirFd;
                    if (dirFd < 0)
                    {
                        return false;
                    }

                    // Unix: tmp must be a regular file in the pinned directory, looked up without
                    // following links.
                    if (!UnixSyscalls.TryStatAtNoFollow(dirFd, tmpFileName, out var tmpStat, out _)
                        || !UnixSyscalls.IsRegularFileMode(tmpStat.Mode))
                    {
                        return false;
                    }

                    // An existing target must also be a regular file. A failed stat lets the move
                    // go ahead only with ENOENT, meaning no target; any other errno aborts.
                    if (UnixSyscalls.TryStatAtNoFollow(dirFd, targetFileName, out var targetStat, out var targetErrno))
                    {
                        if (!UnixSyscalls.IsRegularFileMode(targetStat.Mode))
                        {
                            return false;
                        }
                    }
                    else if (targetErrno != UnixSyscalls.ENOENT)
                    {
                        return false;
                    }

                    // renameat within one directory fd replaces the target in a single step, so
                    // readers see either the old file or the new one.
                    return UnixSyscalls.RenameAt(dirFd, tmpFileName, dirFd, targetFileName) == 0;
                }

                // Windows: both paths are verified again under RootDir, with tmp required to exist
                // and target allowed to be absent, before File.Move with overwrite replaces it.
                var pathTmp = Path.Combine(pin.VerifiedParentDir, tmpFileName);
                var pathTarget = Path.Combine(pin.VerifiedParentDir, targetFileName);
                if (!VerifyTargetFilePathSafeForWriteOrDelete(pin.RootDir, pathTarget, mustExist: false)
                    || !VerifyTargetFilePathSafeForWriteOrDelete(pin.RootDir, pathTmp, mustExist: true))
                {
                    return false;
                }

                File.Move(pathTmp, pathTarget, overwrite: true);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// 无覆盖首发：Unix 先试 renameat2(RENAME_NOREPLACE) / renameatx_np(RENAME_EXCL)，
        /// 内核不支持时回落 linkat + unlinkat；Windows 用 File.Move(overwrite: false)。
        /// </summary>
        /// <param name="targetAlreadyExists">目标已存在导致未发布时置 true。</param>
        public static bool TryPublishNewFileNoOverwriteUnderPinnedParent(
            VerifiedParentDirPin pin,
            string tmpFileName,
            string targetFileName,
            out bool targetAlreadyExists)
        {
            // targetAlreadyExists is cleared first and set only when a taken target name is the
            // reason for failure.
            targetAlreadyExists = false;
            if (pin == null || !IsSingleSafeFileName(tmpFileName) || !IsSingleSafeFileName(targetFileName))
            {
                return false;
            }

            try
            {
                if (pin.IsUnixDirFd)
                {
                    var dirFd = pin.UnixDirFd;
                    if (dirFd < 0)
                    {
                        return false;
                    }

                    // tmp must be a regular file found without following links before any rename
                    // is tried.
                    if (!UnixSyscalls.TryStatAtNoFollow(dirFd, tmpFileName, out var tmpStat, out _)
                        || !UnixSyscalls.IsRegularFileMode(tmpStat.Mode))
                    {
                        return false;
                    }

                    try
                    {
                        // Tries the kernel's no-replace rename first. rc 0 means the file is
                        // published under targetFileName.
                        var rc = OperatingSystem.IsMacOS()
                            ? UnixSyscalls.DarwinRenameAtXNp(dirFd, tmpFileName, dirFd, targetFileName, UnixSyscalls.DarwinRenameExcl)
                            : UnixSyscalls.LinuxRenameAt2(dirFd, tmpFileName, dirFd, targetFileName, UnixSyscalls.LinuxRenameNoReplace);
                        if (rc == 0)
                        {
                            return true;
                        }

                        // EEXIST means the target is already there. The flag is set and tmp is
                        // removed, so the caller keeps the existing file and no stray tmp remains.
                        var errno = Marshal.GetLastWin32Error();
                        if (errno == UnixSyscalls.EEXIST)
                        {
                            targetAlreadyExists = true;
                            _ = UnixSyscalls.UnlinkAt(dirFd, tmpFileName, 0);
                            return false;
                        }

                        // 仅「不支持」类 errno 回落到 link+unlink，其余失败直接放弃。
                        if (errno != UnixSyscalls.ENOSYS
                            && errno != UnixSyscalls.EINVAL
                            && errno != UnixSyscalls.EOPNOTSUPP)
                        {
                            // Errors other than those listed are final: tmp is removed and false
                            // is returned without trying the fallback.
                            _ = UnixSyscalls.UnlinkAt(dirFd, tmpFileName, 0);
                            return false;
                        }
                    }
                    catch (EntryPointNotFoundException)
                    {
                        // libc 无该符号：回落 link+unlink。
                    }

                    // Fallback: linkat gives the target name to tmp's inode and fails with EEXIST
                    // if that name is taken. On success the tmp name is unlinked so that only one
                    // name remains.
                    if (UnixSyscalls.LinkAt(dirFd, tmpFileName, dirFd, targetFileName, 0) == 0)
                    {
                        _ = UnixSyscalls.UnlinkAt(dirFd, tmpFileName, 0);
                        return true;
                    }

                    // tmp is unlinked on every fallback failure. targetAlreadyExists separates a
                    // taken name from other errors.
                    if (Marshal.GetLastWin32Error() == UnixSyscalls.EEXIST)
                    {
                        targetAlreadyExists = true;
                    }

                    _ = UnixSyscalls.UnlinkAt(dirFd, tmpFileName, 0);
                    return false;
                }

                // Windows: tmp must verify as an existing file. A target that is already present
                // is reported through targetAlreadyExists without any move.
                var tmpPath = Path.Combine(pin.VerifiedParentDir, tmpFileName);
                var pathNow = Path.Combine(pin.VerifiedParentDir, targetFileName);
                if (!VerifyTargetFilePathSafeForWriteOrDelete(pin.RootDir, tmpPath, mustExist: true))
                {
                    return false;
                }

                if (File.Exists(pathNow))
                {
                    targetAlreadyExists = true;
                    return false;
                }

                if (!VerifyTargetFilePathSafeForWriteOrDelete(pin.RootDir, pathNow, mustExist: false))
                {
                    return false;
                }

                // Move without overwrite. If another writer creates the target between the checks
                // and the move, the IOException filter finds the file and sets
                // targetAlreadyExists. tmp is left in place on these Windows failure paths.
                try
                {
                    File.Move(tmpPath, pathNow, overwrite: false);
                    return true;
                }
                catch (IOException) when (File.Exists(pathNow))
                {
                    targetAlreadyExists = true;
                    return false;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>父目录固定句柄下删除常规文件（Unix 经 dirfd unlinkat，Windows 经路径复核后删除）。</summary>
        public static bool TryUnlinkUnderPinnedParent(
            VerifiedParentDirPin pin,
            string fileName)
        {
            // fileName must be a single component. Any exception gives false.
            if (pin == null || !IsSingleSafeFileName(fileName))
            {
                return false;
            }

            try
            {
                if (pin.IsUnixDirFd)
                {
                    var dirFd = pin.UnixDirFd;
                    if (dirFd < 0)
                    {
                        return false;
                    }

                    // Only a regular file found without following links is removed, so a symlink,
                    // directory or other object with that name is left alone.
                    if (!UnixSyscalls.TryStatAtNoFollow(dirFd, fileName, out var stInfo, out _)
                        || !UnixSyscalls.IsRegularFileMode(stInfo.Mode))
                    {
                        return false;
                    }

                    return UnixSyscalls.UnlinkAt(dirFd, fileName, 0) == 0;
                }

                // Windows verifies the path again under RootDir, with mustExist set, right before
                // File.Delete.
                var p = Path.Combine(pin.VerifiedParentDir, fileName);
                if (!VerifyTargetFilePathSafeForWriteOrDelete(pin.RootDir, p, mustExist: true))
                {
                    return false;
                }

                File.Delete(p);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>内部 keystore 临时文件名：<c>.keystore.</c> + 32 位十六进制 + <c>.tmp</c>。</summary>
        public static bool IsInternalKeystoreTmpFileName(string fileName)
        {
            // The expected length is 10 + 32 + 4 = 46: the ten-character prefix, 32 hex digits and
            // the four-character suffix. Any other length fails before the characters are
            // examined.
            if (string.IsNullOrEmpty(fileName) || !IsSingleSafeFileName(fileName))
            {
                return false;
            }

            if (fileName.Length != ".keystore.".Length + 32 + ".tmp".Length)
            {
                return false;
            }

            if (!fileName.StartsWith(".keystore.", StringComparison.Ordinal) ||
                !fileName.EndsWith(".tmp", StringComparison.Ordinal))
            {
                return false;
            }

            // Positions 10 to 41 must be hex digits; upper and lower case are both accepted.
            for (var i = ".keystore.".Length; i < ".keystore.".Length + 32; i++)
            {
                var c = fileName[i];
                if ((c < '0' || c > '9') && (c < 'a' || c > 'f') && (c < 'A' || c > 'F'))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>在已打开的句柄上 fstat，返回 mode/dev/ino 等快照；Windows 上返回 false。</summary>
        public static bool TryRefreshUnixFileHandleStat(
            SafeFileHandle handle,
            out UnixFileStatInfo info)
        {
            // Windows returns false with an empty snapshot. Elsewhere the handle is fstat'ed while
            // a reference to it is held.
            if (OperatingSystem.IsWindows())
            {
                info = default;
                return false;
            }

            return UnixSyscalls.TryFstatFd(handle, out info);
        }

        /// <summary>Unix：删除 keystore 父目录下与 keystore 同 uid/dev/ino 的内部 tmp 硬链接，返回删除数量。</summary>
        public static int TryUnlinkMatchingInternalKeystoreTmpHardlinks(
            string rootDir,
            string ksPath,
            string? trustedAnchorDir,
            UnixFileStatInfo ksStat)
        {
            // Returns the number of names removed. Windows and blank paths give 0 without touching
            // the file system.
            if (OperatingSystem.IsWindows() || string.IsNullOrWhiteSpace(rootDir) || string.IsNullOrWhiteSpace(ksPath))
            {
                return 0;
            }

            var removed = 0;
            try
            {
                // Pins the parent of the keystore. The using declaration disposes the pin, closing
                // its fd, on every exit.
                using var pin = TryPinVerifiedParentDirectory(rootDir, ksPath, trustedAnchorDir);
                if (pin == null || !pin.IsUnixDirFd || pin.UnixDirFd < 0)
                {
                    return 0;
                }

                var dirFd = pin.UnixDirFd;
                // Names come from a globbed Directory.EnumerateFiles by path, but each one is then
                // checked again against the exact name pattern and stat'ed relative to the pinned
                // fd.
                foreach (var candidatePath in Directory.EnumerateFiles(
                             pin.VerifiedParentDir,
                             ".keystore.*.tmp",
                             SearchOption.TopDirectoryOnly))
                {
                    var name = Path.GetFileName(candidatePath);
                    if (!IsInternalKeystoreTmpFileName(name))
                    {
                        continue;
                    }

                    if (!UnixSyscalls.TryStatAtNoFollow(
                        dirFd,
                        name,
                        out var candidateStat,
                        out _))
                    {
                        continue;
                    }

                    // A candidate is removed only when it is a regular file with the same uid, dev
                    // and ino as ksStat, that is, another name for the keystore's own inode.
                    // Unrelated tmp files are left alone.
                    if (!UnixSyscalls.IsRegularFileMode(candidateStat.Mode)
                        || candidateStat.Uid != ksStat.Uid
                        || candidateStat.Dev != ksStat.Dev
                        || candidateStat.Ino != ksStat.Ino)
                    {
                        continue;
                    }

                    if (UnixSyscalls.UnlinkAt(dirFd, name, 0) == 0)
                    {
                        removed++;
                    }
                }
            }
            catch
            {
                // An exception partway through the loop returns the number removed so far, not 0.
                return removed;
            }

            return removed;
        }

        /// <summary>Unix：父目录 dirfd 链 + 叶子 NoFollow 打开常规文件读句柄。</summary>
        public static bool TryOpenRegularFileNoFollowHandle(
            string rootDir,
            string filePath,
            string? trustedAnchorDir,
            out SafeFileHandle fileHandle)
        {
            // Thin wrapper that throws away the stat snapshot.
            return TryOpenRegularFileNoFollowHandleWithStat(
                rootDir,
                filePath,
                trustedAnchorDir,
                out fileHandle,
                out _);
        }

        /// <summary>与 <see cref="TryOpenRegularFileNoFollowHandle"/> 相同，并返回已打开 fd 的 stat 快照；Windows 上返回 false。</summary>
        public static bool TryOpenRegularFileNoFollowHandleWithStat(
            string rootDir,
            string filePath,
            string? trustedAnchorDir,
            out SafeFileHandle fileHandle,
            out UnixFileStatInfo openedStat)
        {
            // Outputs start as a null handle and an empty snapshot. Windows and blank arguments
            // return false at once.
            fileHandle = default!;
            openedStat = default;
            if (OperatingSystem.IsWindows())
            {
                return false;
            }

            if (string.IsNullOrWhiteSpace(rootDir) || string.IsNullOrWhiteSpace(filePath))
            {
                return false;
            }

            try
            {
                var rootFull = Path.GetFullPath(rootDir)
                    .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                var targetFull = Path.GetFullPath(filePath)
                    .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                // Root chain and strict containment are checked by path before any fd is opened.
                if (!IsTrustedRootChainSafe(rootFull, trustedAnchorDir) ||
                    !IsSafePathStrictlyWithinRoot(rootFull, targetFull))
                {
                    return false;
                }

                var parent = Path.GetDirectoryName(targetFull)
                    ?.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                var leaf = Path.GetFileName(targetFull);
                if (string.IsNullOrEmpty(parent) || !IsSingleSafeFileName(leaf))
                {
                    return false;
                }

                // The parent is reached through the no-follow fd chain without creating anything.
                // parentFd is closed in finally on every path, success included, since an opened
                // leaf fd does not depend on it.
                if (!TryOpenUnixNoFollowDirFdChain(
                        rootFull,
                        parent,
                        createMissingUnderRoot: false,
                        out var parentFd,
                        trustedAnchorDir))
                {
                    return false;
                }

                try
                {
                    // The leaf is stat'ed without following links, then opened with O_NOFOLLOW and
                    // O_NONBLOCK, then fstat'ed on the fd. The last type test is on the object
                    // actually opened, so a swap to a non-regular object between stat and open is
                    // refused.
                    if (!UnixSyscalls.TryStatAtNoFollow(parentFd, leaf, out var leafStat, out _) ||
                        !UnixSyscalls.IsRegularFileMode(leafStat.Mode))
                    {
                        return false;
                    }

                    var leafFd = UnixSyscalls.OpenAt(
                        parentFd,
                        leaf,
                        UnixSyscalls.O_RDONLY | UnixSyscalls.O_NOFOLLOW | UnixSyscalls.O_NONBLOCK | UnixSyscalls.O_CLOEXEC);
                    if (leafFd < 0)
                    {
                        return false;
                    }

                    if (!UnixSyscalls.TryFstatFd(leafFd, out var leafOpened) ||
                        !UnixSyscalls.IsRegularFileMode(leafOpened.Mode))
                    {
                        UnixSyscalls.CloseFd(leafFd);
                        return false;
                    }

                    openedStat = leafOpened;
                    // The caller owns the returned handle, whose Dispose closes the fd.
                    fileHandle = new SafeFileHandle(new IntPtr(leafFd), ownsHandle: true);
                    return true;
                }
                finally
                {
                    UnixSyscalls.CloseFd(parentFd);
                }
            }
            catch
            {
                // 调用方仅见 false 时不得残留句柄对象。
                fileHandle?.Dispose();
                fileHandle = null!;
                openedStat = default;
                return false;
            }
        }

        /// <summary>从句柄流式读取，超过上限（或与精确长度不符）时报 TooLarge。</summary>
        private static bool TryReadStreamBoundedExactOrMax(
            SafeFileHandle handle,
            int maxBytes,
            int? exactLength,
            out byte[] bytes,
            out SafeRegularFileReadStatus status)
        {
            // limit is the smaller of maxBytes and exactLength, and reads ask for at most limit +
            // 1 bytes so that one extra byte shows the file is too long. With limit 100 the chunk
            // is 256 bytes and the first read asks for 101: a 101-byte file pushes total to 101
            // and returns TooLarge, while a 100-byte file reads 100 and the next 1-byte request
            // returns 0.
            bytes = Array.Empty<byte>();
            using var fs = new FileStream(handle, FileAccess.Read, 4096, isAsync: false);
            var limit = exactLength.HasValue ? Math.Min(maxBytes, exactLength.Value) : maxBytes;
            // The MemoryStream starts with capacity limit, capped at 64 KiB, so a large maxBytes
            // does not allocate its full size in advance.
            using var ms = new MemoryStream(Math.Min(limit, 64 * 1024));
            var chunk = new byte[Math.Min(Math.Max(limit + 1, 256), 16 * 1024)];
            var total = 0;
            while (true)
            {
                var toRead = Math.Min(chunk.Length, limit - total + 1);
                var n = fs.Read(chunk, 0, toRead);
                if (n <= 0)
                {
                    break;
                }

                total += n;
                if (total > limit)
                {
                    status = SafeRegularFileReadStatus.TooLarge;
                    return false;
                }

                ms.Write(chunk, 0, n);
            }

            // With exactLength, a short file fails as well and is reported as TooLarge, just like
            // an oversize one.
            if (exactLength.HasValue && total != exactLength.Value)
            {
                status = SafeRegularFileReadStatus.TooLarge;
                return false;
            }

            bytes = ms.ToArray();
            status = SafeRegularFileReadStatus.Ok;
            return true;
        }

        private static bool TryOpenVerifiedWin32ReadHandle(
            VerifiedParentDirPin pin,
            string fullTarget,
            out SafeFileHandle? openedHandle,
            out long fileSize,
            out long lastWriteUtcTicks,
            out SafeRegularFileReadStatus status)
        {
            // Overload that drops the link count.
            return TryOpenVerifiedWin32ReadHandle(
                pin,
                fullTarget,
                out openedHandle,
                out fileSize,
                out lastWriteUtcTicks,
                out _,
                out status);
        }

        /// <summary>
        /// Windows：NoFollow 打开叶子读句柄，要求磁盘常规文件、非 reparse，且 final path 落在 pin 的根 final path 之下；
        /// 同时返回大小、最后写入时间与链接数。
        /// </summary>
        private static bool TryOpenVerifiedWin32ReadHandle(
            VerifiedParentDirPin pin,
            string fullTarget,
            out SafeFileHandle? openedHandle,
            out long fileSize,
            out long lastWriteUtcTicks,
            out uint numberOfLinks,
            out SafeRegularFileReadStatus status)
        {
            // Outputs are zeroed first, so every failure returns no handle and zero metadata.
            openedHandle = null;
            fileSize = 0;
            lastWriteUtcTicks = 0;
            numberOfLinks = 0;

            // Opens for GENERIC_READ with full sharing and OpenReparsePoint, so a link at the leaf
            // is opened as itself and then rejected by its attributes.
            var handle = CreateFileW(
                fullTarget,
                GenericRead,
                FileShareRead | FileShareWrite | FileShareDelete,
                IntPtr.Zero,
                OpenExisting,
                FileFlagOpenReparsePoint,
                IntPtr.Zero);
            if (handle == null || handle.IsInvalid)
            {
                // Error 2 or 3 maps to NotFound. Any other open failure, such as access denied or
                // a sharing violation, maps to TransientError.
                var err = Marshal.GetLastWin32Error();
                handle?.Dispose();
                status = err == WinErrorFileNotFound || err == WinErrorPathNotFound
                    ? SafeRegularFileReadStatus.NotFound
                    : SafeRegularFileReadStatus.TransientError;
                return false;
            }

            try
            {
                // Pipes and devices are refused by type before the attributes are even read.
                if (GetFileType(handle) != FileTypeDisk)
                {
                    handle.Dispose();
                    status = SafeRegularFileReadStatus.UnsafeOrInvalidType;
                    return false;
                }

                if (!GetFileInformationByHandle(handle, out var fi))
                {
                    handle.Dispose();
                    status = SafeRegularFileReadStatus.TransientError;
                    return false;
                }

                // A leaf that is a reparse point or a directory is UnsafeOrInvalidType.
                if ((fi.FileAttributes & FileAttributeReparsePoint) != 0
                    || (fi.FileAttributes & FileAttributeDirectory) != 0)
                {
                    handle.Dispose();
                    status = SafeRegularFileReadStatus.UnsafeOrInvalidType;
                    return false;
                }

                var buffer = new char[512];
                var len = GetFinalPathNameByHandleW(handle, buffer, (uint)buffer.Length, VolumeNameDos);
                if (len == 0)
                {
                    handle.Dispose();
                    status = SafeRegularFileReadStatus.TransientError;
                    return false;
                }

                if (len >= buffer.Length)
                {
                    buffer = new char[(int)len + 2];
                    len = GetFinalPathNameByHandleW(handle, buffer, (uint)buffer.Length, VolumeNameDos);
                    if (len == 0 || len >= buffer.Length)
                    {
                        handle.Dispose();
                        status = SafeRegularFileReadStatus.TransientError;
                        return false;
                    }
                }

                var finalPath = StripWin32ExtendedPrefix(new string(buffer, 0, (int)len));
                // The leaf's final path must start with the pin's root final path plus a
                // separator. Both callers reach this only in their Windows branch, where
                // VerifiedRootFinalPath is a real final path.
                if (string.IsNullOrEmpty(finalPath)
                    || !finalPath.StartsWith(
                        pin.VerifiedRootFinalPath + Path.DirectorySeparatorChar,
                        StringComparison.OrdinalIgnoreCase))
                {
                    handle.Dispose();
                    status = SafeRegularFileReadStatus.UnsafeOrInvalidType;
                    return false;
                }

                // The size is (FileSizeHigh << 32) | FileSizeLow, so high 1 and low 0 give
                // 4294967296. The FILETIME is joined the same way and converted to UTC ticks.
                fileSize = ((long)fi.FileSizeHigh << 32) | fi.FileSizeLow;
                var fileTime = ((long)fi.LastWriteTime.HighDateTime << 32) | fi.LastWriteTime.LowDateTime;
                lastWriteUtcTicks = DateTime.FromFileTimeUtc(fileTime).Ticks;
                numberOfLinks = fi.NumberOfLinks;
                openedHandle = handle;
                status = SafeRegularFileReadStatus.Ok;
                return true;
            }
            catch
            {
                handle.Dispose();
                status = SafeRegularFileReadStatus.TransientError;
                return false;
            }
        }

        /// <summary>
        /// Tells NotFound from UnsafeOrInvalidType when the root or the parent is missing. It walks
        /// up from parentDir to the nearest existing directory, rejecting any link on the way, and
        /// reports NotFound only if that directory verifies within the root.
        /// </summary>
        private static SafeRegularFileReadStatus CheckMissingParentChainStatus(
            string rootFull,
            string parentDir,
            string? trustedAnchorDir)
        {
            if (!IsTrustedRootChainSafe(rootFull, trustedAnchorDir))
            {
                return SafeRegularFileReadStatus.UnsafeOrInvalidType;
            }

            if (!Directory.Exists(rootFull))
            {
                return SafeRegularFileReadStatus.NotFound;
            }

            var comparison = OperatingSystem.IsWindows() || OperatingSystem.IsMacOS()
                ? StringComparison.OrdinalIgnoreCase
                : StringComparison.Ordinal;
            // For root /r and parent /r/a/b with only /r present, it checks /r/a/b and /r/a, which
            // are missing and not links, reaches /r, verifies the root and returns NotFound.
            var cur = parentDir;
            while (!string.IsNullOrEmpty(cur) && !string.Equals(cur, rootFull, comparison))
            {
                if (IsReparsePointOrLink(cur))
                {
                    return SafeRegularFileReadStatus.UnsafeOrInvalidType;
                }

                if (Directory.Exists(cur))
                {
                    if (!VerifyDirectoryHandleWithinRoot(rootFull, cur))
                    {
                        return SafeRegularFileReadStatus.UnsafeOrInvalidType;
                    }

                    return SafeRegularFileReadStatus.NotFound;
                }

                cur = Path.GetDirectoryName(cur)
                    ?.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            }

            if (!VerifyDirectoryHandleWithinRoot(rootFull, rootFull))
            {
                return SafeRegularFileReadStatus.UnsafeOrInvalidType;
            }

            return SafeRegularFileReadStatus.NotFound;
        }

        /// <summary>
        /// 在已验证父目录下以字节上限（可选精确长度）只读方式读取常规文件，并返回同一句柄的 size/mtime。
        /// Windows 经验证读句柄；Unix 经 dirfd + openat(O_NOFOLLOW) + fstat。
        /// </summary>
        public static bool TryReadBoundedRegularFileWithinRoot(
            string rootDir,
            string targetFilePath,
            string? trustedAnchorDir,
            int maxBytes,
            out byte[] bytes,
            out SafeRegularFileReadStatus status,
            out long fileSize,
            out long lastWriteUtcTicks,
            int? exactLength = null)
        {
            // Overload that drops the link count.
            return TryReadBoundedRegularFileWithinRoot(
                rootDir,
                targetFilePath,
                trustedAnchorDir,
                maxBytes,
                out bytes,
                out status,
                out fileSize,
                out lastWriteUtcTicks,
                out _,
                exactLength);
        }

        /// <summary>
        /// Order of steps: argument and containment checks, the root chain check, classification of
        /// missing paths, pinning the parent, then a platform-specific leaf open whose handle gives
        /// size, mtime and link count before a bounded read. Every failure returns false with a
        /// status, and bytes stays empty unless the status is Ok.
        /// </summary>
        public static bool TryReadBoundedRegularFileWithinRoot(
            string rootDir,
            string targetFilePath,
            string? trustedAnchorDir,
            int maxBytes,
            out byte[] bytes,
            out SafeRegularFileReadStatus status,
            out long fileSize,
            out long lastWriteUtcTicks,
            out uint numberOfLinks,
            int? exactLength = null)
        {
            bytes = Array.Empty<byte>();
            fileSize = 0;
            lastWriteUtcTicks = 0;
            numberOfLinks = 0;
            // A negative maxBytes or a blank path is refused as UnsafeOrInvalidType before any
            // file system access.
            if (maxBytes < 0 ||
                string.IsNullOrWhiteSpace(rootDir) ||
                string.IsNullOrWhiteSpace(targetFilePath))
            {
                status = SafeRegularFileReadStatus.UnsafeOrInvalidType;
                return false;
            }

            try
            {
                var rootFull = Path.GetFullPath(rootDir)
                    .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                var targetFull = Path.GetFullPath(targetFilePath)
                    .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                var comparison = OperatingSystem.IsWindows() || OperatingSystem.IsMacOS()
                    ? StringComparison.OrdinalIgnoreCase
                    : StringComparison.Ordinal;
                // The target must lie strictly under the root; equality or a sibling prefix such
                // as /r2 for root /r fails.
                if (!targetFull.StartsWith(rootFull + Path.DirectorySeparatorChar, comparison))
                {
                    status = SafeRegularFileReadStatus.UnsafeOrInvalidType;
                    return false;
                }

                var parentDir = Path.GetDirectoryName(targetFull)
                    ?.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                var fileName = Path.GetFileName(targetFull);
                if (string.IsNullOrEmpty(parentDir) || !IsSingleSafeFileName(fileName))
                {
                    status = SafeRegularFileReadStatus.UnsafeOrInvalidType;
                    return false;
                }

                if (!IsTrustedRootChainSafe(rootFull, trustedAnchorDir))
                {
                    status = SafeRegularFileReadStatus.UnsafeOrInvalidType;
                    return false;
                }

                // A missing root or parent is classified rather than treated as an error, so a
                // plain cache miss reports NotFound.
                if (!Directory.Exists(rootFull) || !Directory.Exists(parentDir))
                {
                    status = CheckMissingParentChainStatus(rootFull, parentDir, trustedAnchorDir);
                    return false;
                }

                // The pin holds the parent for the rest of the call, and the using declaration
                // disposes it on return.
                using var pin = TryPinVerifiedParentDirectory(
                    rootFull,
                    targetFull,
                    trustedAnchorDir);
                if (pin == null)
                {
                    status = SafeRegularFileReadStatus.UnsafeOrInvalidType;
                    return false;
                }

                if (OperatingSystem.IsWindows())
                {
                    if (!TryOpenVerifiedWin32ReadHandle(pin, targetFull, out var openedHandle, out fileSize, out lastWriteUtcTicks, out numberOfLinks, out status)
                        || openedHandle == null)
                    {
                        return false;
                    }

                    using (openedHandle)
                    {
                        // The size from the handle's metadata is checked before reading, and the
                        // bounded stream read checks again, so a file that grows after the
                        // metadata query still cannot exceed maxBytes.
                        if (fileSize < 0 || fileSize > maxBytes ||
                            (exactLength.HasValue && fileSize != exactLength.Value))
                        {
                            status = SafeRegularFileReadStatus.TooLarge;
                            return false;
                        }

                        return TryReadStreamBoundedExactOrMax(
                            openedHandle,
                            maxBytes,
                            exactLength,
                            out bytes,
                            out status);
                    }
                }

                if (!pin.IsUnixDirFd || pin.UnixDirFd < 0)
                {
                    status = SafeRegularFileReadStatus.UnsafeOrInvalidType;
                    return false;
                }

                var dirFd = pin.UnixDirFd;
                if (!UnixSyscalls.TryStatAtNoFollow(dirFd, fileName, out var statInfo, out var statErrno))
                {
                    // ENOENT is NotFound, EACCES is TransientError, and any other errno, including
                    // -1 from an exception, is UnsafeOrInvalidType.
                    status = statErrno switch
                    {
                        UnixSyscalls.ENOENT => SafeRegularFileReadStatus.NotFound,
                        UnixSyscalls.EACCES => SafeRegularFileReadStatus.TransientError,
                        _ => SafeRegularFileReadStatus.UnsafeOrInvalidType
                    };
                    return false;
                }

                if (!UnixSyscalls.IsRegularFileMode(statInfo.Mode))
                {
                    status = SafeRegularFileReadStatus.UnsafeOrInvalidType;
                    return false;
                }

                var fd = UnixSyscalls.OpenAt(
                    dirFd,
                    fileName,
                    UnixSyscalls.O_RDONLY | UnixSyscalls.O_NOFOLLOW | UnixSyscalls.O_NONBLOCK | UnixSyscalls.O_CLOEXEC);
                if (fd < 0)
                {
                    var openErrno = Marshal.GetLastWin32Error();
                    status = openErrno switch
                    {
                        UnixSyscalls.ENOENT => SafeRegularFileReadStatus.NotFound,
                        UnixSyscalls.EACCES => SafeRegularFileReadStatus.TransientError,
                        _ => SafeRegularFileReadStatus.UnsafeOrInvalidType
                    };
                    return false;
                }

                // From here the SafeFileHandle owns fd. TryReadStreamBoundedExactOrMax reads
                // through it, and the finally disposes it.
                var leafHandle = new SafeFileHandle(new IntPtr(fd), ownsHandle: true);
                try
                {
                    if (!UnixSyscalls.TryFstatFd(fd, out var leafOpened) ||
                        !UnixSyscalls.IsRegularFileMode(leafOpened.Mode))
                    {
                        status = SafeRegularFileReadStatus.UnsafeOrInvalidType;
                        return false;
                    }

                    fileSize = leafOpened.Size;
                    lastWriteUtcTicks = leafOpened.LastWriteUtcTicks;
                    numberOfLinks = leafOpened.Nlink;
                    if (fileSize < 0 || fileSize > maxBytes ||
                        (exactLength.HasValue && fileSize != exactLength.Value))
                    {
                        status = SafeRegularFileReadStatus.TooLarge;
                        return false;
                    }

                    return TryReadStreamBoundedExactOrMax(
                        leafHandle,
                        maxBytes,
                        exactLength,
                        out bytes,
                        out status);
                }
                finally
                {
                    leafHandle?.Dispose();
                }
            }
            catch (IOException)
            {
                // IO and permission exceptions, and any other exception, all report TransientError
                // so that callers may retry.
                status = SafeRegularFileReadStatus.TransientError;
                return false;
            }
            catch (UnauthorizedAccessException)
            {
                status = SafeRegularFileReadStatus.TransientError;
                return false;
            }
            catch
            {
                status = SafeRegularFileReadStatus.TransientError;
                return false;
            }
        }

        /// <summary>只读 metadata 探针：返回 size/mtime，可选读取文件头若干字节；不创建目录。</summary>
        public static bool TryProbeRegularFileMetadataWithinRoot(
            string rootDir,
            string targetFilePath,
            string? trustedAnchorDir,
            out long fileSize,
            out long lastWriteUtcTicks,
            out SafeRegularFileReadStatus status,
            byte[]? headerBuffer,
            out int headerBytesRead)
        {
            // The same containment, chain and pin steps as the bounded read, but it only returns
            // metadata and, optionally, leading bytes.
            fileSize = 0;
            lastWriteUtcTicks = 0;
            headerBytesRead = 0;
            if (string.IsNullOrWhiteSpace(rootDir)
                || string.IsNullOrWhiteSpace(targetFilePath))
            {
                status = SafeRegularFileReadStatus.UnsafeOrInvalidType;
                return false;
            }

            try
            {
                var rootFull = Path.GetFullPath(rootDir)
                    .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                var targetFull = Path.GetFullPath(targetFilePath)
                    .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                var comparison = OperatingSystem.IsWindows() || OperatingSystem.IsMacOS()
                    ? StringComparison.OrdinalIgnoreCase
                    : StringComparison.Ordinal;
                if (!targetFull.StartsWith(rootFull + Path.DirectorySeparatorChar, comparison))
                {
                    status = SafeRegularFileReadStatus.UnsafeOrInvalidType;
                    return false;
                }

                var parentDir = Path.GetDirectoryName(targetFull)
                    ?.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                var fileName = Path.GetFileName(targetFull);
                if (string.IsNullOrEmpty(parentDir) || !IsSingleSafeFileName(fileName))
                {
                    status = SafeRegularFileReadStatus.UnsafeOrInvalidType;
                    return false;
                }

                if (!IsTrustedRootChainSafe(rootFull, trustedAnchorDir))
                {
                    status = SafeRegularFileReadStatus.UnsafeOrInvalidType;
                    return false;
                }

                if (!Directory.Exists(rootFull) || !Directory.Exists(parentDir))
                {
                    status = CheckMissingParentChainStatus(rootFull, parentDir, trustedAnchorDir);
                    return false;
                }

                using var pin = TryPinVerifiedParentDirectory(
                    rootFull,
                    targetFull,
                    trustedAnchorDir);
                if (pin == null)
                {
                    status = SafeRegularFileReadStatus.UnsafeOrInvalidType;
                    return false;
                }

                // Windows uses the overload without a link count. The file body is read only if a
                // header buffer is given.
                if (OperatingSystem.IsWindows())
                {
                    if (!TryOpenVerifiedWin32ReadHandle(
                            pin,
                            targetFull,
                            out var openedHandle,
                            out fileSize,
                            out lastWriteUtcTicks,
                            out status)
                        || openedHandle == null)
                    {
                        return false;
                    }

                    using (openedHandle)
                    {
                        // Header bytes are read into the caller's buffer until it is full or the
                        // file ends, so a 16-byte buffer over a 10-byte file gives headerBytesRead
                        // 10. No size limit applies here.
                        if (headerBuffer != null && headerBuffer.Length > 0)
                        {
                            using var fs = new FileStream(
                                openedHandle,
                                FileAccess.Read,
                                bufferSize: 256,
                                isAsync: false);
                            var read = 0;
                            while (read < headerBuffer.Length)
                            {
                                var n = fs.Read(headerBuffer, read, headerBuffer.Length - read);
                                if (n <= 0)
                                {
                                    break;
                                }

                                read += n;
                            }

                            headerBytesRead = read;
                        }

                        status = SafeRegularFileReadStatus.Ok;
                        return true;
                    }
                }

                if (!pin.IsUnixDirFd || pin.UnixDirFd < 0)
                {
                    status = SafeRegularFileReadStatus.UnsafeOrInvalidType;
                    return false;
                }

                var dirFd = pin.UnixDirFd;
                if (!UnixSyscalls.TryStatAtNoFollow(dirFd, fileName, out var statInfo, out var statErrno))
                {
                    status = statErrno switch
                    {
                        UnixSyscalls.ENOENT => SafeRegularFileReadStatus.NotFound,
                        UnixSyscalls.EACCES => SafeRegularFileReadStatus.TransientError,
                        _ => SafeRegularFileReadStatus.UnsafeOrInvalidType
                    };
                    return false;
                }

                if (!UnixSyscalls.IsRegularFileMode(statInfo.Mode))
                {
                    status = SafeRegularFileReadStatus.UnsafeOrInvalidType;
                    return false;
                }

                var fd = UnixSyscalls.OpenAt(
                    dirFd,
                    fileName,
                    UnixSyscalls.O_RDONLY | UnixSyscalls.O_NOFOLLOW | UnixSyscalls.O_NONBLOCK | UnixSyscalls.O_CLOEXEC);
                if (fd < 0)
                {
                    var openErrno = Marshal.GetLastWin32Error();
                    status = openErrno switch
                    {
                        UnixSyscalls.ENOENT => SafeRegularFileReadStatus.NotFound,
                        UnixSyscalls.EACCES => SafeRegularFileReadStatus.TransientError,
                        _ => SafeRegularFileReadStatus.UnsafeOrInvalidType
                    };
                    return false;
                }

                var leafHandle = new SafeFileHandle(new IntPtr(fd), ownsHandle: true);
                try
                {
                    if (!UnixSyscalls.TryFstatFd(fd, out var leafOpened) ||
                        !UnixSyscalls.IsRegularFileMode(leafOpened.Mode))
                    {
                        status = SafeRegularFileReadStatus.UnsafeOrInvalidType;
                        return false;
                    }

                    fileSize = leafOpened.Size;
                    lastWriteUtcTicks = leafOpened.LastWriteUtcTicks;
                    if (headerBuffer != null && headerBuffer.Length > 0)
                    {
                        using var fs = new FileStream(
                            leafHandle,
                            FileAccess.Read,
                            bufferSize: 256,
                            isAsync: false);
                        var read = 0;
                        while (read < headerBuffer.Length)
                        {
                            var n = fs.Read(headerBuffer, read, headerBuffer.Length - read);
                            if (n <= 0)
                            {
                                break;
                            }

                            read += n;
                        }

                        headerBytesRead = read;
                    }

                    status = SafeRegularFileReadStatus.Ok;
                    return true;
                }
                finally
                {
                    leafHandle?.Dispose();
                }
            }
            catch
            {
                status = SafeRegularFileReadStatus.TransientError;
                return false;
            }
        }

        /// <summary>确保目标文件的父目录在根下安全存在：逐级 NoFollow 建目录并复核链上无 reparse。</summary>
        public static bool TryEnsureSafeParentDirectoryWithinRoot(
            string rootDir,
            string targetFilePath,
            string? trustedAnchorDir = null)
        {
            // Creates the missing directories between the root and the target's parent. It returns
            // true only after the finished chain has been checked again.
            if (string.IsNullOrWhiteSpace(rootDir) || string.IsNullOrWhiteSpace(targetFilePath))
            {
                return false;
            }

            try
            {
                var rootFull = Path.GetFullPath(rootDir)
                    .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                var targetFull = Path.GetFullPath(targetFilePath)
                    .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                var comparison = OperatingSystem.IsWindows() || OperatingSystem.IsMacOS()
                    ? StringComparison.OrdinalIgnoreCase
                    : StringComparison.Ordinal;
                if (!targetFull.StartsWith(rootFull + Path.DirectorySeparatorChar, comparison))
                {
                    return false;
                }

                if (!IsTrustedRootChainSafe(rootFull, trustedAnchorDir))
                {
                    return false;
                }

                // A missing root is created with Directory.CreateDirectory, which may also create
                // its ancestors, so the chain check is repeated afterwards to cover whatever was
                // just made.
                if (!Directory.Exists(rootFull))
                {
                    Directory.CreateDirectory(rootFull);
                }

                if (!IsTrustedRootChainSafe(rootFull, trustedAnchorDir))
                {
                    return false;
                }

                var parentDir = Path.GetDirectoryName(targetFull)
                    ?.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                if (string.IsNullOrEmpty(parentDir))
                {
                    return false;
                }

                // Unix creates missing levels with mkdirat (0700) through the no-follow fd chain,
                // closes the resulting fd, and confirms the parent with
                // VerifyDirectoryHandleWithinRoot.
                if (!OperatingSystem.IsWindows())
                {
                    if (!TryOpenUnixNoFollowDirFdChain(
                            rootFull,
                            parentDir,
                            createMissingUnderRoot: true,
                            out var fd,
                            trustedAnchorDir))
                    {
                        return false;
                    }

                    UnixSyscalls.CloseFd(fd);
                    return VerifyDirectoryHandleWithinRoot(rootFull, parentDir);
                }

                // Windows first proves the chain up to the root, then creates the remaining
                // segments one at a time. A segment that is a file or a link is refused, and each
                // new directory is checked right after creation; a final chain walk to the parent
                // confirms the result.
                if (!TryWalkAndVerifyWin32DirectoryChain(
                        trustedAnchorDir,
                        rootFull,
                        rootFull,
                        pinLeafNoDeleteShare: false,
                        out _,
                        out _,
                        out _))
                {
                    return false;
                }

                if (!string.Equals(parentDir, rootFull, comparison))
                {
                    var rel = Path.GetRelativePath(rootFull, parentDir).Split(
                        new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar },
                        StringSplitOptions.RemoveEmptyEntries);
                    var cur = rootFull;
                    foreach (var seg in rel)
                    {
                        if (!IsSingleSafeFileName(seg))
                        {
                            return false;
                        }

                        cur = Path.Combine(cur, seg);
                        var isDirNow = Directory.Exists(cur);
                        var isReparseNow = isDirNow && IsReparsePointOrLink(cur);

                        if (isDirNow)
                        {
                            if (isReparseNow)
                            {
                                return false;
                            }
                        }
                        else if (File.Exists(cur))
                        {
                            return false;
                        }
                        else
                        {
                            Directory.CreateDirectory(cur);
                            if (IsReparsePointOrLink(cur))
                            {
                                return false;
                            }
                        }
                    }
                }

                return TryWalkAndVerifyWin32DirectoryChain(
                    trustedAnchorDir,
                    rootFull,
                    parentDir,
                    pinLeafNoDeleteShare: false,
                    out _,
                    out _,
                    out _);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>写入 / 删除前复核目标文件路径：在根内、非目录、非 reparse，Windows 上 final path 落在根 final path 下。</summary>
        public static bool VerifyTargetFilePathSafeForWriteOrDelete(
            string rootDir,
            string targetFilePath,
            bool mustExist)
        {
            // Both paths are required, and the target must lie strictly inside the root.
            if (string.IsNullOrWhiteSpace(rootDir) || string.IsNullOrWhiteSpace(targetFilePath))
            {
                return false;
            }

            try
            {
                var rootFull = Path.GetFullPath(rootDir)
                    .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                var targetFull = Path.GetFullPath(targetFilePath)
                    .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                if (!IsSafePathStrictlyWithinRoot(rootFull, targetFull))
                {
                    return false;
                }

                // A directory at the target path is never accepted as a file target, for writing
                // or for deletion.
                if (Directory.Exists(targetFull))
                {
                    return false;
                }

                var parentDir = Path.GetDirectoryName(targetFull)
                    ?.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                if (string.IsNullOrEmpty(parentDir) || !VerifyDirectoryHandleWithinRoot(rootFull, parentDir))
                {
                    return false;
                }

                // For an absent file the attributes are still read, so an entry flagged as a
                // reparse point is refused. A truly missing file yields !mustExist: true before a
                // create, false before a delete.
                if (!File.Exists(targetFull))
                {
                    try
                    {
                        if ((File.GetAttributes(targetFull) & FileAttributes.ReparsePoint) != 0)
                        {
                            return false;
                        }
                    }
                    catch (FileNotFoundException)
                    {
                    }
                    catch (DirectoryNotFoundException)
                    {
                    }
                    catch
                    {
                        return false;
                    }

                    return !mustExist;
                }

                if (IsReparsePointOrLink(targetFull))
                {
                    return false;
                }

                // Windows resolves the root and the file through handles. The file's final path
                // must lie strictly under the root's; equality is not accepted, since a file
                // cannot be the root.
                if (OperatingSystem.IsWindows())
                {
                    if (!TryGetWin32HandleFinalPath(
                            rootFull,
                            true,
                            FileShareRead | FileShareWrite | FileShareDelete,
                            out var rh,
                            out var rootFinal,
                            out var rootReparse))
                    {
                        return false;
                    }

                    rh?.Dispose();
                    if (rootReparse)
                    {
                        return false;
                    }

                    if (!TryGetWin32HandleFinalPath(
                            targetFull,
                            false,
                            FileShareRead | FileShareWrite | FileShareDelete,
                            out var th,
                            out var targetFinal,
                            out var targetReparse))
                    {
                        return false;
                    }

                    th?.Dispose();
                    if (targetReparse)
                    {
                        return false;
                    }

                    // 叶子 file final path 必须落在 root final path 之下。
                    if (!targetFinal.StartsWith(
                            rootFinal + Path.DirectorySeparatorChar,
                            StringComparison.OrdinalIgnoreCase))
                    {
                        return false;
                    }
                }

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>pin 住父目录后删除根内的单个常规文件。</summary>
        public static bool TryDeleteFileSafelyWithinRoot(string rootDir, string targetFilePath, string? trustedAnchorDir = null)
        {
            // The pin is disposed on return. Only the leaf name of targetFilePath is passed on, so
            // the unlink happens relative to the pinned parent.
            using var pin = TryPinVerifiedParentDirectory(rootDir, targetFilePath, trustedAnchorDir);
            if (pin == null)
            {
                return false;
            }

            var fileName = Path.GetFileName(targetFilePath);
            return TryUnlinkUnderPinnedParent(pin, fileName);
        }

        /// <summary>递归删除根内子目录，跳过并报告任何 reparse / 越界条目；全部成功时返回 true。</summary>
        public static bool TryDeleteDirectorySafelyNoReparsePoints(string trustedRootDir, string targetSubDir)
        {
            // The target must lie strictly inside the root, must not be a link, and must verify as
            // a directory under the root, so the root itself can never be deleted through this
            // method.
            if (!IsSafePathStrictlyWithinRoot(trustedRootDir, targetSubDir) ||
                IsReparsePointOrLink(targetSubDir) ||
                !VerifyDirectoryHandleWithinRoot(trustedRootDir, targetSubDir))
            {
                return false;
            }

            // Two stacks are used. toVisit drives a depth-first walk, and postOrder records
            // directories in visit order, so popping it gives children before parents: visit order
            // a, a/x, a/x/y pops as a/x/y, a/x, a.
            var toVisit = new Stack<string>();
            var postOrder = new Stack<string>();
            var sawReparse = false;
            toVisit.Push(Path.GetFullPath(targetSubDir).TrimEnd(Path.DirectorySeparatorChar,
                Path.AltDirectorySeparatorChar));

            while (toVisit.Count > 0)
            {
                var dir = toVisit.Pop();
                // Each directory is verified again when popped. Failures are skipped and recorded
                // in sawReparse, which covers every skipped or failed entry, not only links.
                if (!VerifyDirectoryHandleWithinRoot(trustedRootDir, dir))
                {
                    sawReparse = true;
                    continue;
                }

                postOrder.Push(dir);
                try
                {
                    foreach (var file in Directory.EnumerateFiles(dir))
                    {
                        if (IsReparsePointOrLink(file) ||
                            !IsSafePathStrictlyWithinRoot(trustedRootDir, file))
                        {
                            sawReparse = true;
                            continue;
                        }

                        // Each file is deleted through its own parent pin, without an anchor. A
                        // failed delete marks the whole run as incomplete.
                        if (!TryDeleteFileSafelyWithinRoot(trustedRootDir, file))
                        {
                            sawReparse = true;
                        }
                    }
                }
                catch
                {
                    sawReparse = true;
                }

                try
                {
                    foreach (var child in Directory.EnumerateDirectories(dir))
                    {
                        if (IsReparsePointOrLink(child) ||
                            !IsSafePathStrictlyWithinRoot(trustedRootDir, child))
                        {
                            sawReparse = true;
                            continue;
                        }

                        toVisit.Push(child);
                    }
                }
                catch
                {
                    sawReparse = true;
                }
            }

            // Directories are deleted without recursion, so one that still holds skipped entries
            // fails and is kept without notice. The result is true only if the target itself was
            // removed and nothing was skipped.
            var rootDone = false;
            while (postOrder.Count > 0)
            {
                var dir = postOrder.Pop();
                try
                {
                    if (!VerifyDirectoryHandleWithinRoot(trustedRootDir, dir))
                    {
                        continue;
                    }

                    Directory.Delete(dir, recursive: false);
                    if (string.Equals(dir, Path.GetFullPath(targetSubDir).TrimEnd(
                            Path.DirectorySeparatorChar,
                            Path.AltDirectorySeparatorChar),
                        OperatingSystem.IsWindows() || OperatingSystem.IsMacOS()
                            ? StringComparison.OrdinalIgnoreCase
                            : StringComparison.Ordinal))
                    {
                        rootDone = true;
                    }
                }
                catch
                {
                }
            }

            return rootDone && !sawReparse;
        }

        /// <summary>
        /// 逐目录 NoFollow 枚举根下文件；进入每个目录前重新证明其位于根内，跳过 reparse / 越界条目。
        /// </summary>
        public static IEnumerable<string> EnumerateFilesSafelyNoReparsePoints(
            string rootDir,
            string? trustedAnchorDir = null)
        {
            // As an iterator, none of this runs until enumeration starts, root checks included.
            if (string.IsNullOrWhiteSpace(rootDir))
            {
                yield break;
            }

            string rootFull;
            try
            {
                rootFull = Path.GetFullPath(rootDir)
                    .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                if (!Directory.Exists(rootFull) ||
                    IsReparsePointOrLink(rootFull) ||
                    !IsTrustedRootChainSafe(rootFull, trustedAnchorDir) ||
                    !VerifyDirectoryHandleWithinRoot(rootFull, rootFull))
                {
                    yield break;
                }
            }
            catch
            {
                yield break;
            }

            // Depth-first over directories. Each popped directory is verified again before it is
            // listed.
            var stack = new Stack<string>();
            stack.Push(rootFull);
            while (stack.Count > 0)
            {
                var dir = stack.Pop();
                if (!VerifyDirectoryHandleWithinRoot(rootFull, dir))
                {
                    continue;
                }

                List<string>? children;
                try
                {
                    // File names are copied into a list inside the try because C# does not allow
                    // yield return in a try block that has a catch. A listing error skips only
                    // that directory's files.
                    children = new List<string>(Directory.EnumerateFiles(dir));
                }
                catch
                {
                    children = null;
                }

                if (children != null)
                {
                    foreach (var path in children)
                    {
                        // Each file is checked for links and strict containment just before it is
                        // yielded.
                        if (IsReparsePointOrLink(path) ||
                            !IsSafePathStrictlyWithinRoot(rootFull, path))
                        {
                            continue;
                        }

                        yield return path;
                    }
                }

                try
                {
                    // Subdirectories that are links or that lie outside the root are not entered.
                    // Enumeration errors are ignored, so an unreadable directory just contributes
                    // nothing.
                    foreach (var sub in Directory.EnumerateDirectories(dir))
                    {
                        if (IsReparsePointOrLink(sub) ||
                            !IsSafePathStrictlyWithinRoot(rootFull, sub))
                        {
                            continue;
                        }

                        stack.Push(sub);
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>探测路径上是否存在物理条目（不跟随内容，仅取属性）。</summary>
        public static PhysicalFilePresenceProbeResult ProbePhysicalFilePresence(string path)
        {
            // A blank path is InaccessibleOrTransient, not missing. A successful GetAttributes
            // alone means Present, whatever kind of entry it is.
            if (string.IsNullOrWhiteSpace(path))
            {
                return PhysicalFilePresenceProbeResult.InaccessibleOrTransient;
            }

            try
            {
                File.GetAttributes(path);
                return PhysicalFilePresenceProbeResult.Present;
            }
            catch (Exception ex)
            {
                return ClassifyFilePresenceProbeException(ex);
            }
        }

        /// <summary>将存在性探测异常归类为确定缺失或不可访问 / 暂时性错误。</summary>
        public static PhysicalFilePresenceProbeResult ClassifyFilePresenceProbeException(Exception ex)
        {
            // A null exception also maps to InaccessibleOrTransient rather than to a missing file.
            if (ex == null)
            {
                return PhysicalFilePresenceProbeResult.InaccessibleOrTransient;
            }

            if (ex is FileNotFoundException or DirectoryNotFoundException)
            {
                return PhysicalFilePresenceProbeResult.ConfirmedMissing;
            }

            if (ex is UnauthorizedAccessException or System.Security.SecurityException)
            {
                return PhysicalFilePresenceProbeResult.InaccessibleOrTransient;
            }

            if (ex is IOException io)
            {
                // The low 16 bits of HResult carry the Win32 code, so HResult 0x80070002 gives 2
                // and ConfirmedMissing. Other codes, such as sharing violations, are
                // InaccessibleOrTransient.
                var code = io.HResult & 0xFFFF;
                if (code == WinErrorFileNotFound || code == WinErrorPathNotFound)
                {
                    return PhysicalFilePresenceProbeResult.ConfirmedMissing;
                }

                return PhysicalFilePresenceProbeResult.InaccessibleOrTransient;
            }

            return PhysicalFilePresenceProbeResult.InaccessibleOrTransient;
        }

        /// <summary>有界常规文件读取 / 探测的结果。</summary>
        public enum SafeRegularFileReadStatus
        {
            Ok = 0,
            /// <summary>文件或父路径确定不存在。</summary>
            NotFound = 1,
            /// <summary>超过字节上限或与期望长度不符。</summary>
            TooLarge = 2,
            /// <summary>路径越界、为 reparse / 符号链接或非常规文件。</summary>
            UnsafeOrInvalidType = 3,
            /// <summary>权限或 I/O 等可重试错误。</summary>
            TransientError = 4,
        }
    }
}
