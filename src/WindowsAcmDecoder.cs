/*
 * Decodes a raw GSM 6.10 byte stream into interleaved 16-bit PCM by driving the Windows Audio
 * Compression Manager through P/Invoke. DecodeGsmToPcm builds a GSM source format and a matching
 * PCM destination format, then opens a conversion stream. It asks the stream how large the output
 * for the block-aligned input will be, then prepares one stream header over unmanaged copies of
 * the data and converts it in a single call. The native calls run in the order open, size,
 * prepare, convert, then unprepare and close, and the finally block undoes whichever of these
 * steps succeeded. Failures along the way are logged and return null.
 */
using System;
using System.Runtime.InteropServices;

/// <summary>
/// Windows ACM (Audio Compression Manager) GSM 610 解码器封装。
/// 底层用 acmStreamOpen/Convert/Close 调用 msacm32.dll 系统组件。
/// 仅 Windows 可用；Mobile / Linux / macOS 不可用，调用方应先判 RuntimeInformation.IsOSPlatform(Windows)。
/// </summary>
public static class WindowsAcmDecoder
{
    private const ushort WAVE_FORMAT_PCM = 1;
    private const ushort WAVE_FORMAT_GSM610 = 49;  // 0x0031
    /// <summary>
    /// Flag value 0 makes acmStreamSize treat cbInput as a source byte count and return the
    /// destination size.
    /// </summary>
    private const uint ACM_STREAMSIZEF_SOURCE = 0x00000000;
    /// <summary>
    /// Asks the conversion to process whole source blocks only; the input is already trimmed to a
    /// multiple of blockAlign, so no partial block is left over.
    /// </summary>
    private const uint ACM_STREAMCONVERTF_BLOCKALIGN = 0x00000004;

    /// <summary>
    /// Each import returns an MMRESULT in which 0 means success; the decoder checks every result
    /// except those from unprepare and close.
    /// </summary>
    [DllImport("msacm32.dll", SetLastError = true)]
    private static extern int acmStreamOpen(
        out IntPtr phas,
        IntPtr had,
        IntPtr pwfxSrc,
        IntPtr pwfxDst,
        IntPtr pwfltr,
        IntPtr dwCallback,
        IntPtr dwInstance,
        uint fdwOpen);

    [DllImport("msacm32.dll", SetLastError = true)]
    private static extern int acmStreamClose(IntPtr has, uint fdwClose);

    [DllImport("msacm32.dll", SetLastError = true)]
    private static extern int acmStreamSize(
        IntPtr has, uint cbInput, out uint pdwOutputBytes, uint fdwSize);

    [DllImport("msacm32.dll", SetLastError = true)]
    private static extern int acmStreamPrepareHeader(IntPtr has, IntPtr pash, uint fdwPrepare);

    [DllImport("msacm32.dll", SetLastError = true)]
    private static extern int acmStreamUnprepareHeader(IntPtr has, IntPtr pash, uint fdwUnprepare);

    [DllImport("msacm32.dll", SetLastError = true)]
    private static extern int acmStreamConvert(
        IntPtr has, IntPtr pash, uint fdwConvert);

