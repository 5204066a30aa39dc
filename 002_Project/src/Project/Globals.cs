/*
 * Declares shared interop layouts and program-wide constants: two sequential structs that mirror
 * the Win32 process-launch structures, a PlayAudio record whose field order fixes its memory
 * offsets, and a static class of window message ids, query codes, encoding and format ids and
 * 32-bit status codes. Nothing here runs; other code only reads these values, except formMainHWnd,
 * a single static handle shared across the program.
 */
using System;
using System.Text;
using System.Runtime;
using System.Runtime.InteropServices;

namespace Project
{
    /// <summary>
    /// Sequential layout keeps the fields in declared order, so the struct matches the native
    /// PROCESS_INFORMATION that process creation fills in; reordering or adding fields would shift
    /// what the native side writes into each one.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct PROCESS_INFORMATION
    {
        public IntPtr hProcess;
        public IntPtr hThread;
        public int    dwProcessId;
        public int    dwThreadId;
    }

    /// <summary>
    /// Mirrors the native STARTUPINFO field for field; Win32 requires cb to hold the struct's byte
    /// size before it is passed, and wShowWindow and cbReserved2 must stay 16-bit to keep every
    /// later offset right.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct STARTUPINFO
    {
        public Int32  cb;
        public IntPtr lpReserved;
        public IntPtr lpDesktop;
        public IntPtr lpTitle;
        public Int32  dwX;
        public Int32  dwY;
        public Int32  dwXSize;
        public Int32  dwYSize;
        public Int32  dwXCountChars;
        public Int32  dwYCountChars;
        public Int32  dwFillAttribute;
        public Int32  dwFlags;
        public Int16  wShowWindow;
        public Int16  cbReserved2;
        public IntPtr lpReserved2;
        public IntPtr hStdInput;
        public IntPtr hStdOutput;
        public IntPtr hStdError;
    }

    /// <summary>
    /// Sequential layout makes the offset comments hold: four UInt32 fields put BitDepth at 0x10,
    /// and the next four 4-byte fields put TimeDuration at 0x20. Changing a field's type or order
    /// shifts every later offset.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct PAUDIO			// PlayAudio structure
    {
        public UInt32   Format;
        public UInt32   Encoding;
        public UInt32   Channels;
        public UInt32   SamplingFrequency;

        // 0x10
        public UInt32   BitDepth;
        /// <summary>
        /// InMemory is an Int32 flag rather than a bool, like DosLoader, so each keeps exactly 4
        /// bytes in this layout.
        /// </summary>
        public Int32    InMemory;

        public Int32    CurrentIndex;
        public UInt32   UniqueID;

        // 0x20
        public long TimeDuration;
        public long StreamSize;
        public long BufferPosition;

        public string FileName;

        public Int32    DosLoader;      // bool is 32 bit is correct

        public Int32    DriveLetter;

        public string RootDirectory;
    }

    static class Globals
    {
        /// <summary>
        /// WM_APP starts the Win32 message range an application may define for itself; every
        /// message below is an offset from it, so WM_PLAYDONE is 0x8001 and WM_LOADABORTED is
        /// 0x800A.
        /// </summary>
        public const int WM_APP           = 0x8000;

        public const int WM_PLAYDONE      = WM_APP + 1;                         // ( wParam, lParam)
        public const int WM_ERROR         = WM_APP + 2;
        public const int WM_UPDATETAG     = WM_APP + 3;
        public const int WM_LOADFILE      = WM_APP + 4;

        public const int WM_LOADDONE      = WM_APP + 5;
        public const int WM_LOADDONETAG   = WM_APP + 6;

        public const int WM_LOADABORTED   = WM_APP + 10;
        // ------------------
        public const int WM_NULL          = 0;

        /// <summary>
        /// NOP and PLAY share the value 0, so a query of 0 matches both names; STOP and PAUSE are 1
        /// and 2.
        /// </summary>
        public const UInt32 USER_QUERY_NOP   = 0;
        public const UInt32 USER_QUERY_PLAY  = 0;
        public const UInt32 USER_QUERY_STOP  = 1;
        public const UInt32 USER_QUERY_PAUSE = 2;

        //  [Encoding]
        public const UInt32 ENCODING_PCM     = 0x00000001;
        public const UInt32 ENCODING_FLOAT   = 0x00000003;
        public const UInt32 ENCODING_AIFF    = 0x00000016;       // AIFF_PCM
        public const UInt32 ENCODING_AIFC    = 0x00000017;
        public const UInt32 ENCODING_AIFS    = 0x00000018;       // AIFF_Stream
        public const UInt32 ENCODING_AIFL    = 0x00000019;
        public const UInt32 ENCODING_AIFZ    = 0x0000001D;
        public const UInt32 ENCODING_FLAC    = 0x00000024;       // FLAC
        public const UInt32 ENCODING_MP3     = 0x0000002A;       // MP3
        /// <summary>
        /// The DSD ids are successive powers of two, each double the one before: 0x40 for DSD64 up
        /// to 0x400 for DSD1024.
        /// </summary>
        public const UInt32 ENCODING_DSD64   = 0x00000040;
        public const UInt32 ENCODING_DSD128  = 0x00000080;
        public const UInt32 ENCODING_DSD256  = 0x00000100;
        public const UInt32 ENCODING_DSD512  = 0x00000200;
        public const UInt32 ENCODING_DSD1024 = 0x00000400;

        //Format Handle
        //FORMAT_WAVE
        public const UInt32 FORMAT_WAVE = 1;
        //FORMAT_AIFF
        public const UInt32 FORMAT_AIFF = 4;
        //FORMAT_FLAC
        public const UInt32 FORMAT_FLAC = 6;
        //FORMAT_MP3
        public const UInt32 FORMAT_MP3  = 12;
        //FORMAT_DSF
        public const UInt32 FORMAT_DSF  = 24;
        //FORMAT_DFF
        public const UInt32 FORMAT_DFF  = 25;

