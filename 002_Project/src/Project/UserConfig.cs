/*
 * Keeps the player's settings in static fields: output engine, bit depth, truncation and
 * dithering, playback flags and the active skin's colors. ReadRegistry first creates a per-user
 * settings key if it is missing, then fills the fields from it. The properties and GetSkinColor
 * serve those fields to the rest of the program, and WriteRegistry saves only the engine, the
 * three playback flags, bit depth and skin name. Colors are set only through ChangeSkin, so
 * GetSkinColor returns Color.Empty until ReadRegistry or a SkinName assignment has applied a skin.
 * GetLastOptimization returns a date string only when the executable's last-write time equals the
 * stored Optimize value.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Project
{
    static class UserConfig
    {
        /// <summary>
        /// The numeric values double as engine ids in GetAudioEngine, so renumbering changes which
        /// id means which engine.
        /// </summary>
        public enum AUDIO_METHOD : int
        {
            PLAYER_WASAPI = 0,
            PLAYER_MME = 1,
            PLAYER_DS = 2,
        }

        /// <summary>
        /// Held only in memory: neither registry method loads or saves it, so it starts at TRUNCATE
        /// on every run.
        /// </summary>
        public enum TRUNC_METHOD : int
        {
            TRUNCATE = 0,
            ROUND = 1,
            RESIDUAL1 = 2,
            RESIDUAL2 = 3,
        }

        /// <summary>
        /// Like the truncation mode, never read from or written to the registry.
        /// </summary>
        public enum DITHER_METHOD : int
        {
            NO_DITHER = 0,
            TRIANGULAR = 1,
        }

        /// <summary>
        /// Raw Win32 values for CreateFile: read-data and read-attributes access, shared read,
        /// and open only if the file exists.
        /// </summary>
        private const int FILE_READ_DATA = 0x00000001;
        private const int FILE_READ_ATTRIBUTES = 0x00000080;
        private const int FILE_SHARE_READ = 0x00000001;
        private const int OPEN_EXISTING = 3;

        /// <summary>
        /// CreateFile returns INVALID_HANDLE_VALUE (-1) on failure, which GetLastOptimization tests
        /// before using the handle.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr CreateFile(string lpFileName, int dwDesiredAccess, int dwShareMode, int lpSecurityAttributes, int dwCreationDisposition, int dwFlagsAndAttributes, int hTemplateFile);

        /// <summary>
        /// Fills the three times as FILETIME values, read straight into longs, and returns 0 on
        /// failure.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern int GetFileTime(IntPtr hFile, ref long lpCreationTime, ref long lpLastAccessTime, ref long lpLastWriteTime);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern int CloseHandle(IntPtr hObject);

        //--------Cached user setting--------//
        private static AUDIO_METHOD uPlayMethod = AUDIO_METHOD.PLAYER_WASAPI;
        private static TRUNC_METHOD uTruncateMethod = TRUNC_METHOD.TRUNCATE;
        private static DITHER_METHOD uDithering = DITHER_METHOD.NO_DITHER;
        /// <summary>
        /// The executable's FILETIME as loaded from the Optimize value; it stays 0 until
        /// ReadRegistry finds that value, and this class never writes it back.
        /// </summary>
        private static long uOptimizeTime = 0;

        private static bool uPlayNext = false;
        private static bool uNextAlbum = false;
        private static bool uRepeat = false;
        private static bool uPhaseReverse = false;

        /// <summary>
        /// Starts at 24, but ReadRegistry never produces 24: every stored depth except 16 becomes
        /// 32.
        /// </summary>
        private static int uBitDepth = 24;
        /// <summary>
        /// A percentage from 0 to 100, changed only by SetProgressValue.
        /// </summary>
        private static int uProgressValue = 0;

        //--------GUI Skin--------//
        private static string uSkinName = string.Empty;
        /// <summary>
        /// Every color stays Color.Empty until ChangeSkin accepts a known skin name.
        /// </summary>
        private static Color uTextColor = Color.Empty;
        private static Color uBackColor = Color.Empty;
        private static Color uBoxColor = Color.Empty;
        private static Color uMenuColor = Color.Empty;
        private static Color uMenuBackground = Color.Empty;
        private static Color uMenuDisabled = Color.Empty;
        private static Color uCtrlColor = Color.Empty;
        private static Color uCtrlOver = Color.Empty;
        private static Color uCtrlHighlight = Color.Empty;
        private static Color uCtrlDisabled = Color.Empty;

        /// <summary>
        /// Value names under the settings key; Optimize is only read here, never written.
        /// </summary>
        private const string REG_PLAYMETHOD = "PlayMethod";
        private const string REG_PLAYNEXT = "PlayNext";
        private const string REG_NEXTALBUM = "NextAlbum";
        private const string REG_REPEAT = "Repeat";
        private const string REG_BITDEPTH = "BitDepth";
        private const string REG_OPTIMIZE = "Optimize";

        private const string REG_SKINNAME = "SkinName";
        /// <summary>
        /// These names are both the stored registry values and ChangeSkin's switch labels, and
        /// ListSkinName maps 1–4 onto them in this order.
        /// </summary>
        private const string SKIN_SABLE = "Sable";
        private const string SKIN_RED = "Red";
        private const string SKIN_GREEN = "Green";
        private const string SKIN_BLUE = "Blue";

        #region PublicProperty
        public static AUDIO_METHOD PlayMethod
        {
            get { return uPlayMethod; }
            set { uPlayMethod = value; }
        }
        public static bool PlayNext
        {
            get { return uPlayNext; }
            set { uPlayNext = value; }
        }
        public static bool NextAlbum
        {
            get { return uNextAlbum; }
            set { uNextAlbum = value; }
        }
        public static bool Repeat
        {
            get { return uRepeat; }
            set { uRepeat = value; }
        }
        public static int BitDepth
        {
            get { return uBitDepth; }
            set { uBitDepth = value; }
        }
        public static TRUNC_METHOD TruncateMethod
        {
            get { return uTruncateMethod; }
            set { uTruncateMethod = value; }
        }
        public static bool PhaseReverse
        {
            get { return uPhaseReverse; }
            set { uPhaseReverse = value; }
        }
        public static DITHER_METHOD Dithering
        {
            get { return uDithering; }
            set { uDithering = value; }
        }
        /// <summary>
        /// Recomputed on every read, so each access opens the executable file again.
        /// </summary>
        public static string Optimize
        {
            get { return GetLastOptimization(); }
        }
        public static string SkinName
        {
            get { return uSkinName; }
            // Goes through ChangeSkin and drops its result, so an unknown name leaves the current
            // name and colors unchanged.
            set { ChangeSkin(value); }
        }
        public static int ProgressValue
        {
            get { return uProgressValue; }
        }
        #endregion

        #region Progress_calcul
        /// <summary>
        /// Integer percent, capped at 100: 750 of 1000 gives 75000 / 1000 = 75, and 1200 of 1000
        /// gives 120, then 100. A MaxValue of 0 throws DivideByZeroException, and a negative result
        /// is not raised to 0.
        /// </summary>
        public static void SetProgressValue(long ActualValue, long MaxValue)
        {
            long ProgressVal;

            ProgressVal = ActualValue * 100;
            ProgressVal /= MaxValue;
            if (ProgressVal > 100) { ProgressVal = 100; }

            uProgressValue = (int)ProgressVal;
        }
        #endregion

        #region AssemblyOptimize
        /// <summary>
        /// Opens the running executable for reading, reads its last-write FILETIME and returns it
        /// as local date and time text. A failed open, a failed GetFileTime or a time that differs
        /// from the stored Optimize value all give an empty string.
        /// </summary>
        public static string GetLastOptimization()
        {
            string Path = Application.ExecutablePath;
            IntPtr hFile = IntPtr.Zero;
            hFile = CreateFile(Path, FILE_READ_DATA | FILE_READ_ATTRIBUTES, FILE_SHARE_READ, 0, OPEN_EXISTING, 0, 0);
            if (hFile.ToInt64() == -1) { return string.Empty; }

            long CreationTime = 0, LastAccessTime = 0, LastWriteTime = 0;
            int FileTimeResult = GetFileTime(hFile, ref CreationTime, ref LastAccessTime, ref LastWriteTime);
            // The handle is closed before the result is checked, so both the success path and the
            // failure path release it.
            CloseHandle(hFile);
            if (FileTimeResult == 0) { return string.Empty; }

            if (LastWriteTime != uOptimizeTime)
            {
                return string.Empty;
            }

            DateTime OptimizeDate = DateTime.FromFileTime(LastWriteTime);
            string OptimizeDateStr = OptimizeDate.ToString();
            // Removes the last three characters of the culture-dependent ToString text, whatever
            // they are; for example, text ending in 14:05:33 loses ":33".
            OptimizeDateStr = OptimizeDateStr.Substring(0, OptimizeDateStr.Length - 3);
            return OptimizeDateStr;
        }
        #endregion

        #region Color
        /// <summary>
        /// The indexes are 1-based and match GetSkinPreview: 1 Sable, 2 Red, 3 Green, 4 Blue; 0 or
        /// any other value gives an empty string.
        /// </summary>
        public static string ListSkinName(int index)
        {
            switch (index)
            {
                case 1:
                    return SKIN_SABLE;
                case 2:
                    return SKIN_RED;
                case 3:
                    return SKIN_GREEN;
                case 4:
                    return SKIN_BLUE;
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// For a known skin it sets all ten colors, then records the name and returns 1. An unknown
        /// name returns 0 before any field changes. Every skin uses the same gray text color (77,
        /// 77, 77), and its disabled-control color repeats its disabled-menu color.
        /// </summary>
        private static int ChangeSkin(string SkinName)
        {
            switch (SkinName)
            {
                case SKIN_SABLE:
                    uTextColor = Color.FromArgb(77, 77, 77);
                    uBackColor = Color.FromArgb(250, 245, 235);
                    uBoxColor = Color.FromArgb(163, 149, 103);
                    uMenuColor = Color.FromArgb(255, 255, 255);
                    uMenuBackground = Color.FromArgb(178, 163, 112);
                    uMenuDisabled = Color.FromArgb(199, 182, 125);
                    uCtrlColor = Color.FromArgb(178, 163, 112);
                    uCtrlOver = Color.FromArgb(196, 179, 124);
                    uCtrlHighlight = Color.FromArgb(156, 142, 98);
                    uCtrlDisabled = uMenuDisabled;
                    break;
                case SKIN_RED:
                    uTextColor = Color.FromArgb(77, 77, 77);
                    uBackColor = Color.FromArgb(244, 242, 242);
                    uBoxColor = Color.FromArgb(97, 31, 11);
                    uMenuColor = Color.FromArgb(230, 230, 245);
                    uMenuBackground = Color.FromArgb(115, 36, 13);
                    uMenuDisabled = Color.FromArgb(176, 60, 21);
                    uCtrlColor = Color.FromArgb(166, 56, 20);
                    uCtrlOver = Color.FromArgb(199, 67, 24);
                    uCtrlHighlight = Color.FromArgb(143, 49, 17);
                    uCtrlDisabled = uMenuDisabled;
                    break;
                case SKIN_GREEN:
                    uTextColor = Color.FromArgb(77, 77, 77);
                    uBackColor = Color.FromArgb(245, 247, 245);
                    uBoxColor = Color.FromArgb(65, 102, 87);
                    uMenuColor = Color.FromArgb(235, 235, 255);
                    uMenuBackground = Color.FromArgb(78, 122, 104);
                    uMenuDisabled = Color.FromArgb(111, 173, 147);
                    uCtrlColor = Color.FromArgb(95, 148, 126);
                    uCtrlOver = Color.FromArgb(109, 171, 145);
                    uCtrlHighlight = Color.FromArgb(80, 125, 106);
                    uCtrlDisabled = uMenuDisabled;
                    break;
                case SKIN_BLUE:
                    uTextColor = Color.FromArgb(77, 77, 77);
                    uBackColor = Color.FromArgb(244, 244, 250);
                    uBoxColor = Color.FromArgb(72, 94, 110);
                    uMenuColor = Color.FromArgb(235, 235, 255);
                    uMenuBackground = Color.FromArgb(78, 104, 122);
                    uMenuDisabled = Color.FromArgb(116, 154, 181);
                    uCtrlColor = Color.FromArgb(100, 134, 157);
                    uCtrlOver = Color.FromArgb(116, 155, 181);
                    uCtrlHighlight = Color.FromArgb(86, 116, 135);
                    uCtrlDisabled = uMenuDisabled;
                    break;
                default:
                    return 0;
            }

            uSkinName = SkinName;
            return 1;
        }

        /// <summary>
        /// Returns the cached color of the current skin; an identifier outside the switch gives
        /// Color.Empty.
        /// </summary>
        public static Color GetSkinColor(SkinColor identifier)
        {
            switch (identifier)
            {
                case SkinColor.TextColor:
                    return uTextColor;
                case SkinColor.BackColor:
                    return uBackColor;
                case SkinColor.BoxColor:
                    return uBoxColor;
                case SkinColor.MenuBackground:
                    return uMenuBackground;
                case SkinColor.MenuColor:
                    return uMenuColor;
                case SkinColor.MenuDisabled:
                    return uMenuDisabled;
                case SkinColor.CtrlColor:
                    return uCtrlColor;
                case SkinColor.CtrlOver:
                    return uCtrlOver;
                case SkinColor.CtrlHighlight:
                    return uCtrlHighlight;
                case SkinColor.CtrlDisabled:
                    return uCtrlDisabled;
                default:
                    return Color.Empty;
            }
        }

        /// <summary>
        /// Uses the same 1-based indexes as ListSkinName; an unknown index still yields the Sable
        /// image but returns 0, so only the return value shows whether the index was valid.
        /// </summary>
        public static int GetSkinPreview(int SkinIndex, out Image SkinImage)
        {
            switch (SkinIndex)
            {
                case 1:
                    SkinImage = Properties.Resources.SkinSable;
                    return 1;
                case 2:
                    SkinImage = Properties.Resources.SkinRed;
                    return 1;
                case 3:
                    SkinImage = Properties.Resources.SkinGreen;
                    return 1;
                case 4:
                    SkinImage = Properties.Resources.SkinBlue;
                    return 1;
                default:
                    SkinImage = Properties.Resources.SkinSable;
                    return 0;
            }
        }
        #endregion

        #region Registery
        /// <summary>
        /// Ids 0–2 return 0 and set Selected when the id matches the current play method. Available
        /// stays true except for WASAPI, which is marked unavailable when NtGetVersion reports a
        /// value below 0x0600.
        /// </summary>
        public static UInt32 GetAudioEngine(UInt32 EngineID, out bool Available, out bool Selected)
        {
            Available = true; Selected = false;
            UInt32 ver;
            // Only the engines of AUDIO_METHOD exist in this player; any other id ends the list.
            switch (EngineID)
            {
                case (UInt32)AUDIO_METHOD.PLAYER_WASAPI: //(0) WASAPI (Windows Vista+)
                    if (uPlayMethod == AUDIO_METHOD.PLAYER_WASAPI) { Selected = true; }
                    NT.Api.WinNT.NtGetVersion(out ver);
                    if (ver < 0x0600) { Available = false; }
                    break;
                case (UInt32)AUDIO_METHOD.PLAYER_MME: //(1) MME
                    if (uPlayMethod == AUDIO_METHOD.PLAYER_MME) { Selected = true; }
                    break;
                case (UInt32)AUDIO_METHOD.PLAYER_DS: //(2) DirectSound
                    if(uPlayMethod == AUDIO_METHOD.PLAYER_DS) { Selected = true; }
                    break;
                default:
                    return 0xC000000D; //STATUS_INVALID_PARAMETER
            }
            return 0; //STATUS_SUCCESS
        }

        //--------Write the user settings to the registry--------//
        public static int WriteRegistry()
        {
            const bool CHECKED = true;

            Microsoft.Win32.RegistryKey registryKey = Microsoft.Win32.Registry.CurrentUser;
            // OpenSubKey returns null when the key is absent, so this depends on ReadRegistry
            // having created it earlier.
            registryKey = registryKey.OpenSubKey(@"Software\Norsatra\Audio player", true);

            //PlayMethod
            switch (uPlayMethod)
            {
                // Engines are stored as text; ReadRegistry maps the same three strings back and
                // treats any other text as WASAPI.
                case AUDIO_METHOD.PLAYER_WASAPI:
                    registryKey.SetValue(REG_PLAYMETHOD, "Wasapi"); break;
                case AUDIO_METHOD.PLAYER_MME:
                    registryKey.SetValue(REG_PLAYMETHOD, "MME"); break;
                case AUDIO_METHOD.PLAYER_DS:
                    registryKey.SetValue(REG_PLAYMETHOD, "DirectSound"); break;
            }

            // Each flag is stored as DWORD 1 or 0, and ReadRegistry treats only 1 as true.
            if (uPlayNext == CHECKED) { registryKey.SetValue(REG_PLAYNEXT, 1, Microsoft.Win32.RegistryValueKind.DWord); }
            else { registryKey.SetValue(REG_PLAYNEXT, 0, Microsoft.Win32.RegistryValueKind.DWord); }

            if (uNextAlbum == CHECKED) { registryKey.SetValue(REG_NEXTALBUM, 1, Microsoft.Win32.RegistryValueKind.DWord); }
            else { registryKey.SetValue(REG_NEXTALBUM, 0, Microsoft.Win32.RegistryValueKind.DWord); }

            if (uRepeat == CHECKED) { registryKey.SetValue(REG_REPEAT, 1, Microsoft.Win32.RegistryValueKind.DWord); }
            else { registryKey.SetValue(REG_REPEAT, 0, Microsoft.Win32.RegistryValueKind.DWord); }

            //BitDepth
            switch (uBitDepth)
            {
                // Only 16, 24 or 32 is written, and any other depth leaves the old stored value; a
                // stored 24 reads back as 32.
                case 16:
                    registryKey.SetValue(REG_BITDEPTH, 16, Microsoft.Win32.RegistryValueKind.DWord); break;
                case 24:
                    registryKey.SetValue(REG_BITDEPTH, 24, Microsoft.Win32.RegistryValueKind.DWord); break;
                case 32:
                    registryKey.SetValue(REG_BITDEPTH, 32, Microsoft.Win32.RegistryValueKind.DWord); break;
            }

            //Skin Name
            registryKey.SetValue(REG_SKINNAME, uSkinName);

            registryKey.Close();
            return 1;
        }

        //--------Create the registry keys--------//
        private static int CreateKeys()
        {
            // CreateSubKey opens a key that already exists, so running this on every ReadRegistry
            // keeps the values already stored.
            Microsoft.Win32.RegistryKey PrimaryKey = Microsoft.Win32.Registry.CurrentUser;

            PrimaryKey = PrimaryKey.OpenSubKey("Software", true);
            PrimaryKey = PrimaryKey.CreateSubKey("Norsatra");
            PrimaryKey = PrimaryKey.CreateSubKey("Audio player");
            PrimaryKey.Close();

            return 1;
        }

        //--------Lit la base des registres--------//
        public static int ReadRegistry()
        {
            //--------Create keys if unavailable--------//
            CreateKeys();

            Microsoft.Win32.RegistryKey registryKey = Microsoft.Win32.Registry.CurrentUser;
            // Opened read-only, on the same path that WriteRegistry writes to.
            registryKey = registryKey.OpenSubKey(@"Software\Norsatra\Audio player", false);

            string PlayMethod = (string)registryKey.GetValue(REG_PLAYMETHOD, string.Empty);
            switch (PlayMethod)
            {
                case "Wasapi":
                    uPlayMethod = AUDIO_METHOD.PLAYER_WASAPI; break;
                case "MME":
                    uPlayMethod = AUDIO_METHOD.PLAYER_MME; break;
                case "DirectSound":
                    uPlayMethod = AUDIO_METHOD.PLAYER_DS; break;
                default:
                    uPlayMethod = AUDIO_METHOD.PLAYER_WASAPI; break;
            }

            // The (int) casts expect DWORD values; a string stored under one of these names would
            // make the cast throw InvalidCastException. PlayNext defaults to on, while NextAlbum
            // and Repeat default to off.
            int PlayNext = (int)registryKey.GetValue(REG_PLAYNEXT, 1);
            if (PlayNext == 1) { uPlayNext = true; } else { uPlayNext = false; }

            int NextAlbum = (int)registryKey.GetValue(REG_NEXTALBUM, 0);
            if (NextAlbum == 1) { uNextAlbum = true; } else { uNextAlbum = false; }

            int Repeat = (int)registryKey.GetValue(REG_REPEAT, 0);
            if (Repeat == 1) { uRepeat = true; } else { uRepeat = false; }

            // A missing value gives 0 and falls through to the default branch with 24 and any
            // other number, so only a stored 16 stays 16.
            int BitDepth = (int)registryKey.GetValue(REG_BITDEPTH, 0);
            switch (BitDepth)
            {
                case 16:
                    uBitDepth = 16; break;
                case 32:
                    uBitDepth = 32; break;
                default:
                    uBitDepth = 32; break;
            }

            // Read with no default because it may be absent; when it is present it must be a QWORD
            // for the (long) unboxing to succeed.
            object OptimizeValue = registryKey.GetValue(REG_OPTIMIZE);
            if (OptimizeValue != null) { uOptimizeTime = (long)OptimizeValue; }
            string SkinName = (string)registryKey.GetValue(REG_SKINNAME, string.Empty);
            // An empty or unrecognized name falls back to Sable, so the ChangeSkin call below
            // always gets a known name and fills every color.
            if (SkinName == SKIN_SABLE || SkinName == SKIN_RED || SkinName == SKIN_GREEN || SkinName == SKIN_BLUE)
            {
                uSkinName = SkinName;
            }
            else
            {
                uSkinName = SKIN_SABLE;
            }
            ChangeSkin(uSkinName);

            registryKey.Close();
            return 1;
        }
        #endregion
    }
}