    // ----------------- MSACM32 结构体定义 -----------------
    // Reference: https://learn.microsoft.com/en-us/windows/win32/api/mmreg/ns-mmreg-waveformatex

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    private struct WAVEFORMATEX
    {
        /// <summary>
        /// Pack = 1 keeps the seven fields tight at 2+2+4+4+2+2+2 = 18 bytes, with no padding after
        /// cbSize.
        /// </summary>
        public ushort wFormatTag;
        public ushort nChannels;
        public uint nSamplesPerSec;
        public uint nAvgBytesPerSec;
        public ushort nBlockAlign;
        public ushort wBitsPerSample;
        /// <summary>
        /// Counts the extra format bytes that follow this struct: 2 for the GSM wSamplesPerBlock, 0
        /// for PCM.
        /// </summary>
        public ushort cbSize;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    private struct GSM610WAVEFORMAT
    {
        /// <summary>
        /// WAVEFORMATEX comes first, so a pointer to this struct can be passed as the source
        /// format; with Pack = 1 it totals 20 bytes.
        /// </summary>
        public WAVEFORMATEX wfx;
        public ushort wSamplesPerBlock;
    }

    /// <summary>
    /// Uses default packing because of its pointer fields; cbStruct is set from Marshal.SizeOf, so
    /// it follows the process bitness.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct ACMSTREAMHEADER
    {
        public uint cbStruct;
        public uint fdwStatus;
        public IntPtr dwUser;
        public IntPtr pbSrc;
        public uint cbSrcLength;
        public uint cbSrcLengthUsed;
        public IntPtr dwSrcUser;
        public IntPtr pbDst;
        public uint cbDstLength;
        /// <summary>
        /// After conversion this holds the real PCM byte count, which sizes the returned array.
        /// </summary>
        public uint cbDstLengthUsed;
        public IntPtr dwDstUser;
        public IntPtr dwReservedDriver_0;
        public IntPtr dwReservedDriver_1;
        public IntPtr dwReservedDriver_2;
        public IntPtr dwReservedDriver_3;
        public IntPtr dwReservedDriver_4;
        public IntPtr dwReservedDriver_5;
        public IntPtr dwReservedDriver_6;
        public IntPtr dwReservedDriver_7;
        public IntPtr dwReservedDriver_8;
        public IntPtr dwReservedDriver_9;
    }

    /// <summary>
    /// 把一段原始 GSM 流解码为 PCM（interleaved 16-bit signed）。
    /// </summary>
    /// <param name="gsmBytes">GSM 原始数据</param>
    /// <param name="channels">声道数（一般 1）</param>
    /// <param name="sampleRate">采样率</param>
    /// <param name="blockAlign">GSM 帧块大小</param>
    /// <param name="samplesPerBlock">每个 GSM 块解码后的 PCM 采样数（为 0 时取 320）</param>
    /// <returns>PCM interleaved 16-bit signed 裸数据，失败返回 null</returns>
    internal static byte[] DecodeGsmToPcm(byte[] gsmBytes, ushort channels, uint sampleRate, ushort blockAlign, ushort samplesPerBlock)
    {
        // Empty or null input returns before any unmanaged memory is allocated.
        if (gsmBytes == null || gsmBytes.Length == 0) return null;
        // A zero blockAlign would make the alignment division below fail, so it is rejected early.
        if (blockAlign == 0) return null;
        // The default also keeps nAvgBytesPerSec from dividing by zero; with 8000 Hz, blockAlign
        // 65 and 320 samples, that field is 8000*65/320 = 1625.
        if (samplesPerBlock == 0) samplesPerBlock = 320;

        // 源格式（GSM 610，有 GSM610WAVEFORMAT 扩展）
        var srcStruct = new GSM610WAVEFORMAT
        {
            wfx = new WAVEFORMATEX
            {
                wFormatTag = WAVE_FORMAT_GSM610,
                nChannels = channels,
                nSamplesPerSec = sampleRate,
                nAvgBytesPerSec = sampleRate * blockAlign / samplesPerBlock,
                nBlockAlign = blockAlign,
                wBitsPerSample = 0,
                cbSize = 2
            },
            wSamplesPerBlock = samplesPerBlock
        };

        // 目标格式（PCM 16-bit）
        var dstStruct = new WAVEFORMATEX
        {
            wFormatTag = WAVE_FORMAT_PCM,
            nChannels = channels,
            nSamplesPerSec = sampleRate,
            nAvgBytesPerSec = sampleRate * channels * 2,
            nBlockAlign = (ushort)(channels * 2),
            wBitsPerSample = 16,
            cbSize = 0
        };

        // acmStreamOpen takes raw pointers, so both formats are copied into unmanaged blocks that
        // the finally clause frees.
        var srcPtr = Marshal.AllocHGlobal(Marshal.SizeOf<GSM610WAVEFORMAT>());
        var dstPtr = Marshal.AllocHGlobal(Marshal.SizeOf<WAVEFORMATEX>());

        // ACMSTREAMHEADER 结构体大小
        var headerSize = Marshal.SizeOf<ACMSTREAMHEADER>();
        // The header has to stay at one fixed address across prepare, convert and unprepare.
        var headerPtr = Marshal.AllocHGlobal(headerSize);
        
        // Zero handles and the prepared flag let the finally block release only what was actually
        // acquired.
        IntPtr hStream = IntPtr.Zero;
        IntPtr srcBuf = IntPtr.Zero;
        IntPtr dstBuf = IntPtr.Zero;
        bool prepared = false;

        try
        {
            Marshal.StructureToPtr(srcStruct, srcPtr, false);
            Marshal.StructureToPtr(dstStruct, dstPtr, false);

            // Open stream
            int hr = acmStreamOpen(out hStream, IntPtr.Zero, srcPtr, dstPtr, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, 0);
            if (hr != 0)
            {
                GameLog.E($"[WindowsAcmDecoder] acmStreamOpen 失败 hr=0x{hr:X8} (sr={sampleRate} ch={channels} ba={blockAlign} spb={samplesPerBlock})");
                return null;
            }

            // 按 blockAlign 对齐的输入长度
            var inputBytes = (uint)gsmBytes.Length;
            // Integer division drops a trailing partial block: 1000 bytes with blockAlign 65 gives
            // 15*65 = 975, and the last 25 bytes are ignored.
            var alignedInput = (inputBytes / blockAlign) * blockAlign;
            if (alignedInput == 0)
            {
                GameLog.E($"[WindowsAcmDecoder] GSM 数据长度 {inputBytes} < blockAlign {blockAlign}");
                return null;
            }

            // 查询输出缓冲
            hr = acmStreamSize(hStream, alignedInput, out var dstLen, ACM_STREAMSIZEF_SOURCE);
            // A zero output size counts as a failure even when hr is 0.
            if (hr != 0 || dstLen == 0)
            {
                GameLog.E($"[WindowsAcmDecoder] acmStreamSize 失败 hr=0x{hr:X8} dstLen={dstLen}");
                return null;
            }

            // 分配 src / dst 缓冲 + 拷贝 GSM 数据
            srcBuf = Marshal.AllocHGlobal((int)alignedInput);
            // This buffer is sized from the ACM estimate; the bytes actually written are read back
            // after conversion.
            dstBuf = Marshal.AllocHGlobal((int)dstLen);
            // Only the aligned prefix is copied, which matches cbSrcLength in the header.
            Marshal.Copy(gsmBytes, 0, srcBuf, (int)alignedInput);

            // 手动零初始化，避免 fdwStatus 含脏位触发 MMSYSERR_INVALPARAM
            for (int i = 0; i < headerSize; i++)
                Marshal.WriteByte(headerPtr, i, 0);

            // 构造 ACMSTREAMHEADER（只设必填字段，其余保持 0）
            var header = new ACMSTREAMHEADER
            {
                cbStruct = (uint)headerSize,
                pbSrc = srcBuf,
                cbSrcLength = alignedInput,
                pbDst = dstBuf,
                cbDstLength = dstLen
            };
            // Overwrites the zeroed block, so every field not set above stays 0.
            Marshal.StructureToPtr(header, headerPtr, false);

            hr = acmStreamPrepareHeader(hStream, headerPtr, 0);
            if (hr != 0)
            {
                GameLog.E($"[WindowsAcmDecoder] acmStreamPrepareHeader 失败 hr=0x{hr:X8} headerSize={headerSize} aligned={alignedInput} dstLen={dstLen}");
                return null;
            }
            // Set only after a successful prepare, so the finally clause never unprepares a header
            // that was not prepared.
            prepared = true;

            // Convert
            hr = acmStreamConvert(hStream, headerPtr, ACM_STREAMCONVERTF_BLOCKALIGN);
            if (hr != 0)
            {
                GameLog.E($"[WindowsAcmDecoder] acmStreamConvert 失败 hr=0x{hr:X8}");
                return null;
            }

            // 读回实际输出长度
            var actualLen = Marshal.PtrToStructure<ACMSTREAMHEADER>(headerPtr).cbDstLengthUsed;
            // The length is read from the unmanaged header, because ACM writes cbDstLengthUsed
            // there and not into the managed copy.
            var pcm = new byte[(int)actualLen];
            Marshal.Copy(dstBuf, pcm, 0, (int)actualLen);
            return pcm;
        }
        catch (Exception ex)
        {
            // Marshalling or allocation exceptions inside the try block are logged and turned into
            // a null result.
            GameLog.E("[WindowsAcmDecoder] 异常: " + ex.Message);
            return null;
        }
        finally
        {
            // The header is unprepared before the stream is closed, because it is still tied to
            // that stream handle.
            if (prepared && hStream != IntPtr.Zero)
                acmStreamUnprepareHeader(hStream, headerPtr, 0);
            if (hStream != IntPtr.Zero)
                acmStreamClose(hStream, 0);
            if (srcBuf != IntPtr.Zero) Marshal.FreeHGlobal(srcBuf);
            if (dstBuf != IntPtr.Zero) Marshal.FreeHGlobal(dstBuf);
            // These three blocks were allocated before the try, so they are freed without a check.
            Marshal.FreeHGlobal(headerPtr);
            Marshal.FreeHGlobal(srcPtr);
            Marshal.FreeHGlobal(dstPtr);
        }
    }
}