        /// <summary>
        /// Both are 32-bit markers: VARIABLE_BITRATE has every bit set except the lowest, and
        /// FLAG_FLOAT is the top bit alone.
        /// </summary>
        public const UInt32 VARIABLE_BITRATE = 0xFFFFFFFE;
        public const UInt32 FLAG_FLOAT       = 0x80000000;

        /// <summary>
        /// Its top three bits are set, the same high bits as the 0xE... customized error codes
        /// below.
        /// </summary>
        public const UInt32 WIN32_TO_NTSTATUS             = 0xE8000000;

        ////
        //// System return values
        ////

        public const UInt32 STATUS_THREAD_SUCCESS         = 0;
        /// <summary>
        /// In the NTSTATUS layout the top two bits give the severity and bit 29 marks a
        /// customer-defined code: 0x6... is informational, 0x2... success, 0xA... warning and
        /// 0xE... error, each with that bit set, while the 0xC... fatals are system error codes
        /// without it.
        /// </summary>
        public const UInt32 STATUS_THREAD_STARTING        = 0x60010000;
        public const UInt32 STATUS_THREAD_RUNNING         = 0x60010001;
        public const UInt32 STATUS_THREAD_ABORTED         = 0x60010002;
        public const UInt32 STATUS_THREAD_UNKNOW          = 0x6001000F;

        public const UInt32 STATUS_PLAYBACK_DONE          = 0x20000000;
        public const UInt32 STATUS_PLAYBACK_STOP          = 0x20000001;
        public const UInt32 STATUS_LOADING_DONE           = 0x20000002;        // Loading it one time
        public const UInt32 STATUS_LOADING_DONE_UPDATE    = 0x20000006;        // Auto Update Loading it
        public const UInt32 STATUS_LOADING_STOP           = 0x2000000A;

        /// <summary>
        /// Shares its low 16 bits, 0x0017, with STATUS_NO_MEMORY, but carries informational
        /// customer severity instead of system error severity.
        /// </summary>
        public const UInt32 STATUS_LOW_MEMORY             = 0x60000017;

        public const UInt32 STATUS_INVALID_FORMAT         = 0x60000024;

        private const uint STATUS_NON_STEREO              = 0xA0000004;
        public  const uint STATUS_UNSUPPORTED_FORMAT      = 0xA0000005;
        private const uint STATUS_INVALID_BIT_DEPTH       = 0xA0000006;
        private const uint STATUS_OBJECT_NOT_FOUND        = 0xA0000007;

        /// <summary>
        /// Same low bits as STATUS_COMMITMENT_LIMIT (0x012D), at warning customer severity.
        /// </summary>
        public  const uint STATUS_COMMIT_LIMIT            = 0xA000012D;

        // FLAC Decoder
        private const uint STATUS_INVALID_FLAC_FORMAT_1   = 0xA0001001;
        private const uint STATUS_INVALID_FLAC_FORMAT_2   = 0xA0001002;
        private const uint STATUS_INVALID_FLAC_FORMAT_3   = 0xA0001003;
        private const uint STATUS_INVALID_FLAC_FORMAT_4   = 0xA0001004;
        private const uint STATUS_INVALID_FLAC_FORMAT_5   = 0xA0001005;
        private const uint STATUS_INVALID_FLAC_FORMAT_6   = 0xA0001006;
        private const uint STATUS_INVALID_FLAC_FORMAT_7   = 0xA0001007;

        ////
        //// Customized Return Values
        ////

        public const UInt32 STATUS_CREATEPROCESS_FAIL     = 0xE0000008;

        public const UInt32 STATUS_PLAYBACK_ERROR         = 0xE0000009;

        public const UInt32 STATUS_LOADING_ERROR          = 0xE000000A;

        public const UInt32 STATUS_CREATEMAPPING_FAIL     = 0xE000000B;

        /// <summary>
        /// Low bits 0x0206 match STATUS_INVALID_BUFFER_SIZE; this is the customer error form.
        /// </summary>
        public const UInt32 STATUS_BUFFER_TOO_SMALL       = 0xE0000206;

        public const UInt32 STATUS_TRANSLATION_COMPLETE   = 0x00000120;

        ////
        //// Fatals
        ////
        public const UInt32 STATUS_INTERNAL_ERROR         = 0xC00000E5;
        public const UInt32 STATUS_OBJECT_TYPE_MISMATCH   = 0xC0000024;

        public const UInt32 STATUS_END_OF_FILE            = 0xC0000011;

        public const UInt32 STATUS_NO_MEMORY              = 0xC0000017;
        public const UInt32 STATUS_COMMITMENT_LIMIT       = 0xC000012D;

        public const UInt32 STATUS_OBJECT_NAME_COLLISION  = 0xC0000035;

        public const UInt32 STATUS_UNSUCCESSFUL           = 0xC0000001;
        public const UInt32 STATUS_INVALID_BUFFER_SIZE    = 0xC0000206;
        public const UInt32 STATUS_INVALID_PARAMETER      = 0xC000000D;

        /// <summary>
        /// The top bit alone gives warning severity without the customer bit.
        /// </summary>
        public const UInt32 STATUS_NO_MORE_FILES          = 0x80000006;        // NTSTATUS

        /// <summary>
        /// Static, so one handle is shared program-wide; it stays IntPtr.Zero until some code
        /// assigns it.
        /// </summary>
        public static IntPtr    formMainHWnd;  // WindowHandle
    }
}
