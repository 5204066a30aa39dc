/*
 * Runs the main window of an audio player: it turns mouse clicks, keys, app-command messages,
 * dropped files and WM_COPYDATA requests into calls on the static Playlist, UserConfig and IDTag
 * members, and shows their state in text boxes, button colours and the status line. When a
 * Playlist request returns 64, the form enters a locked wait state with a wait cursor. Window
 * messages handled in WndProc, such as load done, playlist created, play start, play done and
 * error, later release that state and continue the flow. Static flags such as uCtrlLocked,
 * uRemoteFiletoPlay and uAutoRemoteAction carry intent from a request to the message that
 * completes it. Several WinForms timers run the deferred steps: settling remote-control input,
 * reverting a browsed track, following album tracks, counting down remaining time, showing load
 * progress and dragging the borderless window.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using Valvinex.Properties;

namespace Valvinex;

public class FormMain : Form
{
	private const int SUCCESS = 1;

	private const int WM_APPCOMMAND = 793;

	private const int WM_COMMAND = 273;

	private const int SC_MINIMIZE = 61472;

	private const int WM_COPYDATA = 74;

	private const int WM_COPYGLOBALDATA = 73;

	/// <summary>
	/// The APPCOMMAND values below are the command codes that ExecuteCommand switches on, written
	/// there as literals after GET_APPCOMMAND_LPARAM extracts them.
	/// </summary>
	private const int APPCOMMAND_MEDIA_NEXTTRACK = 11;

	private const int APPCOMMAND_MEDIA_PREVIOUSTRACK = 12;

	private const int APPCOMMAND_MEDIA_STOP = 13;

	private const int APPCOMMAND_MEDIA_PLAY_PAUSE = 14;

	private const int APPCOMMAND_MEDIA_PLAY = 46;

	private const int APPCOMMAND_MEDIA_PAUSE = 47;

	private const int APPCOMMAND_MEDIA_CHANNEL_UP = 51;

	private const int APPCOMMAND_MEDIA_CHANNEL_DOWN = 52;

	private const int APPCOMMAND_BROWSER_REFRESH = 3;

	private const int APPCOMMAND_BROWSER_STOP = 4;

	private const int APPCOMMAND_BROWSER_BACKWARD = 1;

	private const int APPCOMMAND_BROWSER_FORWARD = 2;

	private const uint STATUS_SUCCESS = 0u;

	private const uint STATUS_FUNCTION_DISABLED = 2147483696u;

	private const uint STATUS_NO_MORE_ENTRIES = 2147483674u;

	private const uint STATUS_SEVERITY_ERROR = 3221225472u;

	/// <summary>
	/// Holds the status line text saved by CommandPause so that resuming can put it back.
	/// </summary>
	private static string uPreviousStatusInfo = null;

	/// <summary>
	/// Track ID last seen by TimerPlaybackAlbum_Tick; 0 means none has been recorded yet, and
	/// PlayStart and StartPlayback reset it to 0.
	/// </summary>
	private static uint uLastTrackID = 0u;

	/// <summary>
	/// Set when the remaining-time countdown could not get a valid position, so
	/// TimerRemainingTrackDuration_Tick keeps querying Playlist instead of counting down locally.
	/// </summary>
	private static bool uQuerySync = false;

	/// <summary>
	/// Created lazily by the cover picture click and recreated if the window was closed;
	/// UpdateCoverPicture only forwards to it while it is open.
	/// </summary>
	private static FormCover uCover = null;

	/// <summary>
	/// Set by remote next/previous commands so that the delayed TimerRemoteControl tick, through
	/// ButtonPlayPause_Click, restarts playback on the newly selected track instead of pausing.
	/// </summary>
	private static bool uAutoRemoteAction = false;

	/// <summary>
	/// Asks the next CreatedPlaylist or LoadDone handler to start playback once the pending load
	/// finishes; cleared whenever the request did not return 64.
	/// </summary>
	private static bool uRemoteFiletoPlay = false;

	private static bool uConfigLink_Enabled = true;

	private static bool uCtrlTrack_Enabled = false;

	private static bool uCtrlPrevious_Enabled = false;

	private static bool uCtrlNext_Enabled = false;

	private static bool uCtrlAlbum_Enabled = false;

	private static bool uCtrlAlbumNext_Enabled = true;

	private static bool uCtrlAlbumPrevious_Enabled = true;

	/// <summary>
	/// While true, most UI and remote commands are ignored; only stop still works.
	/// WaitCursorEnabled/Disabled and RefreshPSBbutton set and clear it.
	/// </summary>
	private static bool uCtrlLocked = false;

	/// <summary>
	/// True between drags, so the first mouse move of a drag records the start positions used by
	/// TimerMoveWindow_Tick.
	/// </summary>
	private static bool uNewMove = true;

	private static Point uInitialMouseLocation = default(Point);

	private static Point uInitialFormLocation = default(Point);

	/// <summary>
	/// The defaults here are replaced from the skin by RefreskSkin during load.
	/// </summary>
	private static Color uMenuColor = Color.FromArgb(255, 255, 255);

	private static Color uMenuDisabled = Color.FromArgb(220, 202, 138);

	private static Color uCtrlColor = Color.FromArgb(178, 163, 112);

	private static Color uCtrlOver = Color.FromArgb(160, 146, 100);

	private static Color uCtrlHighlight = Color.FromArgb(148, 135, 93);

	private static Color uCtrlDisabled = uMenuDisabled;

	/// <summary>
	/// Remaining track time in milliseconds, counted down 1000 per tick by
	/// TimerRemainingTrackDuration_Tick.
	/// </summary>
	private static int uDuration = 0;

	/// <summary>
	/// Blocks re-entry into TimerRemainingTrackDuration_Init, whose loop calls Application.DoEvents
	/// and could otherwise be entered again by another mouse move.
	/// </summary>
	private bool TimerRemainingTrackDuration_Lock = false;

	private IContainer components;

	private Label HtmlLink;

	private TextBox TxtArtist;

	private TextBox TxtTitle;

	private TextBox TxtAlbum;

	private Label MyMusicLink;

	private CheckBox CheckPlayNextTrack;

	private TextBox TxtAudio;

	private Timer TimerNext;

	private TextBox TxtTrack;

	private TextBox TxtComposer;

	private PictureBox PicBoxCover;

	private Label AboutLink;

	private Label StatusInfo;

	private TextBox TxtFormat;

	private Timer TimerRemoteControl;

	private ProgressBar ProgressLoadBar;

	private Timer TimerLoadProgress;

	private Label OptimizeFileLink;

	private Label ConfigLink;

	private Label LabelMusic;

	private Label LabelAudio;

	private Label LabelTrack;

	private Label LabelArtist;

	private Label LabelTitle;

	private Label LabelAlbum;

	private Label LabelComposer;

	private Label BorderTop;

	private Label BorderLeft;

	private Label mask4;

	private Label mask3;

	private Label mask2;

	private Label mask1;

	private CheckBox CheckRepeatAlbum;

	private CheckBox CheckPlayNextAlbum;

	private Label CtrlMinimize;

	private Label CtrlClose;

	private Timer TimerMoveWindow;

	private Label BorderTopB;

	private Label LabelInfo;

	private Label mask6;

	private Label mask5;

	private Label mask12;

	private Label mask11;

	private Label mask10;

	private Label mask9;

	private Label mask8;

	private Label mask7;

	private Label CtrlPause;

	private Label CtrlStop;

	private Label CtrlPlay;

	private Label CtrlAlbumPrevious;

	private Label CtrlAlbumNext;

	private Label CtrlPrevious;

	private Label CtrlNext;

	private Label CtrlTrack;

	private Label CtrlAlbum;

	private Label LabelVersion;

	private TextBox Line1;

	private Timer TimerPlaybackAlbum;

	private Label LabelDuration;

	private Timer TimerLoadAudioFile;

	private Timer TimerRemainingTrackDuration;

	private Label LabelTaskStatus;

	private Label LabelAligned;

	private ToolTip ToolTipAligned;

	private Label labelCache;

	private Label LabelHeap;

	/// <summary>
	/// Sends the private message numbers below to their handlers and returns each handler's int
	/// result, which is 1 for all except ExecuteCommand, as the message result; unhandled messages
	/// go to the base form.
	/// </summary>
	protected override void WndProc(ref Message m)
	{
		switch ((uint)m.Msg)
		{
		case 32769u:
			m.Result = (IntPtr)PlayStart();
			break;
		case 32770u:
			m.Result = (IntPtr)PlayDone();
			break;
		case 32771u:
			m.Result = (IntPtr)PlayAborted();
			break;
		case 32773u:
			m.Result = (IntPtr)LoadingFile((uint)(int)m.WParam);
			break;
		case 32775u:
			m.Result = (IntPtr)LoadDone((uint)(int)m.WParam);
			break;
		case 32772u:
			m.Result = (IntPtr)PlayNextStep();
			break;
		case 32781u:
			m.Result = (IntPtr)CreatedPlaylist();
			break;
		case 32779u:
			m.Result = (IntPtr)MemoryInit();
			break;
		case 32780u:
			m.Result = (IntPtr)MemoryInitDone();
			break;
		case 32776u:
			m.Result = (IntPtr)LoadAborted();
			break;
		case 33023u:
			m.Result = (IntPtr)PlayError();
			break;
		// Shows the WParam of this message as eight hex digits, for example 0x0000002A, in the
		// task status label.
		case 33022u:
			LabelTaskStatus.Text = "0x" + m.WParam.ToString("X8");
			m.Result = (IntPtr)1L;
			break;
		case 793u:
			m.Result = (IntPtr)ExecuteCommand(m.LParam);
			break;
		// WM_COPYDATA is handled for a file request and then still passed to the base WndProc.
		case 74u:
			m.Result = (IntPtr)CopyData(m.LParam);
			base.WndProc(ref m);
			break;
		default:
			base.WndProc(ref m);
			break;
		}
	}

	public FormMain()
	{
		InitializeComponent();
		Icon = Resources.IconApplication;
	}

	/// <summary>
	/// Loads settings from the registry before the check boxes are set from them. Setting Checked
	/// fires the CheckedChanged handlers, which write the values back and apply the check box
	/// rules.
	/// </summary>
	private void FormMain_Load(object sender, EventArgs e)
	{
		UserConfig.ReadRegistry();
		CtrlPlay.Text = string.Empty;
		CtrlPlay.Image = Resources.buttonPlayUp;
		CtrlStop.Text = string.Empty;
		CtrlStop.Image = Resources.buttonStopUp;
		CtrlPause.Text = string.Empty;
		CtrlPause.Image = Resources.buttonPauseUp;
		ProgressLoadBar.Visible = false;
		CheckPlayNextTrack.Checked = UserConfig.PlayNext;
		CheckPlayNextAlbum.Checked = UserConfig.NextAlbum;
		CheckRepeatAlbum.Checked = UserConfig.Repeat;
		string fileVersion = AssemblyInfo.FileVersion;
		StatusInfo.Text = "Norsatra Audio player v" + fileVersion;
		LabelVersion.Text = "Audio player v" + fileVersion;
		LabelVersion.ForeColor = Color.FromArgb(222, 222, 222);
		RefreskSkin();
		ToolTipAligned.SetToolTip(LabelAligned, "Data is at offset 512.");
		LabelAligned.Visible = false;
		LabelAligned.Text = "♫";
		LabelHeap.Text = "heap " + Memory.Heap.ToString("X10");
		labelCache.Text = "cache " + Memory.ProcessParameters.ToString("X10");
		// The window handle is published and registered only here, after the handle exists; the
		// background side can post the WndProc messages only once this has run.
		Globals.FormMainHWnd = Handle;
		UserConfig.RegisterHComm(Handle);
		// Starts a one-shot timer so that buffer setup and command-line loading run from the
		// message loop after the form is shown, not inside Load.
		TimerLoadAudioFile.Enabled = true;
	}

	/// <summary>
	/// Runs on FormClosing: stops playback without waiting, clears the published handle, pumps
	/// messages so "Quit..." paints, then saves settings.
	/// </summary>
	private void FormMain_Unload(object sender, EventArgs e)
	{
		bool QueryUser = false;
		Playlist.Stop(WaitForStop: false, ref QueryUser);
		Globals.FormMainHWnd = IntPtr.Zero;
		StatusInfo.Text = "Quit...";
		Application.DoEvents();
		UserConfig.WriteRegistry();
	}

	/// <summary>
	/// Locks the controls and shows the wait cursor until a completion message calls
	/// WaitCursorDisabled.
	/// </summary>
	private void WaitCursorEnabled()
	{
		uCtrlLocked = true;
		Application.UseWaitCursor = true;
		Cursor.Current = Cursors.WaitCursor;
	}

	private void WaitCursorDisabled()
	{
		Application.UseWaitCursor = false;
		Cursor.Current = Cursors.Default;
		uCtrlLocked = false;
	}

	/// <summary>
	/// Takes the high word of lParam and drops its top four bits, leaving the command code. For
	/// example, 0x000E0000 (917504, sent by the Space key) &gt;&gt; 16 gives 14, and 14 &amp; 0xFFF
	/// gives 14.
	/// </summary>
	private uint GET_APPCOMMAND_LPARAM(nint lParam)
	{
		uint num = (uint)(int)lParam;
		num >>= 16;
		return num & 0xFFF;
	}

	/// <summary>
	/// Runs one app command and returns 1 if it was handled or 0 if it was not; unknown codes
	/// return 0 so the caller can treat them as unprocessed.
	/// </summary>
	private int ExecuteCommand(nint AppCommand)
	{
		uint num = GET_APPCOMMAND_LPARAM(AppCommand);
		// While locked, only media stop (13) and browser stop (4) are accepted. They cancel any
		// pending remote-control action before stopping.
		if (uCtrlLocked)
		{
			if (num == 13 || num == 4)
			{
				TimerRemoteControl.Enabled = false;
				uAutoRemoteAction = false;
				ButtonStop_Click();
				return 1;
			}
			return 0;
		}
		int result = 1;
		switch (num)
		{
		case 46u:
			TimerRemoteControl.Enabled = false;
			uAutoRemoteAction = false;
			ButtonPlayPause_Click();
			RefreshPSBbutton();
			break;
		case 47u:
			TimerRemoteControl.Enabled = false;
			uAutoRemoteAction = false;
			ButtonPause_Click();
			RefreshPSBbutton();
			break;
		case 4u:
		case 13u:
			TimerRemoteControl.Enabled = false;
			uAutoRemoteAction = false;
			ButtonStop_Click();
			RefreshPSBbutton();
			break;
		case 3u:
		case 14u:
			ButtonPlayPause_Click();
			RefreshPSBbutton();
			break;
		// Previous and next restart the 2000 ms TimerRemoteControl on each press. A burst of
		// presses only moves the selection, and playback is restarted once, two seconds after the
		// last press.
		case 1u:
		case 12u:
			if (uCtrlPrevious_Enabled)
			{
				TimerRemoteControl.Enabled = false;
				uAutoRemoteAction = true;
				TimerRemoteControl.Enabled = true;
				ButtonPrevious_Click();
			}
			break;
		case 2u:
		case 11u:
			if (uCtrlNext_Enabled)
			{
				TimerRemoteControl.Enabled = false;
				uAutoRemoteAction = true;
				TimerRemoteControl.Enabled = true;
				ButtonNext_Click();
			}
			break;
		case 51u:
			TimerRemoteControl.Enabled = false;
			uAutoRemoteAction = true;
			TimerRemoteControl.Enabled = true;
			ButtonAlbumPrevious_Click();
			break;
		case 52u:
			TimerRemoteControl.Enabled = false;
			uAutoRemoteAction = true;
			TimerRemoteControl.Enabled = true;
			ButtonAlbumNext_Click();
			break;
		default:
			result = 0;
			break;
		}
		return result;
	}

	/// <summary>
	/// Fires once after remote browsing settles. If Playlist is in status 1, the state from which
	/// CommandPause pauses, ButtonPlayPause_Click sees uAutoRemoteAction set and restarts play on
	/// the selected track.
	/// </summary>
	private void TimerRemoteControl_Tick(object sender, EventArgs e)
	{
		TimerRemoteControl.Enabled = false;
		if (Playlist.QueryStatus(1u))
		{
			ButtonPlayPause_Click();
			RefreshPSBbutton();
		}
		uAutoRemoteAction = false;
	}

	private void ButtonPlay_Click()
	{
		if (!uCtrlLocked)
		{
			CommandPlay();
		}
	}

	/// <summary>
	/// Stop is the only button action not gated by uCtrlLocked, matching the locked path in
	/// ExecuteCommand.
	/// </summary>
	private void ButtonStop_Click()
	{
		CommandStop();
	}

	private void ButtonPause_Click()
	{
		if (!uCtrlLocked)
		{
			CommandPause();
		}
	}

	/// <summary>
	/// Toggles by Playlist status: status 0 starts playback; status 1 pauses, or restarts play when
	/// a remote browse is pending; status 2 goes to CommandPause, which resumes.
	/// </summary>
	private void ButtonPlayPause_Click()
	{
		if (uCtrlLocked)
		{
			return;
		}
		TimerRemoteControl.Enabled = false;
		if (Playlist.QueryStatus(0u))
		{
			CommandPlay();
		}
		else if (Playlist.QueryStatus(1u))
		{
			if (uAutoRemoteAction)
			{
				uAutoRemoteAction = false;
				CommandPlay();
			}
			else
			{
				CommandPause();
			}
		}
		else if (Playlist.QueryStatus(2u))
		{
			CommandPause();
		}
	}

	private void ButtonPrevious_Click()
	{
		if (!uCtrlLocked)
		{
			TrackPrevious();
		}
	}

	private void ButtonNext_Click()
	{
		if (!uCtrlLocked)
		{
			TrackNext();
		}
	}

	private void ButtonTrack_Click()
	{
		if (!uCtrlLocked)
		{
			CommandPlay();
		}
	}

	private void ButtonAlbumPrevious_Click()
	{
		if (!uCtrlLocked)
		{
			AlbumPrevious();
		}
	}

	private void ButtonAlbumNext_Click()
	{
		if (!uCtrlLocked)
		{
			AlbumNext();
		}
	}

	private void ButtonAlbum_Click()
	{
		if (!uCtrlLocked)
		{
			CommandAlbum();
		}
	}

	/// <summary>
	/// In status 0 starts playback directly. In status 1 stops and waits, then starts again, which
	/// plays the current Index. In status 2 resumes through CommandPause. TimerNext is disabled
	/// first so that a browse revert cannot undo the new selection.
	/// </summary>
	private void CommandPlay()
	{
		if (Playlist.QueryStatus(0u))
		{
			TimerNext.Enabled = false;
			StartPlayback();
			return;
		}
		if (Playlist.QueryStatus(1u))
		{
			TimerNext.Enabled = false;
			StopPlayback(WaitForStop: true, QueryUser: false);
			StartPlayback();
			return;
		}
		if (Playlist.QueryStatus(2u))
		{
			CommandPause();
		}
	}

	private void CommandStop()
	{
		StopPlayback(WaitForStop: false, QueryUser: true);
	}

	/// <summary>
	/// Pausing saves the status text and shows "Pause..."; resuming restores the saved text.
	/// </summary>
	private void CommandPause()
	{
		if (Playlist.QueryStatus(1u))
		{
			Playlist.Pause();
			uPreviousStatusInfo = StatusInfo.Text;
			StatusInfo.Text = "Pause...";
			RefreshPSBbutton();
		}
		else if (Playlist.QueryStatus(2u))
		{
			Playlist.Resume();
			StatusInfo.Text = uPreviousStatusInfo;
			// If the user browsed tracks while paused, the pending revert runs now instead of
			// after resume.
			if (TimerNext.Enabled)
			{
				TimerNext_Tick(null, null);
			}
			RefreshPSBbutton();
		}
	}

	/// <summary>
	/// Stops playback first when status 3 is reported. If CreateAlbum returns 64, the UI waits for
	/// the playlist-created message.
	/// </summary>
	private void CommandAlbum()
	{
		TimerNext.Enabled = false;
		if (Playlist.QueryStatus(3u))
		{
			StopPlayback(WaitForStop: true, QueryUser: false);
			RefreshPSBbutton();
		}
		uint num = Playlist.CreateAlbum();
		if (num == 64)
		{
			WaitCursorEnabled();
		}
	}

	/// <summary>
	/// Asks Playlist to play the current selection. A return of 0 means playback was accepted. The
	/// two other recognised codes start a single-file load or a CD buffer fill, each locking the UI
	/// on a return of 64. The checks are sequential, so a value returned by the single-file query
	/// is also tested against the CD code. The method always returns 0.
	/// </summary>
	private uint StartPlayback()
	{
		uint num = Playlist.QueryForPlay(out var LoadOperationType);
		if (num == 0)
		{
			// For load type 2, album track tracking starts with a 9000 ms first tick and a cleared
			// last track ID.
			if (LoadOperationType == 2)
			{
				uLastTrackID = 0u;
				TimerPlaybackAlbum.Interval = 9000;
				TimerPlaybackAlbum.Enabled = true;
			}
			RefreshNPbutton();
			RefreshPSBbutton();
		}
		if (num == 2147483657u)
		{
			num = Playlist.QueryForLoadSingleFile();
			if (num == 64)
			{
				WaitCursorEnabled();
				// LoadDone will call StartPlayback again once the file is loaded.
				uRemoteFiletoPlay = true;
			}
		}
		if (num == 2147483673u)
		{
			num = Playlist.QueryForCDBuffer();
			if (num == 64)
			{
				WaitCursorEnabled();
			}
		}
		return 0u;
	}

	/// <summary>
	/// Builds the status line from the play method and format, for example "Playing. MME shared " +
	/// frequency text + " 16bit 2ch PCM.". Play methods 0, 4 and 5 share the exclusive text, and
	/// any other method leaves the prefix empty.
	/// </summary>
	private uint SetPlaybackStatusInfo()
	{
		string text = Playlist.FriendlyFrequency(Playlist.SamplingFrequency);
		uint bitDepth = Playlist.BitDepth;
		text = text + " " + bitDepth + "bit 2ch PCM";
		uint playMethod = UserConfig.PlayMethod;
		string text2 = string.Empty;
		switch (playMethod)
		{
		case 0u:
		case 4u:
		case 5u:
			text2 = "Playing. Wasapi exclusive ";
			break;
		case 1u:
			text2 = "Playing. MME shared ";
			break;
		case 2u:
			text2 = "Playing. DirectSound shared ";
			break;
		case 3u:
			text2 = "Playing. Wasapi shared ";
			break;
		}
		StatusInfo.Text = text2 + text + '.';
		return 0u;
	}

	/// <summary>
	/// Resets the bar and polls progress every 300 ms; the bar becomes visible only on the first
	/// tick.
	/// </summary>
	private uint EnableLoadProgress()
	{
		ProgressLoadBar.Value = 0;
		TimerLoadProgress.Interval = 300;
		TimerLoadProgress.Enabled = true;
		return 0u;
	}

	private uint DisableLoadProgress()
	{
		TimerLoadProgress.Enabled = false;
		ProgressLoadBar.Visible = false;
		ProgressLoadBar.Value = 0;
		return 0u;
	}

	/// <summary>
	/// Progress values above 100 are clamped, because the ProgressBar maximum is left at its
	/// default of 100.
	/// </summary>
	private void TimerLoadProgress_Tick(object sender, EventArgs e)
	{
		int progressValue = Playlist.ProgressValue;
		if (progressValue > 100)
		{
			progressValue = 100;
		}
		ProgressLoadBar.Value = progressValue;
		ProgressLoadBar.Visible = true;
	}

	/// <summary>
	/// Fills the tag fields from IDTag after Playlist selects the current file's tag. A non-zero
	/// result from that call is returned at once and leaves every field unchanged.
	/// </summary>
	private uint UpdateTagInfo()
	{
		uint currentAudioFileTag = Playlist.GetCurrentAudioFileTag(out var AudioFile);
		if (currentAudioFileTag != 0)
		{
			return currentAudioFileTag;
		}
		TxtArtist.Text = IDTag.Artist;
		TxtTitle.Text = IDTag.Title;
		TxtAlbum.Text = IDTag.Album;
		TxtComposer.Text = IDTag.Composer;
		TxtAudio.Text = AudioFile;
		// The ♫ marker shows only when the audio data starts at offset 512, as its tooltip says.
		if (IDTag.DataOffset == 512)
		{
			LabelAligned.Visible = true;
		}
		else
		{
			LabelAligned.Visible = false;
		}
		// Shows a one-based position, for example "3/12" for Index 2 of 12; an empty playlist
		// shows nothing.
		if (Playlist.Count == 0)
		{
			TxtTrack.Text = string.Empty;
		}
		else
		{
			int num = Playlist.Index + 1;
			TxtTrack.Text = num.ToString() + '/' + Playlist.Count;
		}
		if (IDTag.TimeDuration == 0L)
		{
			LabelDuration.Text = string.Empty;
		}
		else
		{
			LabelDuration_TimeToText(IDTag.TimeDuration);
		}
		// Builds the format line from the non-zero fields only, for example 16-bit, 2 channels,
		// encoding 1 gives "<frequency> 16bit 2ch PCM ", with a trailing space.
		string text = string.Empty;
		if (IDTag.SamplingFrequency != 0)
		{
			uint samplingFrequency = IDTag.SamplingFrequency;
			text = Playlist.FriendlyFrequency(samplingFrequency) + ' ';
		}
		if (IDTag.BitDepth != 0)
		{
			text = text + IDTag.BitDepth + "bit ";
		}
		if (IDTag.BitRate != 0)
		{
			// A bit rate of 4294967294 is displayed as "var." instead of a number.
			if (IDTag.BitRate == 4294967294u)
			{
				text += "var.Kbit/s ";
			}
			else
			{
				text = text + IDTag.BitRate + "Kbit/s ";
			}
		}
		if (IDTag.Channels != 0)
		{
			text = text + IDTag.Channels + "ch ";
		}
		string friendlyEncoding = GetFriendlyEncoding(IDTag.Encoding);
		text = text + friendlyEncoding + ' ';
		TxtFormat.Text = text;
		return 0u;
	}

	/// <summary>
	/// Maps an encoding code to display text; 0 gives "Invalid encoding" and any unlisted code
	/// gives "UNKNOWN".
	/// </summary>
	private string GetFriendlyEncoding(uint Encoding)
	{
		string result = string.Empty;
		switch (Encoding)
		{
		case 1u:
			result = "PCM";
			break;
		case 2u:
			result = "CD";
			break;
		case 4u:
			result = "CD emphasis";
			break;
		case 3u:
			result = "FLOAT";
			break;
		case 22u:
			result = "AIFF";
			break;
		case 23u:
			result = "AIFF-C";
			break;
		case 24u:
			result = "AIFF-C/sowt";
			break;
		case 25u:
			result = "AIFF-C/float";
			break;
		case 29u:
			result = "AIFF-C/????";
			break;
		case 36u:
			result = "PCM(flac)";
			break;
		case 42u:
			result = "MP3";
			break;
		case 64u:
			result = "DSD64";
			break;
		case 128u:
			result = "DSD128";
			break;
		case 256u:
			result = "DSD256";
			break;
		case 512u:
			result = "DSD512";
			break;
		case 1024u:
			result = "DSD1024";
			break;
		case 0u:
			result = "Invalid encoding";
			break;
		default:
			result = "UNKNOWN";
			break;
		}
		return result;
	}

	/// <summary>
	/// Always refreshes the small cover. It returns 3221225473 when no cover window exists or it
	/// was closed, and otherwise forwards the update to that window.
	/// </summary>
	private uint UpdateCoverPicture()
	{
		PicBoxCover.Image = Playlist.Cover;
		if (uCover == null)
		{
			return 3221225473u;
		}
		if (uCover.IsDisposed)
		{
			return 3221225473u;
		}
		uCover.UpdateCoverPicture();
		return 0u;
	}

	/// <summary>
	/// Playlist.Stop may set QueryUser through ref. When it comes back true, the tags are re-read
	/// and the status reports a new playlist; otherwise it shows "Stopped.".
	/// </summary>
	private uint StopPlayback(bool WaitForStop, bool QueryUser)
	{
		Playlist.Stop(WaitForStop, ref QueryUser);
		TimerPlaybackAlbum.Enabled = false;
		StatusInfo.Text = "Stoping...";
		if (QueryUser)
		{
			UpdateTagInfo();
			StatusInfo.Text = "A new playlist was created.";
		}
		else
		{
			StatusInfo.Text = "Stopped.";
		}
		return 0u;
	}

	/// <summary>
	/// Handles the playlist-created message: refreshes info and buttons, unlocks, and starts
	/// playback if a remote file or next album asked for it.
	/// </summary>
	private int CreatedPlaylist()
	{
		UpdateUserInfoAfterDragAndDrop();
		RefreshPSBbutton();
		RefreshNPbutton();
		WaitCursorDisabled();
		if (uRemoteFiletoPlay)
		{
			uRemoteFiletoPlay = false;
			CommandPlay();
		}
		return 1;
	}

	private int MemoryInit()
	{
		StatusInfo.Text = "Init memory...";
		EnableLoadProgress();
		return 1;
	}

	private int MemoryInitDone()
	{
		DisableLoadProgress();
		StatusInfo.Text = string.Empty;
		return 1;
	}

	/// <summary>
	/// A count of 1 reports a single file; any other count, including 0, reports an album.
	/// </summary>
	private int LoadingFile(uint NumberOfFiles)
	{
		if (NumberOfFiles == 1)
		{
			StatusInfo.Text = "Loading file...";
		}
		else
		{
			StatusInfo.Text = "Loading album...";
		}
		EnableLoadProgress();
		return 1;
	}

	/// <summary>
	/// Handles the play-start message. For album playback it starts track tracking with a 9000 ms
	/// first tick, then unlocks and redraws the status and buttons.
	/// </summary>
	private int PlayStart()
	{
		uLastTrackID = 0u;
		if (Playlist.PlaybackAlbum)
		{
			TimerPlaybackAlbum.Interval = 9000;
			TimerPlaybackAlbum.Enabled = true;
		}
		WaitCursorDisabled();
		SetPlaybackStatusInfo();
		RefreshPSBbutton();
		RefreshNPbutton();
		return 1;
	}

	/// <summary>
	/// A non-zero WParam means the load produced a new duration, which is shown from
	/// Playlist.CurrentTimeDuration.
	/// </summary>
	private int LoadDone(uint UpdateTimeDuration)
	{
		DisableLoadProgress();
		StatusInfo.Text = string.Empty;
		if (UpdateTimeDuration != 0)
		{
			LabelDuration_TimeToText(Playlist.CurrentTimeDuration);
		}
		WaitCursorDisabled();
		if (uRemoteFiletoPlay)
		{
			uRemoteFiletoPlay = false;
			StartPlayback();
		}
		return 1;
	}

	private int PlayNextStep()
	{
		StartPlayback();
		return 1;
	}

	/// <summary>
	/// Handles an aborted load: hides progress, unlocks the UI and redraws the play/stop/pause
	/// buttons.
	/// </summary>
	private int LoadAborted()
	{
		DisableLoadProgress();
		StatusInfo.Text = "Stopped.";
		WaitCursorDisabled();
		RefreshPSBbutton();
		RefreshPSBbutton();
		return 1;
	}

	private int PlayAborted()
	{
		StatusInfo.Text = "Stopped.";
		RefreshPSBbutton();
		RefreshNPbutton();
		return 1;
	}

	/// <summary>
	/// Advances to the next track when "play next track" is on. It returns STATUS_FUNCTION_DISABLED
	/// when the option is off and STATUS_NO_MORE_ENTRIES at the last index, for example Index 11 of
	/// Count 12.
	/// </summary>
	private uint GoPlayNextTrack()
	{
		if (!CheckPlayNextTrack.Checked)
		{
			return 2147483696u;
		}
		int num = Playlist.Index;
		int count = Playlist.Count;
		if (num + 1 == count)
		{
			return 2147483674u;
		}
		num++;
		Playlist.Index = num;
		UpdateTagInfo();
		StartPlayback();
		return 0u;
	}

	/// <summary>
	/// Restarts the playlist from index 0, but only when both repeat and play-next-track are
	/// checked.
	/// </summary>
	private uint GoRepeatAlbum()
	{
		if (!(CheckRepeatAlbum.Checked && CheckPlayNextTrack.Checked))
		{
			return 2147483696u;
		}
		Playlist.Index = 0;
		UpdateTagInfo();
		StartPlayback();
		return 0u;
	}

	/// <summary>
	/// Returns 0 whatever NextPreviousAlbum reports, so PlayDone's chain ends here once both
	/// options are on.
	/// </summary>
	private uint GoPlayNextAlbum()
	{
		if (!(CheckPlayNextAlbum.Checked && CheckPlayNextTrack.Checked))
		{
			return 2147483696u;
		}
		NextPreviousAlbum(1, StartPlayback: true);
		return 0u;
	}

	/// <summary>
	/// Handles end of playback: tries next track, then next album, then repeat album, and stops at
	/// the first that returns 0. "Stopped." is shown only if all three decline.
	/// </summary>
	private int PlayDone()
	{
		TimerNext.Enabled = false;
		Playlist.RestorePlaylist();
		if (GoPlayNextTrack() != 0 && GoPlayNextAlbum() != 0 && GoRepeatAlbum() != 0)
		{
			StatusInfo.Text = "Stopped.";
		}
		RefreshNPbutton();
		RefreshPSBbutton();
		return 1;
	}

	/// <summary>
	/// Reads a file path sent by another process. It sets the play-on-load flag before
	/// QueryInitialize and clears it unless the request returned 64. The message result is always
	/// 1.
	/// </summary>
	private int CopyData(nint CopyDataStruct)
	{
		uint num = Playlist.ReceiveRemoteFiletoPlay(CopyDataStruct, out var FileToPlay);
		if (num == 0)
		{
			uRemoteFiletoPlay = true;
			num = Playlist.QueryInitialize(FileToPlay);
			if (num != 64)
			{
				uRemoteFiletoPlay = false;
			}
		}
		return 1;
	}

	/// <summary>
	/// Handles the error message: unlocks the UI, fetches the last error and shows it in a message
	/// box captioned with the code in hex.
	/// </summary>
	private int PlayError()
	{
		StatusInfo.Text = "Stopped.";
		WaitCursorDisabled();
		RefreshPSBbutton();
		string errorInfo;
		uint lastError = Playlist.GetLastError(out errorInfo);
		MessageBoxIcon icon = MessageBoxIcon.Exclamation;
		// Picks the icon from the top two bits of the code: 00 or 01 gives information, 10 gives a
		// warning (for example 0x80000030), and 11 gives an error icon.
		switch (lastError & 0xC0000000u)
		{
		case 0u:
		case 1073741824u:
			icon = MessageBoxIcon.Asterisk;
			break;
		case 2147483648u:
			icon = MessageBoxIcon.Exclamation;
			break;
		case 3221225472u:
			icon = MessageBoxIcon.Hand;
			break;
		}
		string caption = "Status: 0x" + lastError.ToString("X8");
		MessageBox.Show(errorInfo, caption, MessageBoxButtons.OK, icon);
		return 1;
	}

	/// <summary>
	/// Accepts only file drops, as a copy.
	/// </summary>
	private void FormMain_DragEnter(object sender, DragEventArgs e)
	{
		if (e.Data.GetDataPresent(DataFormats.FileDrop))
		{
			e.Effect = DragDropEffects.Copy;
		}
		else
		{
			e.Effect = DragDropEffects.None;
		}
	}

	/// <summary>
	/// One dropped file goes to QueryInitialize, several go to QueryInitializeSelection. The
	/// play-on-load flag is not set, so a drop loads without playing.
	/// </summary>
	private void FormMain_DragDrop(object sender, DragEventArgs e)
	{
		string[] array = (string[])e.Data.GetData(DataFormats.FileDrop);
		int num = array.Length;
		if (num == 0)
		{
			return;
		}
		uint num2;
		if (num == 1)
		{
			string fileToPlay = array[0];
			num2 = Playlist.QueryInitialize(fileToPlay);
			if (num2 == 64)
			{
				WaitCursorEnabled();
				return;
			}
		}
		else
		{
			num2 = Playlist.QueryInitializeSelection(array);
			if (num2 == 64)
			{
				WaitCursorEnabled();
			}
		}
	}

	/// <summary>
	/// The first time, the "Drag..." hint starting with 'D' is hidden, or replaced by the beta
	/// version text. Then tags and cover are refreshed, and the cover is skipped if reading tags
	/// failed.
	/// </summary>
	private uint UpdateUserInfoAfterDragAndDrop()
	{
		if (LabelInfo.Text[0] == 'D')
		{
			LabelInfo.Visible = false;
			if (AssemblyInfo.Beta)
			{
				LabelInfo.Text = "Version Beta " + AssemblyInfo.BetaVersion;
				LabelInfo.Visible = true;
			}
		}
		uint num = UpdateTagInfo();
		if (num != 0)
		{
			return num;
		}
		UpdateCoverPicture();
		return 0u;
	}

	/// <summary>
	/// Keeps the option rules: next album and repeat need play-next-track, so clearing it clears
	/// both. Each Checked change fires that box's own handler, which saves it to UserConfig.
	/// </summary>
	private void checkPlayNext_CheckedChanged(object sender, EventArgs e)
	{
		bool playNext = CheckPlayNextTrack.Checked;
		UserConfig.PlayNext = playNext;
		if (!playNext)
		{
			CheckPlayNextAlbum.Checked = false;
			CheckRepeatAlbum.Checked = false;
		}
		Playlist.PlayNextTrackChange(playNext);
	}

	/// <summary>
	/// Next album and repeat are mutually exclusive, and either one turns play-next-track on.
	/// </summary>
	private void checkPlayAlbum_CheckedChanged(object sender, EventArgs e)
	{
		bool nextAlbum = CheckPlayNextAlbum.Checked;
		UserConfig.NextAlbum = nextAlbum;
		if (nextAlbum)
		{
			CheckPlayNextTrack.Checked = true;
			CheckRepeatAlbum.Checked = false;
		}
	}

	private void checkRepeat_CheckedChanged(object sender, EventArgs e)
	{
		bool repeat = CheckRepeatAlbum.Checked;
		UserConfig.Repeat = repeat;
		if (repeat)
		{
			CheckPlayNextTrack.Checked = true;
			CheckPlayNextAlbum.Checked = false;
		}
	}

	/// <summary>
	/// A right click passes false to ExploreFolder; any other button passes true.
	/// </summary>
	private void MyMusicLink_MouseClick(object sender, MouseEventArgs e)
	{
		bool explore = true;
		if (e.Button == MouseButtons.Right)
		{
			explore = false;
		}
		Kernel.ExploreFolder(explore);
	}

	private void OptimizeFileLink_Click(object sender, EventArgs e)
	{
		Kernel.Win32CreateProcess("Optimize.exe", PEB.ProcessFolderDOS, null);
	}

	private void htmlLink_Click(object sender, EventArgs e)
	{
		string startInfo = "http://www.norsatra.example/";
		Process.Start(startInfo);
	}

	/// <summary>
	/// Enables every navigation button, then disables by position. An empty list disables next,
	/// previous and track; Index 0 disables previous; the last index, for example 4 of 5, disables
	/// next. CD playback also disables the album buttons.
	/// </summary>
	private uint RefreshNPbutton()
	{
		CtrlNext_Enabled(value: true);
		CtrlPrevious_Enabled(value: true);
		CtrlTrack_Enabled(value: true);
		CtrlAlbumPrevious_Enabled(value: true);
		CtrlAlbumNext_Enabled(value: true);
		CtrlAlbum_Enabled(value: true);
		if (Playlist.Count == 0)
		{
			CtrlNext_Enabled(value: false);
			CtrlPrevious_Enabled(value: false);
			CtrlTrack_Enabled(value: false);
		}
		else if (Playlist.Index == 0)
		{
			CtrlPrevious_Enabled(value: false);
		}
		if (Playlist.Index + 1 == Playlist.Count)
		{
			CtrlNext_Enabled(value: false);
		}
		if (Playlist.PalyBackFromCDDA)
		{
			CtrlAlbumPrevious_Enabled(value: false);
			CtrlAlbumNext_Enabled(value: false);
			CtrlAlbum_Enabled(value: false);
		}
		return 0u;
	}

	/// <summary>
	/// The status checks are separate ifs, not else-ifs, so a later match overrides an earlier one.
	/// Status 16 locks the controls, status 1 unlocks them, and status 0 unlocks them and
	/// re-enables the configuration link.
	/// </summary>
	private uint RefreshPSBbutton()
	{
		if (Playlist.QueryStatus(16u))
		{
			CtrlPlay.BackColor = Color.FromArgb(112, 112, 112);
			CtrlPlay.Image = Resources.buttonPlayUp;
			uCtrlLocked = true;
			ConfigLink_Enabled(value: false);
		}
		if (Playlist.QueryStatus(2u))
		{
			CtrlPlay.BackColor = uCtrlColor;
			CtrlPlay.Image = Resources.buttonPlayUp;
			CtrlPause.Image = Resources.buttonPauseDown;
		}
		if (Playlist.QueryStatus(1u))
		{
			CtrlPlay.BackColor = uCtrlHighlight;
			CtrlPlay.Image = Resources.buttonPlayDown;
			CtrlPause.BackColor = uCtrlColor;
			CtrlPause.Image = Resources.buttonPauseUp;
			uCtrlLocked = false;
			ConfigLink_Enabled(value: false);
		}
		if (Playlist.QueryStatus(0u))
		{
			CtrlPlay.BackColor = uCtrlColor;
			CtrlPlay.Image = Resources.buttonPlayUp;
			CtrlPause.BackColor = uCtrlColor;
			CtrlPause.Image = Resources.buttonPauseUp;
			uCtrlLocked = false;
			ConfigLink_Enabled(value: true);
		}
		return 0u;
	}

	/// <summary>
	/// Returns 2147483695 while locked and does nothing on an empty playlist. TimerNext is
	/// restarted around the switch, as with track browsing.
	/// </summary>
	private uint AlbumPrevious()
	{
		if (uCtrlLocked)
		{
			return 2147483695u;
		}
		if (Playlist.Count == 0)
		{
			return 0u;
		}
		TimerNext.Enabled = false;
		NextPreviousAlbum(-1);
		TimerNext.Enabled = true;
		return 0u;
	}

	private uint AlbumNext()
	{
		if (uCtrlLocked)
		{
			return 2147483695u;
		}
		if (Playlist.Count == 0)
		{
			return 0u;
		}
		TimerNext.Enabled = false;
		NextPreviousAlbum(1);
		TimerNext.Enabled = true;
		return 0u;
	}

	/// <summary>
	/// Finds the neighbouring folder in Direction (+1 or -1) and asks Playlist to load it. With
	/// StartPlayback it sets the play-on-load flag, which is cleared again unless QueryInitialize
	/// returned 64. Any failure code is passed back.
	/// </summary>
	private uint NextPreviousAlbum(int Direction, bool StartPlayback = false)
	{
		uint nextFolder = Playlist.GetNextFolder(out var FolderName, out var TrackCountInFolder, Direction);
		if (nextFolder != 0)
		{
			return nextFolder;
		}
		if (StartPlayback)
		{
			uRemoteFiletoPlay = true;
		}
		nextFolder = Playlist.QueryInitialize(FolderName, TrackCountInFolder);
		if (nextFolder != 64)
		{
			uRemoteFiletoPlay = false;
			return nextFolder;
		}
		return 0u;
	}

	/// <summary>
	/// Moves the selection by one without changing what plays; TimerNext, after 5000 ms, or a play
	/// command decides what happens next. The remaining-time countdown stops because it belonged to
	/// the old track.
	/// </summary>
	private uint TrackNext()
	{
		if (uCtrlLocked)
		{
			return 2147483695u;
		}
		TimerNext.Enabled = false;
		TimerRemainingTrackDuration.Enabled = false;
		int num = Playlist.Index;
		num++;
		Playlist.Index = num;
		UpdateTagInfo();
		RefreshNPbutton();
		TimerNext.Enabled = true;
		return 0u;
	}

	private uint TrackPrevious()
	{
		if (uCtrlLocked)
		{
			return 2147483695u;
		}
		TimerNext.Enabled = false;
		TimerRemainingTrackDuration.Enabled = false;
		int num = Playlist.Index;
		num--;
		Playlist.Index = num;
		UpdateTagInfo();
		RefreshNPbutton();
		TimerNext.Enabled = true;
		return 0u;
	}

	/// <summary>
	/// Runs the browse revert: unless in status 0, it calls Playlist.RestorePlaylist and redraws
	/// tags, buttons and cover.
	/// </summary>
	private void TimerNext_Tick(object sender, EventArgs e)
	{
		TimerNext.Enabled = false;
		if (!Playlist.QueryStatus(0u))
		{
			Playlist.RestorePlaylist();
			UpdateTagInfo();
			RefreshNPbutton();
			RefreshPSBbutton();
			UpdateCoverPicture();
		}
	}

	/// <summary>
	/// Follows track changes during album playback. While the reported track ID is unchanged it
	/// re-polls every 1000 ms. When it changes, the next tick is scheduled TimeToNext ms ahead, the
	/// playing track is updated in Playlist, and the tags follow. The timer stays on only while
	/// QueryState is true.
	/// </summary>
	private void TimerPlaybackAlbum_Tick(object sender, EventArgs e)
	{
		TimerPlaybackAlbum.Enabled = false;
		Playlist.QueryTimeToNextTrack(out var TimeToNext, out var TrackID, out var QueryState);
		if (TrackID == uLastTrackID)
		{
			TimerPlaybackAlbum.Interval = 1000;
			TimerPlaybackAlbum.Enabled = QueryState;
			if (QueryState)
			{
				return;
			}
		}
		else
		{
			// WinForms rejects a timer Interval of 0 or less, so a non-positive time falls back to
			// 330 ms.
			if (TimeToNext <= 0)
			{
				TimeToNext = 330;
			}
			TimerPlaybackAlbum.Interval = TimeToNext;
			TimerPlaybackAlbum.Enabled = QueryState;
			// The first ID seen after a reset is only recorded, so no track change is reported for
			// it.
			if (uLastTrackID == 0)
			{
				uLastTrackID = TrackID;
			}
			if (TrackID != uLastTrackID)
			{
				uLastTrackID = TrackID;
				int num = Playlist.SetPlaybackTrack(TrackID);
				if (num == 1)
				{
					TimerRemainingTrackDuration.Enabled = false;
					UpdateTagInfo();
				}
			}
		}
	}

	/// <summary>
	/// Creates the cover window on first use or after it was closed, then shows it.
	/// </summary>
	private void pBoxCover_Click(object sender, EventArgs e)
	{
		if (uCover == null)
		{
			uCover = new FormCover();
		}
		if (uCover.IsDisposed)
		{
			uCover = new FormCover();
		}
		uCover.Show();
		uCover.BringToFront();
	}

	private void LabelAbout_Click(object sender, EventArgs e)
	{
		FormAbout formAbout = new FormAbout();
		formAbout.ShowDialog();
	}

	/// <summary>
	/// Stores the flag that ConfigLink_Click checks and shows the link as active or greyed.
	/// </summary>
	private uint ConfigLink_Enabled(bool value)
	{
		bool flag = true;
		uConfigLink_Enabled = value;
		if (value)
		{
			if (value == flag)
			{
				ConfigLink.ForeColor = uMenuColor;
				ConfigLink.Cursor = Cursors.Hand;
			}
		}
		else
		{
			ConfigLink.ForeColor = uMenuDisabled;
			ConfigLink.Cursor = Cursors.Default;
		}
		return 0u;
	}

	/// <summary>
	/// Opens the configuration dialog. After OK, the status shows the version and chosen play
	/// method, and the skin is re-applied only when the skin name changed.
	/// </summary>
	private void ConfigLink_Click(object sender, EventArgs e)
	{
		if (!uConfigLink_Enabled)
		{
			return;
		}
		string skinName = UserConfig.SkinName;
		FormConfig formConfig = new FormConfig();
		DialogResult dialogResult = formConfig.ShowDialog();
		if (dialogResult == DialogResult.Cancel)
		{
			return;
		}
		string text = "Audio player v" + base.ProductVersion;
		uint playMethod = UserConfig.PlayMethod;
		switch (playMethod)
		{
		case 0u:
			text += " - Wasapi";
			break;
		case 4u:
			text += " - Wasapi timer";
			break;
		case 5u:
			text += " - Wasapi hybrid";
			break;
		case 1u:
			text += " - MME";
			break;
		case 2u:
			text += " - DirectSound";
			break;
		case 3u:
			text += " - Wasapi shared";
			break;
		}
		StatusInfo.Text = text;
		if (skinName != UserConfig.SkinName)
		{
			RefreskSkin();
			RefreshNPbutton();
		}
	}

	/// <summary>
	/// Reloads all skin colours into the static fields and the controls. The mask labels take the
	/// window background colour.
	/// </summary>
	private uint RefreskSkin()
	{
		uMenuDisabled = UserConfig.GetSkinColor(SkinColor.MenuDisabled);
		uCtrlOver = UserConfig.GetSkinColor(SkinColor.CtrlOver);
		uCtrlHighlight = UserConfig.GetSkinColor(SkinColor.CtrlHighlight);
		uCtrlDisabled = UserConfig.GetSkinColor(SkinColor.CtrlDisabled);
		uMenuColor = UserConfig.GetSkinColor(SkinColor.MenuColor);
		MyMusicLink.ForeColor = uMenuColor;
		OptimizeFileLink.ForeColor = uMenuColor;
		ConfigLink.ForeColor = uMenuColor;
		CheckPlayNextTrack.ForeColor = uMenuColor;
		CheckPlayNextAlbum.ForeColor = uMenuColor;
		CheckRepeatAlbum.ForeColor = uMenuColor;
		AboutLink.ForeColor = uMenuColor;
		HtmlLink.ForeColor = uMenuColor;
		Color skinColor = UserConfig.GetSkinColor(SkinColor.MenuBackground);
		MyMusicLink.BackColor = skinColor;
		OptimizeFileLink.BackColor = skinColor;
		ConfigLink.BackColor = skinColor;
		CheckPlayNextTrack.BackColor = skinColor;
		CheckPlayNextAlbum.BackColor = skinColor;
		CheckRepeatAlbum.BackColor = skinColor;
		AboutLink.BackColor = skinColor;
		HtmlLink.BackColor = skinColor;
		LabelVersion.BackColor = skinColor;
		PicBoxCover.BackColor = UserConfig.GetSkinColor(SkinColor.BoxColor);
		BorderTopB.BackColor = skinColor;
		BorderLeft.BackColor = skinColor;
		// The track and album labels get their text colour only here, because CtrlTrack_Enabled
		// and CtrlAlbum_Enabled change only cursor and background.
		CtrlTrack.ForeColor = uMenuColor;
		CtrlPrevious.ForeColor = uMenuColor;
		CtrlNext.ForeColor = uMenuColor;
		CtrlAlbumPrevious.ForeColor = uMenuColor;
		CtrlAlbum.ForeColor = uMenuColor;
		CtrlAlbumNext.ForeColor = uMenuColor;
		uCtrlColor = UserConfig.GetSkinColor(SkinColor.CtrlColor);
		CtrlPlay.BackColor = uCtrlColor;
		CtrlStop.BackColor = uCtrlColor;
		CtrlPause.BackColor = uCtrlColor;
		CtrlTrack.BackColor = uCtrlColor;
		CtrlPrevious.BackColor = uCtrlColor;
		CtrlNext.BackColor = uCtrlColor;
		CtrlAlbumPrevious.BackColor = uCtrlColor;
		CtrlAlbum.BackColor = uCtrlColor;
		CtrlAlbumNext.BackColor = uCtrlColor;
		Color skinColor2 = UserConfig.GetSkinColor(SkinColor.TextColor);
		LabelMusic.ForeColor = skinColor2;
		LabelArtist.ForeColor = skinColor2;
		LabelTitle.ForeColor = skinColor2;
		LabelAlbum.ForeColor = skinColor2;
		LabelComposer.ForeColor = skinColor2;
		LabelAudio.ForeColor = skinColor2;
		LabelTrack.ForeColor = skinColor2;
		StatusInfo.ForeColor = skinColor2;
		TxtArtist.ForeColor = skinColor2;
		TxtTitle.ForeColor = skinColor2;
		TxtAlbum.ForeColor = skinColor2;
		TxtComposer.ForeColor = skinColor2;
		TxtAudio.ForeColor = skinColor2;
		TxtTrack.ForeColor = skinColor2;
		LabelDuration.ForeColor = skinColor2;
		TxtFormat.ForeColor = skinColor2;
		Color skinColor3 = UserConfig.GetSkinColor(SkinColor.BackColor);
		TxtArtist.BackColor = skinColor3;
		TxtTitle.BackColor = skinColor3;
		TxtAlbum.BackColor = skinColor3;
		TxtComposer.BackColor = skinColor3;
		TxtAudio.BackColor = skinColor3;
		TxtTrack.BackColor = skinColor3;
		LabelDuration.BackColor = skinColor3;
		TxtFormat.BackColor = skinColor3;
		BackColor = skinColor3;
		mask1.BackColor = skinColor3;
		mask2.BackColor = skinColor3;
		mask3.BackColor = skinColor3;
		mask4.BackColor = skinColor3;
		mask5.BackColor = skinColor3;
		mask6.BackColor = skinColor3;
		mask7.BackColor = skinColor3;
		mask8.BackColor = skinColor3;
		mask9.BackColor = skinColor3;
		mask10.BackColor = skinColor3;
		mask11.BackColor = skinColor3;
		mask12.BackColor = skinColor3;
		return 0u;
	}

	private void CtrlMinimize_MouseEnter(object sender, EventArgs e)
	{
		CtrlMinimize.BackColor = SystemColors.ControlLight;
	}

	private void CtrlMinimize_MouseLeave(object sender, EventArgs e)
	{
		CtrlMinimize.BackColor = SystemColors.Window;
	}

	private void CtrlMinimize_Click(object sender, EventArgs e)
	{
		base.WindowState = FormWindowState.Minimized;
	}

	private void CtrlClose_MouseEnter(object sender, EventArgs e)
	{
		CtrlClose.BackColor = SystemColors.ControlLight;
	}

	private void CtrlClose_MouseLeave(object sender, EventArgs e)
	{
		CtrlClose.BackColor = SystemColors.Window;
	}

	private void CtrlClose_Click(object sender, EventArgs e)
	{
		Close();
	}

	private void BorderTop_MouseMove(object sender, MouseEventArgs e)
	{
		Form_MouseMove(null, e);
	}

	private void BorderTopB_MouseMove(object sender, MouseEventArgs e)
	{
		Form_MouseMove(null, e);
	}

	/// <summary>
	/// A move without the left button refreshes the saved mouse and form positions and re-arms
	/// uNewMove. During a drag the positions stay fixed, and each move schedules a 60 ms
	/// reposition.
	/// </summary>
	private void Form_MouseMove(object nullObject, MouseEventArgs e)
	{
		if (uNewMove)
		{
			uNewMove = false;
			uInitialMouseLocation = Control.MousePosition;
			uInitialFormLocation = Location;
		}
		if (e.Button == MouseButtons.Left)
		{
			TimerMoveWindow.Enabled = true;
		}
		else
		{
			uNewMove = true;
		}
	}

	/// <summary>
	/// Places the form at its start position plus the mouse movement since the drag began, for
	/// example a form at (100,100) with the mouse moved by (+30,-10) goes to (130,90).
	/// </summary>
	private void TimerMoveWindow_Tick(object sender, EventArgs e)
	{
		TimerMoveWindow.Enabled = false;
		int num = Control.MousePosition.X - uInitialMouseLocation.X;
		int num2 = Control.MousePosition.Y - uInitialMouseLocation.Y;
		Location = new Point
		{
			X = uInitialFormLocation.X + num,
			Y = uInitialFormLocation.Y + num2
		};
	}

	/// <summary>
	/// Stores the enabled flag checked by the mouse handlers and shows the button as active, with
	/// menu colour and hand cursor, or as disabled.
	/// </summary>
	private uint CtrlPrevious_Enabled(bool value)
	{
		bool flag = true;
		uCtrlPrevious_Enabled = value;
		if (value)
		{
			if (value == flag)
			{
				CtrlPrevious.ForeColor = uMenuColor;
				CtrlPrevious.Cursor = Cursors.Hand;
			}
		}
		else
		{
			CtrlPrevious.ForeColor = uCtrlDisabled;
			CtrlPrevious.Cursor = Cursors.Default;
		}
		return 0u;
	}

	private uint CtrlNext_Enabled(bool value)
	{
		bool flag = true;
		uCtrlNext_Enabled = value;
		if (value)
		{
			if (value == flag)
			{
				CtrlNext.ForeColor = uMenuColor;
				CtrlNext.Cursor = Cursors.Hand;
			}
		}
		else
		{
			CtrlNext.ForeColor = uCtrlDisabled;
			CtrlNext.Cursor = Cursors.Default;
		}
		return 0u;
	}

	/// <summary>
	/// Disabling resets the background to the button colour so that no hover or pressed colour is
	/// left behind.
	/// </summary>
	private uint CtrlTrack_Enabled(bool value)
	{
		bool flag = true;
		uCtrlTrack_Enabled = value;
		if (value)
		{
			if (value == flag)
			{
				CtrlTrack.Cursor = Cursors.Hand;
			}
		}
		else
		{
			CtrlTrack.BackColor = uCtrlColor;
			CtrlTrack.Cursor = Cursors.Default;
		}
		return 0u;
	}

	private uint CtrlAlbum_Enabled(bool value)
	{
		bool flag = true;
		uCtrlAlbum_Enabled = value;
		if (value)
		{
			if (value == flag)
			{
				CtrlAlbum.Cursor = Cursors.Hand;
			}
		}
		else
		{
			CtrlAlbum.BackColor = uCtrlColor;
			CtrlAlbum.Cursor = Cursors.Default;
		}
		return 0u;
	}

	private uint CtrlAlbumPrevious_Enabled(bool value)
	{
		bool flag = true;
		uCtrlAlbumPrevious_Enabled = value;
		if (value)
		{
			if (value == flag)
			{
				CtrlAlbumPrevious.ForeColor = uMenuColor;
				CtrlAlbumPrevious.Cursor = Cursors.Hand;
			}
		}
		else
		{
			CtrlAlbumPrevious.ForeColor = uCtrlDisabled;
			CtrlAlbumPrevious.Cursor = Cursors.Default;
		}
		return 0u;
	}

	private uint CtrlAlbumNext_Enabled(bool value)
	{
		bool flag = true;
		uCtrlAlbumNext_Enabled = value;
		if (value)
		{
			if (value == flag)
			{
				CtrlAlbumNext.ForeColor = uMenuColor;
				CtrlAlbumNext.Cursor = Cursors.Hand;
			}
		}
		else
		{
			CtrlAlbumNext.ForeColor = uCtrlDisabled;
			CtrlAlbumNext.Cursor = Cursors.Default;
		}
		return 0u;
	}

	private void CtrlPlay_MouseDown(object sender, MouseEventArgs e)
	{
		CtrlPlay.BackColor = uCtrlHighlight;
	}

	private void ctrlPlay_MouseUp(object sender, MouseEventArgs e)
	{
		ButtonPlay_Click();
		RefreshPSBbutton();
	}

	private void CtrlStop_MouseDown(object sender, MouseEventArgs e)
	{
		CtrlStop.BackColor = uCtrlHighlight;
	}

	private void CtrlStop_MouseUp(object sender, MouseEventArgs e)
	{
		ButtonStop_Click();
		RefreshPSBbutton();
		CtrlStop.BackColor = uCtrlColor;
	}

	private void CtrlPause_MouseDown(object sender, MouseEventArgs e)
	{
		CtrlPause.BackColor = uCtrlHighlight;
	}

	private void CtrlPause_MouseUp(object sender, MouseEventArgs e)
	{
		ButtonPause_Click();
		RefreshPSBbutton();
	}

	private void CtrlPrevious_MouseDown(object sender, MouseEventArgs e)
	{
		if (uCtrlPrevious_Enabled && e.Button == MouseButtons.Left)
		{
			CtrlPrevious.BackColor = uCtrlHighlight;
		}
	}

	private void CtrlPrevious_MouseUp(object sender, MouseEventArgs e)
	{
		if (uCtrlPrevious_Enabled && e.Button == MouseButtons.Left)
		{
			ButtonPrevious_Click();
			CtrlPrevious.BackColor = uCtrlColor;
		}
	}

	private void CtrlNext_MouseDown(object sender, MouseEventArgs e)
	{
		if (uCtrlNext_Enabled && e.Button == MouseButtons.Left)
		{
			CtrlNext.BackColor = uCtrlHighlight;
		}
	}

	private void CtrlNext_MouseUp(object sender, MouseEventArgs e)
	{
		if (uCtrlNext_Enabled && e.Button == MouseButtons.Left)
		{
			ButtonNext_Click();
			CtrlNext.BackColor = uCtrlColor;
		}
	}

	private void CtrlTrack_MouseDown(object sender, MouseEventArgs e)
	{
		if (e.Button == MouseButtons.Left && uCtrlTrack_Enabled)
		{
			CtrlTrack.BackColor = uCtrlHighlight;
		}
	}

	/// <summary>
	/// Highlights Play and plays the selected track.
	/// </summary>
	private void CtrlTrack_MouseUp(object sender, MouseEventArgs e)
	{
		if (e.Button != MouseButtons.Left || !uCtrlTrack_Enabled)
		{
			return;
		}
		CtrlPlay.BackColor = uCtrlHighlight;
		ButtonTrack_Click();
		RefreshPSBbutton();
		CtrlTrack.BackColor = uCtrlColor;
	}

	private void CtrlAlbum_MouseDown(object sender, MouseEventArgs e)
	{
		if (e.Button == MouseButtons.Left && uCtrlAlbum_Enabled)
		{
			CtrlAlbum.BackColor = uCtrlHighlight;
		}
	}

	/// <summary>
	/// While locked, the album click does nothing except reset the button colour.
	/// </summary>
	private void CtrlAlbum_MouseUp(object sender, MouseEventArgs e)
	{
		if (e.Button != MouseButtons.Left || !uCtrlAlbum_Enabled)
		{
			return;
		}
		if (!uCtrlLocked)
		{
			CtrlPlay.BackColor = uCtrlHighlight;
			ButtonAlbum_Click();
		}
		CtrlAlbum.BackColor = uCtrlColor;
	}

	private void CtrlAlbumPrevious_MouseDown(object sender, MouseEventArgs e)
	{
		if (e.Button == MouseButtons.Left)
		{
			CtrlAlbumPrevious.BackColor = uCtrlHighlight;
		}
	}

	private void CtrlAlbumPrevious_MouseUp(object sender, MouseEventArgs e)
	{
		if (e.Button == MouseButtons.Left)
		{
			ButtonAlbumPrevious_Click();
			CtrlAlbumPrevious.BackColor = uCtrlColor;
		}
	}

	private void CtrlAlbumNext_MouseDown(object sender, MouseEventArgs e)
	{
		if (e.Button == MouseButtons.Left)
		{
			CtrlAlbumNext.BackColor = uCtrlHighlight;
		}
	}

	private void CtrlAlbumNext_MouseUp(object sender, MouseEventArgs e)
	{
		if (e.Button == MouseButtons.Left)
		{
			ButtonAlbumNext_Click();
			CtrlAlbumNext.BackColor = uCtrlColor;
		}
	}

	private void CtrlPlay_MouseEnter(object sender, EventArgs e)
	{
		CtrlPlay.BackColor = uCtrlOver;
	}

	private void CtrlPlay_MouseLeave(object sender, EventArgs e)
	{
		CtrlPlay.BackColor = uCtrlColor;
	}

	private void CtrlStop_MouseEnter(object sender, EventArgs e)
	{
		CtrlStop.BackColor = uCtrlOver;
	}

	private void ctrlStop_MouseLeave(object sender, EventArgs e)
	{
		CtrlStop.BackColor = uCtrlColor;
	}

	/// <summary>
	/// While in status 2, the pause button keeps its colour on hover.
	/// </summary>
	private void CtrlPause_MouseEnter(object sender, EventArgs e)
	{
		if (!Playlist.QueryStatus(2u))
		{
			CtrlPause.BackColor = uCtrlOver;
		}
	}

	private void CtrlPause_MouseLeave(object sender, EventArgs e)
	{
		if (!Playlist.QueryStatus(2u))
		{
			CtrlPause.BackColor = uCtrlColor;
		}
	}

	private void CtrlTrack_MouseEnter(object sender, EventArgs e)
	{
		if (uCtrlTrack_Enabled)
		{
			CtrlTrack.BackColor = uCtrlOver;
		}
	}

	private void CtrlTrack_MouseLeave(object sender, EventArgs e)
	{
		CtrlTrack.BackColor = uCtrlColor;
	}

	private void CtrlPrevious_MouseEnter(object sender, EventArgs e)
	{
		if (uCtrlPrevious_Enabled)
		{
			CtrlPrevious.BackColor = uCtrlOver;
		}
	}

	private void CtrlPrevious_MouseLeave(object sender, EventArgs e)
	{
		CtrlPrevious.BackColor = uCtrlColor;
	}

	private void CtrlNext_MouseEnter(object sender, EventArgs e)
	{
		if (uCtrlNext_Enabled)
		{
			CtrlNext.BackColor = uCtrlOver;
		}
	}

	private void CtrlNext_MouseLeave(object sender, EventArgs e)
	{
		CtrlNext.BackColor = uCtrlColor;
	}

	private void CtrlAlbumPrevious_MouseEnter(object sender, EventArgs e)
	{
		CtrlAlbumPrevious.BackColor = uCtrlOver;
	}

	private void CtrlAlbumPrevious_MouseLeave(object sender, EventArgs e)
	{
		CtrlAlbumPrevious.BackColor = uCtrlColor;
	}

	private void CtrlAlbum_MouseEnter(object sender, EventArgs e)
	{
		if (uCtrlAlbum_Enabled)
		{
			CtrlAlbum.BackColor = uCtrlOver;
		}
	}

	private void CtrlAlbum_MouseLeave(object sender, EventArgs e)
	{
		CtrlAlbum.BackColor = uCtrlColor;
	}

	private void CtrlAlbumNext_MouseEnter(object sender, EventArgs e)
	{
		CtrlAlbumNext.BackColor = uCtrlOver;
	}

	private void CtrlAlbumNext_MouseLeave(object sender, EventArgs e)
	{
		CtrlAlbumNext.BackColor = uCtrlColor;
	}

	/// <summary>
	/// KeyPreview lets the form see keys first. Space becomes the media play/pause command (see
	/// below), and Escape stops unless in status 0.
	/// </summary>
	private void FormMain_KeyDown(object sender, KeyEventArgs e)
	{
		switch (e.KeyData)
		{
		case Keys.Space:
		{
			// 917504 is 0x000E0000, which GET_APPCOMMAND_LPARAM turns into command 14.
			int num = 917504;
			ExecuteCommand(num);
			break;
		}
		case Keys.Escape:
			if (!Playlist.QueryStatus(0u))
			{
				StopPlayback(WaitForStop: false, QueryUser: false);
			}
			break;
		}
	}

	/// <summary>
	/// Moves focus to the one-pixel read-only Line1, so that a check box never keeps keyboard
	/// focus.
	/// </summary>
	private void CheckPlayNext_Enter(object sender, EventArgs e)
	{
		Line1.Focus();
	}

	private void CheckPlayAlbum_enter(object sender, EventArgs e)
	{
		Line1.Focus();
	}

	private void CheckRepeat_Enter(object sender, EventArgs e)
	{
		Line1.Focus();
	}

	/// <summary>
	/// Starts the remaining-time countdown aligned to the system clock, then takes the duration
	/// from Playlist. If the query fails, sync mode is set and the tick keeps querying.
	/// </summary>
	private void TimerRemainingTrackDuration_Init()
	{
		if (TimerRemainingTrackDuration_Lock)
		{
			return;
		}
		TimerRemainingTrackDuration_Lock = true;
		// Every pass computes the millisecond within the current second (num3) and a target 880 ms
		// into that second in file-time ticks (num2). Below 600 ms it first pumps messages. Below
		// 900 ms it passes the target to DelayToAbsoluteTime and starts the 1000 ms timer. At 900
		// ms or later it pumps and tries again in the next second. Example: at x.250 s it pumps,
		// then targets x.880 s.
		while (true)
		{
			long num = DateTime.Now.ToFileTimeUtc();
			long num2 = num / 10000;
			long num3 = num2 / 1000;
			num3 *= 1000;
			num3 = num2 - num3;
			num2 = num;
			num2 /= 10000L;
			num2 /= 1000L;
			num2 *= 1000L;
			num2 *= 10000L;
			num2 += 8800000L;
			if (num3 < 600)
			{
				Application.DoEvents();
			}
			if (num3 < 900)
			{
				Playlist.DelayToAbsoluteTime(num2);
				TimerRemainingTrackDuration.Enabled = true;
				break;
			}
			Application.DoEvents();
		}
		Playlist.QueryPlaybackInformation(out var Duration, out var QueryState, out var PositionSamples);
		uDuration = Duration;
		if (!QueryState)
		{
			uQuerySync = true;
		}
		else
		{
			uQuerySync = false;
			LabelDuration_TimeToText(Duration * 10000L);
		}
		TimerRemainingTrackDuration_Lock = false;
	}

	/// <summary>
	/// Treats Duration as a file time in 100 ns ticks, so a zero-based duration becomes a clock
	/// time. Example: 3,725,000 ms × 10000 gives 1:02:05. Under one hour it shows "mm:ss". Whole
	/// days are not shown.
	/// </summary>
	private void LabelDuration_TimeToText(long Duration)
	{
		DateTime dateTime = DateTime.FromFileTimeUtc(Duration);
		if (dateTime.Hour == 0)
		{
			LabelDuration.Text = dateTime.ToString("mm:ss");
		}
		else
		{
			LabelDuration.Text = dateTime.ToString("H:mm:ss");
		}
	}

	/// <summary>
	/// Stops itself outside status 1 and pauses while a browse revert is pending.
	/// </summary>
	private void TimerRemainingTrackDuration_Tick(object sender, EventArgs e)
	{
		if (!Playlist.QueryStatus(1u))
		{
			TimerRemainingTrackDuration.Enabled = false;
		}
		if (TimerNext.Enabled)
		{
			return;
		}
		if (uQuerySync)
		{
			Playlist.QueryPlaybackInformation(out var Duration, out var QueryState, out var PositionSamples);
			if (!QueryState)
			{
				return;
			}
			// While the position query still returns a non-zero value, that value divided by 1000,
			// if 0 to 3, shows as "-0:0n". Once the value is 0, sync ends and the duration becomes
			// the countdown start.
			int num = PositionSamples;
			if (num != 0)
			{
				num /= 1000;
				if (num == 3 || num == 2 || num == 1 || num == 0)
				{
					LabelDuration.Text = "-0:0" + num;
				}
				return;
			}
			uQuerySync = false;
			uDuration = Duration;
		}
		else
		{
			// Counts down one second per tick and stops at 0.
			uDuration -= 1000;
			if (uDuration <= 0)
			{
				uDuration = 0;
				TimerRemainingTrackDuration.Enabled = false;
			}
		}
		LabelDuration_TimeToText(uDuration * 10000L);
	}

	/// <summary>
	/// Hovering over the duration during status 1 starts the countdown, unless it is already
	/// running or a browse revert is pending.
	/// </summary>
	private void LblDuration_MouseMove(object sender, MouseEventArgs e)
	{
		if (!Playlist.QueryStatus(1u))
		{
			return;
		}
		if (!TimerNext.Enabled && !TimerRemainingTrackDuration.Enabled)
		{
			TimerRemainingTrackDuration_Init();
		}
	}

	/// <summary>
	/// Runs once after load. If PcmBuffer setup fails, it shows the hex code and stops there.
	/// Otherwise it registers the file extensions and plays any file given on the command line,
	/// using the same play-on-load flag as CopyData.
	/// </summary>
	private void TimerLoadAudioFile_Tick(object sender, EventArgs e)
	{
		TimerLoadAudioFile.Enabled = false;
		uint num = PcmBuffer.Initialize();
		if (num != 0)
		{
			string caption = "Status: 0x" + num.ToString("X8");
			MessageBox.Show("Unable to open communication buffer.", caption, MessageBoxButtons.OK, MessageBoxIcon.Hand);
			return;
		}
		UserConfig.LinkAppToAudioFileExt();
		num = Playlist.GetFileToPlayFromCommandLine(out var FileToPlay);
		if (num == 0)
		{
			uRemoteFiletoPlay = true;
			num = Playlist.QueryInitialize(FileToPlay);
			if (num != 64)
			{
				uRemoteFiletoPlay = false;
			}
		}
	}

	protected override void Dispose(bool disposing)
	{
		if (disposing && components != null)
		{
			components.Dispose();
		}
		base.Dispose(disposing);
	}

	/// <summary>
	/// Builds the borderless, drop-enabled form with KeyPreview on. It sets the timer intervals:
	/// TimerNext 5000 ms, remote control 2000 ms, load progress 2000 ms (changed to 300 at run
	/// time), move 60 ms, album 1000 ms, startup 333 ms and countdown 1000 ms. Load, FormClosing,
	/// drag and key handlers are wired here.
	/// </summary>
	private void InitializeComponent()
	{
		this.components = new System.ComponentModel.Container();
		this.AboutLink = new System.Windows.Forms.Label();
		this.HtmlLink = new System.Windows.Forms.Label();
		this.OptimizeFileLink = new System.Windows.Forms.Label();
		this.ConfigLink = new System.Windows.Forms.Label();
		this.TxtArtist = new System.Windows.Forms.TextBox();
		this.TxtTitle = new System.Windows.Forms.TextBox();
		this.TxtAlbum = new System.Windows.Forms.TextBox();
		this.MyMusicLink = new System.Windows.Forms.Label();
		this.CheckPlayNextTrack = new System.Windows.Forms.CheckBox();
		this.TxtAudio = new System.Windows.Forms.TextBox();
		this.TimerNext = new System.Windows.Forms.Timer(this.components);
		this.TxtTrack = new System.Windows.Forms.TextBox();
		this.TxtComposer = new System.Windows.Forms.TextBox();
		this.StatusInfo = new System.Windows.Forms.Label();
		this.PicBoxCover = new System.Windows.Forms.PictureBox();
		this.TxtFormat = new System.Windows.Forms.TextBox();
		this.TimerRemoteControl = new System.Windows.Forms.Timer(this.components);
		this.ProgressLoadBar = new System.Windows.Forms.ProgressBar();
		this.TimerLoadProgress = new System.Windows.Forms.Timer(this.components);
		this.LabelMusic = new System.Windows.Forms.Label();
		this.LabelAudio = new System.Windows.Forms.Label();
		this.LabelTrack = new System.Windows.Forms.Label();
		this.LabelArtist = new System.Windows.Forms.Label();
		this.LabelTitle = new System.Windows.Forms.Label();
		this.LabelAlbum = new System.Windows.Forms.Label();
		this.LabelComposer = new System.Windows.Forms.Label();
		this.BorderTop = new System.Windows.Forms.Label();
		this.BorderLeft = new System.Windows.Forms.Label();
		this.mask4 = new System.Windows.Forms.Label();
		this.mask3 = new System.Windows.Forms.Label();
		this.mask2 = new System.Windows.Forms.Label();
		this.mask1 = new System.Windows.Forms.Label();
		this.CheckRepeatAlbum = new System.Windows.Forms.CheckBox();
		this.CheckPlayNextAlbum = new System.Windows.Forms.CheckBox();
		this.CtrlMinimize = new System.Windows.Forms.Label();
		this.CtrlClose = new System.Windows.Forms.Label();
		this.TimerMoveWindow = new System.Windows.Forms.Timer(this.components);
		this.BorderTopB = new System.Windows.Forms.Label();
		this.LabelInfo = new System.Windows.Forms.Label();
		this.mask6 = new System.Windows.Forms.Label();
		this.mask5 = new System.Windows.Forms.Label();
		this.mask12 = new System.Windows.Forms.Label();
		this.mask11 = new System.Windows.Forms.Label();
		this.mask10 = new System.Windows.Forms.Label();
		this.mask9 = new System.Windows.Forms.Label();
		this.mask8 = new System.Windows.Forms.Label();
		this.mask7 = new System.Windows.Forms.Label();
		this.CtrlPause = new System.Windows.Forms.Label();
		this.CtrlStop = new System.Windows.Forms.Label();
		this.CtrlPlay = new System.Windows.Forms.Label();
		this.CtrlAlbumPrevious = new System.Windows.Forms.Label();
		this.CtrlAlbumNext = new System.Windows.Forms.Label();
		this.CtrlPrevious = new System.Windows.Forms.Label();
		this.CtrlNext = new System.Windows.Forms.Label();
		this.CtrlTrack = new System.Windows.Forms.Label();
		this.CtrlAlbum = new System.Windows.Forms.Label();
		this.LabelVersion = new System.Windows.Forms.Label();
		this.Line1 = new System.Windows.Forms.TextBox();
		this.TimerPlaybackAlbum = new System.Windows.Forms.Timer(this.components);
		this.LabelDuration = new System.Windows.Forms.Label();
		this.TimerLoadAudioFile = new System.Windows.Forms.Timer(this.components);
		this.TimerRemainingTrackDuration = new System.Windows.Forms.Timer(this.components);
		this.LabelTaskStatus = new System.Windows.Forms.Label();
		this.LabelAligned = new System.Windows.Forms.Label();
		this.ToolTipAligned = new System.Windows.Forms.ToolTip(this.components);
		this.labelCache = new System.Windows.Forms.Label();
		this.LabelHeap = new System.Windows.Forms.Label();
		((System.ComponentModel.ISupportInitialize)this.PicBoxCover).BeginInit();
		base.SuspendLayout();
		this.AboutLink.AutoSize = true;
		this.AboutLink.BackColor = System.Drawing.Color.FromArgb(178, 163, 112);
		this.AboutLink.Cursor = System.Windows.Forms.Cursors.Hand;
		this.AboutLink.FlatStyle = System.Windows.Forms.FlatStyle.System;
		this.AboutLink.Font = new System.Drawing.Font("Verdana", 8.25f);
		this.AboutLink.ForeColor = System.Drawing.SystemColors.ControlLightLight;
		this.AboutLink.Location = new System.Drawing.Point(39, 473);
		this.AboutLink.Name = "AboutLink";
		this.AboutLink.Size = new System.Drawing.Size(52, 13);
		this.AboutLink.TabIndex = 6;
		this.AboutLink.Text = "About...";
		this.AboutLink.Click += new System.EventHandler(LabelAbout_Click);
		this.HtmlLink.AutoSize = true;
		this.HtmlLink.BackColor = System.Drawing.Color.FromArgb(178, 163, 112);
		this.HtmlLink.Cursor = System.Windows.Forms.Cursors.Hand;
		this.HtmlLink.FlatStyle = System.Windows.Forms.FlatStyle.System;
		this.HtmlLink.Font = new System.Drawing.Font("Verdana", 8.25f);
		this.HtmlLink.ForeColor = System.Drawing.SystemColors.ControlLightLight;
		this.HtmlLink.Location = new System.Drawing.Point(39, 497);
		this.HtmlLink.Name = "HtmlLink";
		this.HtmlLink.Size = new System.Drawing.Size(110, 13);
		this.HtmlLink.TabIndex = 16;
		this.HtmlLink.Text = "www.norsatra.example";
		this.HtmlLink.Click += new System.EventHandler(htmlLink_Click);
		this.OptimizeFileLink.AutoSize = true;
		this.OptimizeFileLink.BackColor = System.Drawing.Color.FromArgb(178, 163, 112);
		this.OptimizeFileLink.Cursor = System.Windows.Forms.Cursors.Hand;
		this.OptimizeFileLink.FlatStyle = System.Windows.Forms.FlatStyle.System;
		this.OptimizeFileLink.Font = new System.Drawing.Font("Verdana", 8.25f);
		this.OptimizeFileLink.ForeColor = System.Drawing.SystemColors.ControlLightLight;
		this.OptimizeFileLink.Location = new System.Drawing.Point(39, 353);
		this.OptimizeFileLink.Name = "OptimizeFileLink";
		this.OptimizeFileLink.Size = new System.Drawing.Size(113, 13);
		this.OptimizeFileLink.TabIndex = 42;
		this.OptimizeFileLink.Tag = "";
		this.OptimizeFileLink.Text = "Optimize audio file";
		this.OptimizeFileLink.Click += new System.EventHandler(OptimizeFileLink_Click);
		this.ConfigLink.AutoSize = true;
		this.ConfigLink.BackColor = System.Drawing.Color.FromArgb(178, 163, 112);
		this.ConfigLink.Cursor = System.Windows.Forms.Cursors.Hand;
		this.ConfigLink.FlatStyle = System.Windows.Forms.FlatStyle.System;
		this.ConfigLink.Font = new System.Drawing.Font("Verdana", 8.25f);
		this.ConfigLink.ForeColor = System.Drawing.SystemColors.ControlLightLight;
		this.ConfigLink.Location = new System.Drawing.Point(39, 377);
		this.ConfigLink.Name = "ConfigLink";
		this.ConfigLink.Size = new System.Drawing.Size(96, 13);
		this.ConfigLink.TabIndex = 47;
		this.ConfigLink.Text = "Configuration...";
		this.ConfigLink.Click += new System.EventHandler(ConfigLink_Click);
		this.TxtArtist.BackColor = System.Drawing.Color.FromArgb(250, 245, 235);
		this.TxtArtist.BorderStyle = System.Windows.Forms.BorderStyle.None;
		this.TxtArtist.ForeColor = System.Drawing.Color.Black;
		this.TxtArtist.Location = new System.Drawing.Point(311, 153);
		this.TxtArtist.Name = "TxtArtist";
		this.TxtArtist.ReadOnly = true;
		this.TxtArtist.Size = new System.Drawing.Size(380, 20);
		this.TxtArtist.TabIndex = 10;
		this.TxtTitle.BackColor = System.Drawing.Color.FromArgb(250, 245, 235);
		this.TxtTitle.BorderStyle = System.Windows.Forms.BorderStyle.None;
		this.TxtTitle.Font = new System.Drawing.Font("Corbel", 14.25f, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, 0);
		this.TxtTitle.ForeColor = System.Drawing.Color.Black;
		this.TxtTitle.Location = new System.Drawing.Point(311, 179);
		this.TxtTitle.Name = "TxtTitle";
		this.TxtTitle.ReadOnly = true;
		this.TxtTitle.Size = new System.Drawing.Size(380, 24);
		this.TxtTitle.TabIndex = 12;
		this.TxtAlbum.BackColor = System.Drawing.Color.FromArgb(250, 245, 235);
		this.TxtAlbum.BorderStyle = System.Windows.Forms.BorderStyle.None;
		this.TxtAlbum.ForeColor = System.Drawing.Color.Black;
		this.TxtAlbum.Location = new System.Drawing.Point(311, 217);
		this.TxtAlbum.Name = "TxtAlbum";
		this.TxtAlbum.ReadOnly = true;
		this.TxtAlbum.Size = new System.Drawing.Size(380, 20);
		this.TxtAlbum.TabIndex = 14;
		this.MyMusicLink.AutoSize = true;
		this.MyMusicLink.BackColor = System.Drawing.Color.FromArgb(178, 163, 112);
		this.MyMusicLink.Cursor = System.Windows.Forms.Cursors.Hand;
		this.MyMusicLink.FlatStyle = System.Windows.Forms.FlatStyle.System;
		this.MyMusicLink.Font = new System.Drawing.Font("Verdana", 8.25f);
		this.MyMusicLink.ForeColor = System.Drawing.SystemColors.ControlLightLight;
		this.MyMusicLink.Location = new System.Drawing.Point(39, 329);
		this.MyMusicLink.Name = "MyMusicLink";
		this.MyMusicLink.Size = new System.Drawing.Size(111, 13);
		this.MyMusicLink.TabIndex = 15;
		this.MyMusicLink.Text = "Open music folder";
		this.MyMusicLink.MouseClick += new System.Windows.Forms.MouseEventHandler(MyMusicLink_MouseClick);
		this.CheckPlayNextTrack.BackColor = System.Drawing.Color.FromArgb(178, 163, 112);
		this.CheckPlayNextTrack.CheckAlign = System.Drawing.ContentAlignment.MiddleRight;
		this.CheckPlayNextTrack.Cursor = System.Windows.Forms.Cursors.Hand;
		this.CheckPlayNextTrack.Font = new System.Drawing.Font("Verdana", 8.25f);
		this.CheckPlayNextTrack.ForeColor = System.Drawing.SystemColors.ControlLightLight;
		this.CheckPlayNextTrack.ImageAlign = System.Drawing.ContentAlignment.TopLeft;
		this.CheckPlayNextTrack.Location = new System.Drawing.Point(55, 401);
		this.CheckPlayNextTrack.Name = "CheckPlayNextTrack";
		this.CheckPlayNextTrack.Size = new System.Drawing.Size(118, 19);
		this.CheckPlayNextTrack.TabIndex = 5;
		this.CheckPlayNextTrack.TabStop = false;
		this.CheckPlayNextTrack.Text = "play next track";
		this.CheckPlayNextTrack.TextAlign = System.Drawing.ContentAlignment.TopLeft;
		this.CheckPlayNextTrack.UseVisualStyleBackColor = false;
		this.CheckPlayNextTrack.Enter += new System.EventHandler(CheckPlayNext_Enter);
		this.CheckPlayNextTrack.CheckedChanged += new System.EventHandler(checkPlayNext_CheckedChanged);
		this.TxtAudio.BackColor = System.Drawing.Color.FromArgb(250, 245, 235);
		this.TxtAudio.BorderStyle = System.Windows.Forms.BorderStyle.None;
		this.TxtAudio.Font = new System.Drawing.Font("Calibri", 12f);
		this.TxtAudio.ForeColor = System.Drawing.Color.Black;
		this.TxtAudio.Location = new System.Drawing.Point(311, 296);
		this.TxtAudio.Name = "TxtAudio";
		this.TxtAudio.ReadOnly = true;
		this.TxtAudio.Size = new System.Drawing.Size(380, 20);
		this.TxtAudio.TabIndex = 18;
		this.TimerNext.Interval = 5000;
		this.TimerNext.Tick += new System.EventHandler(TimerNext_Tick);
		this.TxtTrack.BackColor = System.Drawing.Color.FromArgb(250, 245, 235);
		this.TxtTrack.BorderStyle = System.Windows.Forms.BorderStyle.None;
		this.TxtTrack.Cursor = System.Windows.Forms.Cursors.Default;
		this.TxtTrack.Font = new System.Drawing.Font("Calibri", 12f);
		this.TxtTrack.ForeColor = System.Drawing.Color.Black;
		this.TxtTrack.Location = new System.Drawing.Point(311, 325);
		this.TxtTrack.Name = "TxtTrack";
		this.TxtTrack.ReadOnly = true;
		this.TxtTrack.Size = new System.Drawing.Size(67, 20);
		this.TxtTrack.TabIndex = 20;
		this.TxtTrack.TabStop = false;
		this.TxtComposer.BackColor = System.Drawing.Color.FromArgb(250, 245, 235);
		this.TxtComposer.BorderStyle = System.Windows.Forms.BorderStyle.None;
		this.TxtComposer.ForeColor = System.Drawing.Color.Black;
		this.TxtComposer.Location = new System.Drawing.Point(311, 247);
		this.TxtComposer.Name = "TxtComposer";
		this.TxtComposer.ReadOnly = true;
		this.TxtComposer.Size = new System.Drawing.Size(380, 20);
		this.TxtComposer.TabIndex = 16;
		this.StatusInfo.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left;
		this.StatusInfo.FlatStyle = System.Windows.Forms.FlatStyle.System;
		this.StatusInfo.Font = new System.Drawing.Font("Verdana", 8.25f);
		this.StatusInfo.ForeColor = System.Drawing.Color.FromArgb(77, 77, 77);
		this.StatusInfo.Location = new System.Drawing.Point(243, 549);
		this.StatusInfo.Name = "StatusInfo";
		this.StatusInfo.Size = new System.Drawing.Size(478, 18);
		this.StatusInfo.TabIndex = 38;
		this.StatusInfo.Text = "statusInfo";
		this.PicBoxCover.BackColor = System.Drawing.Color.FromArgb(163, 149, 103);
		this.PicBoxCover.Cursor = System.Windows.Forms.Cursors.Hand;
		this.PicBoxCover.Location = new System.Drawing.Point(21, 110);
		this.PicBoxCover.Name = "PicBoxCover";
		this.PicBoxCover.Size = new System.Drawing.Size(176, 176);
		this.PicBoxCover.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
		this.PicBoxCover.TabIndex = 36;
		this.PicBoxCover.TabStop = false;
		this.PicBoxCover.Click += new System.EventHandler(pBoxCover_Click);
		this.TxtFormat.BackColor = System.Drawing.Color.FromArgb(250, 245, 235);
		this.TxtFormat.BorderStyle = System.Windows.Forms.BorderStyle.None;
		this.TxtFormat.Font = new System.Drawing.Font("Calibri", 12f);
		this.TxtFormat.Location = new System.Drawing.Point(455, 325);
		this.TxtFormat.Name = "TxtFormat";
		this.TxtFormat.ReadOnly = true;
		this.TxtFormat.Size = new System.Drawing.Size(236, 20);
		this.TxtFormat.TabIndex = 22;
		this.TimerRemoteControl.Interval = 2000;
		this.TimerRemoteControl.Tick += new System.EventHandler(TimerRemoteControl_Tick);
		this.ProgressLoadBar.Location = new System.Drawing.Point(395, 546);
		this.ProgressLoadBar.Name = "ProgressLoadBar";
		this.ProgressLoadBar.Size = new System.Drawing.Size(132, 18);
		this.ProgressLoadBar.TabIndex = 41;
		this.TimerLoadProgress.Interval = 2000;
		this.TimerLoadProgress.Tick += new System.EventHandler(TimerLoadProgress_Tick);
		this.LabelMusic.AutoSize = true;
		this.LabelMusic.FlatStyle = System.Windows.Forms.FlatStyle.System;
		this.LabelMusic.Font = new System.Drawing.Font("Corbel", 18f, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, 0);
		this.LabelMusic.ForeColor = System.Drawing.Color.FromArgb(77, 77, 77);
		this.LabelMusic.Location = new System.Drawing.Point(271, 110);
		this.LabelMusic.Name = "LabelMusic";
		this.LabelMusic.Size = new System.Drawing.Size(72, 29);
		this.LabelMusic.TabIndex = 50;
		this.LabelMusic.Text = "Music";
		this.LabelAudio.AutoSize = true;
		this.LabelAudio.FlatStyle = System.Windows.Forms.FlatStyle.System;
		this.LabelAudio.ForeColor = System.Drawing.Color.FromArgb(77, 77, 77);
		this.LabelAudio.Location = new System.Drawing.Point(262, 296);
		this.LabelAudio.Name = "LabelAudio";
		this.LabelAudio.Size = new System.Drawing.Size(47, 19);
		this.LabelAudio.TabIndex = 17;
		this.LabelAudio.Text = "audio";
		this.LabelTrack.AutoSize = true;
		this.LabelTrack.FlatStyle = System.Windows.Forms.FlatStyle.System;
		this.LabelTrack.ForeColor = System.Drawing.Color.FromArgb(77, 77, 77);
		this.LabelTrack.Location = new System.Drawing.Point(266, 325);
		this.LabelTrack.Name = "LabelTrack";
		this.LabelTrack.Size = new System.Drawing.Size(43, 19);
		this.LabelTrack.TabIndex = 19;
		this.LabelTrack.Text = "track";
		this.LabelArtist.AutoSize = true;
		this.LabelArtist.FlatStyle = System.Windows.Forms.FlatStyle.System;
		this.LabelArtist.ForeColor = System.Drawing.Color.FromArgb(77, 77, 77);
		this.LabelArtist.Location = new System.Drawing.Point(265, 153);
		this.LabelArtist.Name = "LabelArtist";
		this.LabelArtist.Size = new System.Drawing.Size(44, 19);
		this.LabelArtist.TabIndex = 9;
		this.LabelArtist.Text = "artist";
		this.LabelTitle.AutoSize = true;
		this.LabelTitle.FlatStyle = System.Windows.Forms.FlatStyle.System;
		this.LabelTitle.ForeColor = System.Drawing.Color.FromArgb(77, 77, 77);
		this.LabelTitle.Location = new System.Drawing.Point(272, 182);
		this.LabelTitle.Name = "LabelTitle";
		this.LabelTitle.Size = new System.Drawing.Size(37, 19);
		this.LabelTitle.TabIndex = 11;
		this.LabelTitle.Text = "title";
		this.LabelAlbum.AutoSize = true;
		this.LabelAlbum.FlatStyle = System.Windows.Forms.FlatStyle.System;
		this.LabelAlbum.ForeColor = System.Drawing.Color.FromArgb(77, 77, 77);
		this.LabelAlbum.Location = new System.Drawing.Point(258, 217);
		this.LabelAlbum.Name = "LabelAlbum";
		this.LabelAlbum.Size = new System.Drawing.Size(51, 19);
		this.LabelAlbum.TabIndex = 13;
		this.LabelAlbum.Text = "album";
		this.LabelComposer.AutoSize = true;
		this.LabelComposer.FlatStyle = System.Windows.Forms.FlatStyle.System;
		this.LabelComposer.ForeColor = System.Drawing.Color.FromArgb(77, 77, 77);
		this.LabelComposer.Location = new System.Drawing.Point(234, 247);
		this.LabelComposer.Name = "LabelComposer";
		this.LabelComposer.Size = new System.Drawing.Size(75, 19);
		this.LabelComposer.TabIndex = 15;
		this.LabelComposer.Text = "composer";
		this.BorderTop.BackColor = System.Drawing.SystemColors.Window;
		this.BorderTop.FlatStyle = System.Windows.Forms.FlatStyle.System;
		this.BorderTop.Location = new System.Drawing.Point(218, 1);
		this.BorderTop.Name = "BorderTop";
		this.BorderTop.Size = new System.Drawing.Size(352, 31);
		this.BorderTop.TabIndex = 60;
		this.BorderTop.MouseMove += new System.Windows.Forms.MouseEventHandler(BorderTop_MouseMove);
		this.BorderLeft.BackColor = System.Drawing.Color.FromArgb(178, 163, 112);
		this.BorderLeft.FlatStyle = System.Windows.Forms.FlatStyle.System;
		this.BorderLeft.Location = new System.Drawing.Point(1, 32);
		this.BorderLeft.Name = "BorderLeft";
		this.BorderLeft.Size = new System.Drawing.Size(217, 543);
		this.BorderLeft.TabIndex = 62;
		this.mask4.BackColor = System.Drawing.Color.FromArgb(255, 192, 192);
		this.mask4.FlatStyle = System.Windows.Forms.FlatStyle.System;
		this.mask4.Location = new System.Drawing.Point(526, 562);
		this.mask4.Name = "mask4";
		this.mask4.Size = new System.Drawing.Size(12, 8);
		this.mask4.TabIndex = 67;
		this.mask3.BackColor = System.Drawing.Color.FromArgb(255, 192, 192);
		this.mask3.FlatStyle = System.Windows.Forms.FlatStyle.System;
		this.mask3.Location = new System.Drawing.Point(526, 535);
		this.mask3.Name = "mask3";
		this.mask3.Size = new System.Drawing.Size(12, 12);
		this.mask3.TabIndex = 66;
		this.mask2.BackColor = System.Drawing.Color.FromArgb(255, 192, 192);
		this.mask2.FlatStyle = System.Windows.Forms.FlatStyle.System;
		this.mask2.Location = new System.Drawing.Point(384, 562);
		this.mask2.Name = "mask2";
		this.mask2.Size = new System.Drawing.Size(12, 8);
		this.mask2.TabIndex = 65;
		this.mask1.BackColor = System.Drawing.Color.FromArgb(255, 192, 192);
		this.mask1.FlatStyle = System.Windows.Forms.FlatStyle.System;
		this.mask1.Location = new System.Drawing.Point(384, 535);
		this.mask1.Name = "mask1";
		this.mask1.Size = new System.Drawing.Size(12, 12);
		this.mask1.TabIndex = 64;
		this.CheckRepeatAlbum.BackColor = System.Drawing.Color.FromArgb(178, 163, 112);
		this.CheckRepeatAlbum.CheckAlign = System.Drawing.ContentAlignment.MiddleRight;
		this.CheckRepeatAlbum.Cursor = System.Windows.Forms.Cursors.Hand;
		this.CheckRepeatAlbum.Font = new System.Drawing.Font("Verdana", 8.25f);
		this.CheckRepeatAlbum.ForeColor = System.Drawing.SystemColors.ControlLightLight;
		this.CheckRepeatAlbum.ImageAlign = System.Drawing.ContentAlignment.TopLeft;
		this.CheckRepeatAlbum.Location = new System.Drawing.Point(55, 449);
		this.CheckRepeatAlbum.Name = "CheckRepeatAlbum";
		this.CheckRepeatAlbum.Size = new System.Drawing.Size(118, 19);
		this.CheckRepeatAlbum.TabIndex = 112;
		this.CheckRepeatAlbum.TabStop = false;
		this.CheckRepeatAlbum.Text = "repeat album";
		this.CheckRepeatAlbum.TextAlign = System.Drawing.ContentAlignment.TopLeft;
		this.CheckRepeatAlbum.UseVisualStyleBackColor = false;
		this.CheckRepeatAlbum.Enter += new System.EventHandler(CheckRepeat_Enter);
		this.CheckRepeatAlbum.CheckedChanged += new System.EventHandler(checkRepeat_CheckedChanged);
		this.CheckPlayNextAlbum.BackColor = System.Drawing.Color.FromArgb(178, 163, 112);
		this.CheckPlayNextAlbum.CheckAlign = System.Drawing.ContentAlignment.MiddleRight;
		this.CheckPlayNextAlbum.Cursor = System.Windows.Forms.Cursors.Hand;
		this.CheckPlayNextAlbum.Font = new System.Drawing.Font("Verdana", 8.25f);
		this.CheckPlayNextAlbum.ForeColor = System.Drawing.SystemColors.ControlLightLight;
		this.CheckPlayNextAlbum.ImageAlign = System.Drawing.ContentAlignment.TopLeft;
		this.CheckPlayNextAlbum.Location = new System.Drawing.Point(55, 425);
		this.CheckPlayNextAlbum.Name = "CheckPlayNextAlbum";
		this.CheckPlayNextAlbum.Size = new System.Drawing.Size(118, 19);
		this.CheckPlayNextAlbum.TabIndex = 111;
		this.CheckPlayNextAlbum.TabStop = false;
		this.CheckPlayNextAlbum.Text = "play next album";
		this.CheckPlayNextAlbum.TextAlign = System.Drawing.ContentAlignment.TopLeft;
		this.CheckPlayNextAlbum.UseVisualStyleBackColor = false;
		this.CheckPlayNextAlbum.Enter += new System.EventHandler(CheckPlayAlbum_enter);
		this.CheckPlayNextAlbum.CheckedChanged += new System.EventHandler(checkPlayAlbum_CheckedChanged);
		this.CtrlMinimize.BackColor = System.Drawing.SystemColors.Window;
		this.CtrlMinimize.Location = new System.Drawing.Point(571, 1);
		this.CtrlMinimize.Name = "CtrlMinimize";
		this.CtrlMinimize.Size = new System.Drawing.Size(80, 31);
		this.CtrlMinimize.TabIndex = 113;
		this.CtrlMinimize.Text = "__";
		this.CtrlMinimize.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
		this.CtrlMinimize.MouseLeave += new System.EventHandler(CtrlMinimize_MouseLeave);
		this.CtrlMinimize.Click += new System.EventHandler(CtrlMinimize_Click);
		this.CtrlMinimize.MouseEnter += new System.EventHandler(CtrlMinimize_MouseEnter);
		this.CtrlClose.BackColor = System.Drawing.SystemColors.Window;
		this.CtrlClose.Location = new System.Drawing.Point(652, 1);
		this.CtrlClose.Name = "CtrlClose";
		this.CtrlClose.Size = new System.Drawing.Size(80, 31);
		this.CtrlClose.TabIndex = 114;
		this.CtrlClose.Text = "X";
		this.CtrlClose.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
		this.CtrlClose.MouseLeave += new System.EventHandler(CtrlClose_MouseLeave);
		this.CtrlClose.Click += new System.EventHandler(CtrlClose_Click);
		this.CtrlClose.MouseEnter += new System.EventHandler(CtrlClose_MouseEnter);
		this.TimerMoveWindow.Interval = 60;
		this.TimerMoveWindow.Tick += new System.EventHandler(TimerMoveWindow_Tick);
		this.BorderTopB.BackColor = System.Drawing.Color.FromArgb(178, 163, 112);
		this.BorderTopB.FlatStyle = System.Windows.Forms.FlatStyle.System;
		this.BorderTopB.Location = new System.Drawing.Point(1, 1);
		this.BorderTopB.Name = "BorderTopB";
		this.BorderTopB.Size = new System.Drawing.Size(217, 31);
		this.BorderTopB.TabIndex = 115;
		this.BorderTopB.MouseMove += new System.Windows.Forms.MouseEventHandler(BorderTopB_MouseMove);
		this.LabelInfo.AutoSize = true;
		this.LabelInfo.FlatStyle = System.Windows.Forms.FlatStyle.System;
		this.LabelInfo.Font = new System.Drawing.Font("Corbel", 12f, System.Drawing.FontStyle.Italic, System.Drawing.GraphicsUnit.Point, 0);
		this.LabelInfo.ForeColor = System.Drawing.SystemColors.ControlDark;
		this.LabelInfo.Location = new System.Drawing.Point(375, 370);
		this.LabelInfo.Name = "LabelInfo";
		this.LabelInfo.Size = new System.Drawing.Size(168, 19);
		this.LabelInfo.TabIndex = 135;
		this.LabelInfo.Text = "Drag and drop file to play";
		this.mask6.BackColor = System.Drawing.Color.FromArgb(255, 192, 192);
		this.mask6.Location = new System.Drawing.Point(240, 448);
		this.mask6.Name = "mask6";
		this.mask6.Size = new System.Drawing.Size(14, 18);
		this.mask6.TabIndex = 134;
		this.mask5.BackColor = System.Drawing.Color.FromArgb(255, 192, 192);
		this.mask5.Location = new System.Drawing.Point(240, 393);
		this.mask5.Name = "mask5";
		this.mask5.Size = new System.Drawing.Size(14, 17);
		this.mask5.TabIndex = 133;
		this.mask12.BackColor = System.Drawing.Color.FromArgb(255, 192, 192);
		this.mask12.Location = new System.Drawing.Point(679, 448);
		this.mask12.Name = "mask12";
		this.mask12.Size = new System.Drawing.Size(14, 18);
		this.mask12.TabIndex = 132;
		this.mask11.BackColor = System.Drawing.Color.FromArgb(255, 192, 192);
		this.mask11.Location = new System.Drawing.Point(679, 393);
		this.mask11.Name = "mask11";
		this.mask11.Size = new System.Drawing.Size(14, 17);
		this.mask11.TabIndex = 131;
		this.mask10.BackColor = System.Drawing.Color.FromArgb(255, 192, 192);
		this.mask10.Location = new System.Drawing.Point(524, 448);
		this.mask10.Name = "mask10";
		this.mask10.Size = new System.Drawing.Size(14, 18);
		this.mask10.TabIndex = 130;
		this.mask9.BackColor = System.Drawing.Color.FromArgb(255, 192, 192);
		this.mask9.Location = new System.Drawing.Point(524, 393);
		this.mask9.Name = "mask9";
		this.mask9.Size = new System.Drawing.Size(14, 17);
		this.mask9.TabIndex = 129;
		this.mask8.BackColor = System.Drawing.Color.FromArgb(255, 192, 192);
		this.mask8.Location = new System.Drawing.Point(376, 448);
		this.mask8.Name = "mask8";
		this.mask8.Size = new System.Drawing.Size(12, 18);
		this.mask8.TabIndex = 128;
		this.mask7.BackColor = System.Drawing.Color.FromArgb(255, 192, 192);
		this.mask7.Location = new System.Drawing.Point(376, 393);
		this.mask7.Name = "mask7";
		this.mask7.Size = new System.Drawing.Size(12, 17);
		this.mask7.TabIndex = 127;
		this.CtrlPause.BackColor = System.Drawing.Color.FromArgb(178, 163, 112);
		this.CtrlPause.Cursor = System.Windows.Forms.Cursors.Hand;
		this.CtrlPause.ForeColor = System.Drawing.SystemColors.ControlLightLight;
		this.CtrlPause.Location = new System.Drawing.Point(337, 409);
		this.CtrlPause.Name = "CtrlPause";
		this.CtrlPause.Size = new System.Drawing.Size(40, 40);
		this.CtrlPause.TabIndex = 126;
		this.CtrlPause.Text = "B";
		this.CtrlPause.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
		this.CtrlPause.MouseLeave += new System.EventHandler(CtrlPause_MouseLeave);
		this.CtrlPause.MouseDown += new System.Windows.Forms.MouseEventHandler(CtrlPause_MouseDown);
		this.CtrlPause.MouseUp += new System.Windows.Forms.MouseEventHandler(CtrlPause_MouseUp);
		this.CtrlPause.MouseEnter += new System.EventHandler(CtrlPause_MouseEnter);
		this.CtrlStop.BackColor = System.Drawing.Color.FromArgb(178, 163, 112);
		this.CtrlStop.Cursor = System.Windows.Forms.Cursors.Hand;
		this.CtrlStop.ForeColor = System.Drawing.SystemColors.ControlLightLight;
		this.CtrlStop.Location = new System.Drawing.Point(295, 409);
		this.CtrlStop.Name = "CtrlStop";
		this.CtrlStop.Size = new System.Drawing.Size(40, 40);
		this.CtrlStop.TabIndex = 125;
		this.CtrlStop.Text = "S";
		this.CtrlStop.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
		this.CtrlStop.MouseLeave += new System.EventHandler(ctrlStop_MouseLeave);
		this.CtrlStop.MouseDown += new System.Windows.Forms.MouseEventHandler(CtrlStop_MouseDown);
		this.CtrlStop.MouseUp += new System.Windows.Forms.MouseEventHandler(CtrlStop_MouseUp);
		this.CtrlStop.MouseEnter += new System.EventHandler(CtrlStop_MouseEnter);
		this.CtrlPlay.BackColor = System.Drawing.Color.FromArgb(178, 163, 112);
		this.CtrlPlay.Cursor = System.Windows.Forms.Cursors.Hand;
		this.CtrlPlay.ForeColor = System.Drawing.SystemColors.ControlLightLight;
		this.CtrlPlay.Location = new System.Drawing.Point(253, 409);
		this.CtrlPlay.Name = "CtrlPlay";
		this.CtrlPlay.Size = new System.Drawing.Size(40, 40);
		this.CtrlPlay.TabIndex = 124;
		this.CtrlPlay.Text = "P";
		this.CtrlPlay.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
		this.CtrlPlay.MouseLeave += new System.EventHandler(CtrlPlay_MouseLeave);
		this.CtrlPlay.MouseDown += new System.Windows.Forms.MouseEventHandler(CtrlPlay_MouseDown);
		this.CtrlPlay.MouseUp += new System.Windows.Forms.MouseEventHandler(ctrlPlay_MouseUp);
		this.CtrlPlay.MouseEnter += new System.EventHandler(CtrlPlay_MouseEnter);
		this.CtrlAlbumPrevious.BackColor = System.Drawing.Color.FromArgb(178, 163, 112);
		this.CtrlAlbumPrevious.Cursor = System.Windows.Forms.Cursors.Hand;
		this.CtrlAlbumPrevious.ForeColor = System.Drawing.SystemColors.ControlLightLight;
		this.CtrlAlbumPrevious.Location = new System.Drawing.Point(537, 409);
		this.CtrlAlbumPrevious.Name = "CtrlAlbumPrevious";
		this.CtrlAlbumPrevious.Size = new System.Drawing.Size(40, 40);
		this.CtrlAlbumPrevious.TabIndex = 123;
		this.CtrlAlbumPrevious.Text = "<<";
		this.CtrlAlbumPrevious.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
		this.CtrlAlbumPrevious.MouseLeave += new System.EventHandler(CtrlAlbumPrevious_MouseLeave);
		this.CtrlAlbumPrevious.MouseDown += new System.Windows.Forms.MouseEventHandler(CtrlAlbumPrevious_MouseDown);
		this.CtrlAlbumPrevious.MouseUp += new System.Windows.Forms.MouseEventHandler(CtrlAlbumPrevious_MouseUp);
		this.CtrlAlbumPrevious.MouseEnter += new System.EventHandler(CtrlAlbumPrevious_MouseEnter);
		this.CtrlAlbumNext.BackColor = System.Drawing.Color.FromArgb(178, 163, 112);
		this.CtrlAlbumNext.Cursor = System.Windows.Forms.Cursors.Hand;
		this.CtrlAlbumNext.ForeColor = System.Drawing.SystemColors.ControlLightLight;
		this.CtrlAlbumNext.Location = new System.Drawing.Point(640, 409);
		this.CtrlAlbumNext.Name = "CtrlAlbumNext";
		this.CtrlAlbumNext.Size = new System.Drawing.Size(40, 40);
		this.CtrlAlbumNext.TabIndex = 122;
		this.CtrlAlbumNext.Text = ">>";
		this.CtrlAlbumNext.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
		this.CtrlAlbumNext.MouseLeave += new System.EventHandler(CtrlAlbumNext_MouseLeave);
		this.CtrlAlbumNext.MouseDown += new System.Windows.Forms.MouseEventHandler(CtrlAlbumNext_MouseDown);
		this.CtrlAlbumNext.MouseUp += new System.Windows.Forms.MouseEventHandler(CtrlAlbumNext_MouseUp);
		this.CtrlAlbumNext.MouseEnter += new System.EventHandler(CtrlAlbumNext_MouseEnter);
		this.CtrlPrevious.BackColor = System.Drawing.Color.FromArgb(178, 163, 112);
		this.CtrlPrevious.Cursor = System.Windows.Forms.Cursors.Hand;
		this.CtrlPrevious.ForeColor = System.Drawing.SystemColors.ControlLightLight;
		this.CtrlPrevious.Location = new System.Drawing.Point(444, 409);
		this.CtrlPrevious.Name = "CtrlPrevious";
		this.CtrlPrevious.Size = new System.Drawing.Size(40, 40);
		this.CtrlPrevious.TabIndex = 121;
		this.CtrlPrevious.Text = "|<";
		this.CtrlPrevious.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
		this.CtrlPrevious.MouseLeave += new System.EventHandler(CtrlPrevious_MouseLeave);
		this.CtrlPrevious.MouseDown += new System.Windows.Forms.MouseEventHandler(CtrlPrevious_MouseDown);
		this.CtrlPrevious.MouseUp += new System.Windows.Forms.MouseEventHandler(CtrlPrevious_MouseUp);
		this.CtrlPrevious.MouseEnter += new System.EventHandler(CtrlPrevious_MouseEnter);
		this.CtrlNext.BackColor = System.Drawing.Color.FromArgb(178, 163, 112);
		this.CtrlNext.Cursor = System.Windows.Forms.Cursors.Hand;
		this.CtrlNext.ForeColor = System.Drawing.SystemColors.ControlLightLight;
		this.CtrlNext.Location = new System.Drawing.Point(485, 409);
		this.CtrlNext.Name = "CtrlNext";
		this.CtrlNext.Size = new System.Drawing.Size(40, 40);
		this.CtrlNext.TabIndex = 120;
		this.CtrlNext.Text = ">|";
		this.CtrlNext.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
		this.CtrlNext.MouseLeave += new System.EventHandler(CtrlNext_MouseLeave);
		this.CtrlNext.MouseDown += new System.Windows.Forms.MouseEventHandler(CtrlNext_MouseDown);
		this.CtrlNext.MouseUp += new System.Windows.Forms.MouseEventHandler(CtrlNext_MouseUp);
		this.CtrlNext.MouseEnter += new System.EventHandler(CtrlNext_MouseEnter);
		this.CtrlTrack.BackColor = System.Drawing.Color.FromArgb(178, 163, 112);
		this.CtrlTrack.ForeColor = System.Drawing.SystemColors.ControlLightLight;
		this.CtrlTrack.Location = new System.Drawing.Point(387, 409);
		this.CtrlTrack.Name = "CtrlTrack";
		this.CtrlTrack.Size = new System.Drawing.Size(56, 40);
		this.CtrlTrack.TabIndex = 119;
		this.CtrlTrack.Text = "TRACK";
		this.CtrlTrack.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
		this.CtrlTrack.MouseLeave += new System.EventHandler(CtrlTrack_MouseLeave);
		this.CtrlTrack.MouseDown += new System.Windows.Forms.MouseEventHandler(CtrlTrack_MouseDown);
		this.CtrlTrack.MouseUp += new System.Windows.Forms.MouseEventHandler(CtrlTrack_MouseUp);
		this.CtrlTrack.MouseEnter += new System.EventHandler(CtrlTrack_MouseEnter);
		this.CtrlAlbum.BackColor = System.Drawing.Color.FromArgb(178, 163, 112);
		this.CtrlAlbum.ForeColor = System.Drawing.SystemColors.ControlLightLight;
		this.CtrlAlbum.Location = new System.Drawing.Point(578, 409);
		this.CtrlAlbum.Name = "CtrlAlbum";
		this.CtrlAlbum.Size = new System.Drawing.Size(61, 40);
		this.CtrlAlbum.TabIndex = 118;
		this.CtrlAlbum.Text = "ALBUM";
		this.CtrlAlbum.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
		this.CtrlAlbum.MouseLeave += new System.EventHandler(CtrlAlbum_MouseLeave);
		this.CtrlAlbum.MouseDown += new System.Windows.Forms.MouseEventHandler(CtrlAlbum_MouseDown);
		this.CtrlAlbum.MouseUp += new System.Windows.Forms.MouseEventHandler(CtrlAlbum_MouseUp);
		this.CtrlAlbum.MouseEnter += new System.EventHandler(CtrlAlbum_MouseEnter);
		this.LabelVersion.AutoSize = true;
		this.LabelVersion.BackColor = System.Drawing.Color.FromArgb(178, 163, 112);
		this.LabelVersion.Cursor = System.Windows.Forms.Cursors.Default;
		this.LabelVersion.FlatStyle = System.Windows.Forms.FlatStyle.System;
		this.LabelVersion.Font = new System.Drawing.Font("Verdana", 8.25f);
		this.LabelVersion.ForeColor = System.Drawing.SystemColors.ControlLightLight;
		this.LabelVersion.Location = new System.Drawing.Point(39, 549);
		this.LabelVersion.Name = "LabelVersion";
		this.LabelVersion.Size = new System.Drawing.Size(47, 13);
		this.LabelVersion.TabIndex = 136;
		this.LabelVersion.Text = "1.0.0.0";
		this.Line1.BackColor = System.Drawing.Color.FromArgb(160, 160, 160);
		this.Line1.BorderStyle = System.Windows.Forms.BorderStyle.None;
		this.Line1.Cursor = System.Windows.Forms.Cursors.Arrow;
		this.Line1.Location = new System.Drawing.Point(263, 285);
		this.Line1.Multiline = true;
		this.Line1.Name = "Line1";
		this.Line1.ReadOnly = true;
		this.Line1.Size = new System.Drawing.Size(429, 1);
		this.Line1.TabIndex = 0;
		this.TimerPlaybackAlbum.Interval = 1000;
		this.TimerPlaybackAlbum.Tick += new System.EventHandler(TimerPlaybackAlbum_Tick);
		this.LabelDuration.Font = new System.Drawing.Font("Calibri", 12f);
		this.LabelDuration.Location = new System.Drawing.Point(384, 325);
		this.LabelDuration.Name = "LabelDuration";
		this.LabelDuration.Size = new System.Drawing.Size(65, 20);
		this.LabelDuration.TabIndex = 137;
		this.LabelDuration.MouseMove += new System.Windows.Forms.MouseEventHandler(LblDuration_MouseMove);
		this.TimerLoadAudioFile.Interval = 333;
		this.TimerLoadAudioFile.Tick += new System.EventHandler(TimerLoadAudioFile_Tick);
		this.TimerRemainingTrackDuration.Interval = 1000;
		this.TimerRemainingTrackDuration.Tick += new System.EventHandler(TimerRemainingTrackDuration_Tick);
		this.LabelTaskStatus.FlatStyle = System.Windows.Forms.FlatStyle.System;
		this.LabelTaskStatus.Font = new System.Drawing.Font("Verdana", 8.25f);
		this.LabelTaskStatus.ForeColor = System.Drawing.Color.FromArgb(77, 77, 77);
		this.LabelTaskStatus.Location = new System.Drawing.Point(582, 549);
		this.LabelTaskStatus.Name = "LabelTaskStatus";
		this.LabelTaskStatus.Size = new System.Drawing.Size(98, 17);
		this.LabelTaskStatus.TabIndex = 138;
		this.LabelTaskStatus.Text = "0x00000000";
		this.LabelTaskStatus.TextAlign = System.Drawing.ContentAlignment.TopRight;
		this.LabelAligned.FlatStyle = System.Windows.Forms.FlatStyle.System;
		this.LabelAligned.ForeColor = System.Drawing.Color.FromArgb(77, 77, 77);
		this.LabelAligned.Location = new System.Drawing.Point(248, 293);
		this.LabelAligned.Name = "LabelAligned";
		this.LabelAligned.Size = new System.Drawing.Size(10, 19);
		this.LabelAligned.TabIndex = 139;
		this.LabelAligned.Text = "*";
		this.labelCache.FlatStyle = System.Windows.Forms.FlatStyle.System;
		this.labelCache.Font = new System.Drawing.Font("Verdana", 8.25f);
		this.labelCache.ForeColor = System.Drawing.Color.FromArgb(77, 77, 77);
		this.labelCache.Location = new System.Drawing.Point(559, 530);
		this.labelCache.Name = "labelCache";
		this.labelCache.Size = new System.Drawing.Size(120, 17);
		this.labelCache.TabIndex = 140;
		this.labelCache.Text = "0000000000";
		this.labelCache.TextAlign = System.Drawing.ContentAlignment.TopRight;
		this.LabelHeap.FlatStyle = System.Windows.Forms.FlatStyle.System;
		this.LabelHeap.Font = new System.Drawing.Font("Verdana", 8.25f);
		this.LabelHeap.ForeColor = System.Drawing.Color.FromArgb(77, 77, 77);
		this.LabelHeap.Location = new System.Drawing.Point(559, 511);
		this.LabelHeap.Name = "LabelHeap";
		this.LabelHeap.Size = new System.Drawing.Size(120, 17);
		this.LabelHeap.TabIndex = 141;
		this.LabelHeap.Text = "0000000000";
		this.LabelHeap.TextAlign = System.Drawing.ContentAlignment.TopRight;
		this.AccessibleRole = System.Windows.Forms.AccessibleRole.Window;
		this.AllowDrop = true;
		this.AutoScaleDimensions = new System.Drawing.SizeF(96f, 96f);
		this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
		this.BackColor = System.Drawing.Color.FromArgb(250, 245, 235);
		base.ClientSize = new System.Drawing.Size(733, 576);
		base.ControlBox = false;
		base.Controls.Add(this.LabelHeap);
		base.Controls.Add(this.labelCache);
		base.Controls.Add(this.LabelAligned);
		base.Controls.Add(this.LabelTaskStatus);
		base.Controls.Add(this.LabelDuration);
		base.Controls.Add(this.PicBoxCover);
		base.Controls.Add(this.Line1);
		base.Controls.Add(this.LabelVersion);
		base.Controls.Add(this.LabelInfo);
		base.Controls.Add(this.mask6);
		base.Controls.Add(this.mask5);
		base.Controls.Add(this.mask12);
		base.Controls.Add(this.mask11);
		base.Controls.Add(this.mask10);
		base.Controls.Add(this.mask9);
		base.Controls.Add(this.mask8);
		base.Controls.Add(this.mask7);
		base.Controls.Add(this.CtrlPause);
		base.Controls.Add(this.CtrlStop);
		base.Controls.Add(this.CtrlPlay);
		base.Controls.Add(this.CtrlAlbumPrevious);
		base.Controls.Add(this.CtrlAlbumNext);
		base.Controls.Add(this.CtrlPrevious);
		base.Controls.Add(this.CtrlNext);
		base.Controls.Add(this.CtrlTrack);
		base.Controls.Add(this.CtrlAlbum);
		base.Controls.Add(this.BorderTopB);
		base.Controls.Add(this.CtrlClose);
		base.Controls.Add(this.CtrlMinimize);
		base.Controls.Add(this.HtmlLink);
		base.Controls.Add(this.AboutLink);
		base.Controls.Add(this.CheckRepeatAlbum);
		base.Controls.Add(this.CheckPlayNextAlbum);
		base.Controls.Add(this.ConfigLink);
		base.Controls.Add(this.MyMusicLink);
		base.Controls.Add(this.OptimizeFileLink);
		base.Controls.Add(this.CheckPlayNextTrack);
		base.Controls.Add(this.mask4);
		base.Controls.Add(this.mask3);
		base.Controls.Add(this.mask2);
		base.Controls.Add(this.mask1);
		base.Controls.Add(this.ProgressLoadBar);
		base.Controls.Add(this.StatusInfo);
		base.Controls.Add(this.BorderLeft);
		base.Controls.Add(this.LabelMusic);
		base.Controls.Add(this.TxtComposer);
		base.Controls.Add(this.LabelAlbum);
		base.Controls.Add(this.LabelTitle);
		base.Controls.Add(this.LabelArtist);
		base.Controls.Add(this.LabelTrack);
		base.Controls.Add(this.LabelAudio);
		base.Controls.Add(this.TxtFormat);
		base.Controls.Add(this.TxtTrack);
		base.Controls.Add(this.TxtAudio);
		base.Controls.Add(this.TxtAlbum);
		base.Controls.Add(this.TxtTitle);
		base.Controls.Add(this.TxtArtist);
		base.Controls.Add(this.LabelComposer);
		base.Controls.Add(this.BorderTop);
		this.Font = new System.Drawing.Font("Corbel", 12f, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, 0);
		base.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
		base.KeyPreview = true;
		base.Name = "FormMain";
		base.Text = "Norsatra Audio player";
		base.Load += new System.EventHandler(FormMain_Load);
		base.DragDrop += new System.Windows.Forms.DragEventHandler(FormMain_DragDrop);
		base.DragEnter += new System.Windows.Forms.DragEventHandler(FormMain_DragEnter);
		base.FormClosing += new System.Windows.Forms.FormClosingEventHandler(FormMain_Unload);
		base.KeyDown += new System.Windows.Forms.KeyEventHandler(FormMain_KeyDown);
		((System.ComponentModel.ISupportInitialize)this.PicBoxCover).EndInit();
		base.ResumeLayout(false);
		base.PerformLayout();
	}
}
