/*
 * Main window of an audio player that shows a playlist, lets the user browse tracks and albums,
 * and plays the chosen file through one of three back ends (Wasapi, Mme, DirectSound), picked by
 * UserConfig.PlayMethod. Buttons, remote-control and media-key messages, and the Space key all go
 * through a few command methods (CommandPlay, StopPlayback, btnPause_Click,
 * TrackNext/TrackPrevious, AlbumNext/AlbumPrevious), which update the static uCurrentStatus state.
 * Browsing only previews a track. If no play command follows, timerNext restores the remembered
 * playing position after its interval. The back ends are given this window's handle in
 * formMain_Load, and WndProc turns the custom done and error messages into PlayDone and PlayError.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.IO;
using System.Diagnostics;

namespace Project
{
	public partial class formMain : Form {
	
		/// <summary>
		/// Windows message that carries media-key and remote-control commands; ExecuteCommand
		/// decodes its LParam.
		/// </summary>
		private const int WM_APPCOMMAND = 0x319;
		
  		private const int WM_COMMAND = 0x111;
  		private const int SC_MINIMIZE = 0xF020;
		
		/// <summary>
		/// Private message numbers in the WM_APP range (0x8000 and up). WndProc maps them to
		/// PlayDone and PlayError.
		/// </summary>
		private const int WM3_NOTIFY_DONE = 0x8001;
		private const int WM3_NOTIFY_ERROR = 0x8002;
		
		/// <summary>
		/// APPCOMMAND codes as returned by GET_APPCOMMAND_LPARAM. Browser back, forward, refresh
		/// and stop are treated like the matching media keys.
		/// </summary>
		private const int APPCOMMAND_MEDIA_NEXTTRACK  = 11;
		private const int APPCOMMAND_MEDIA_PREVIOUSTRACK  = 12;
		private const int APPCOMMAND_MEDIA_STOP  = 13;
		private const int APPCOMMAND_MEDIA_PLAY_PAUSE  = 14;
		private const int APPCOMMAND_MEDIA_PLAY  = 46;
		private const int APPCOMMAND_MEDIA_PAUSE   = 47;
		private const int APPCOMMAND_MEDIA_CHANNEL_UP  = 51;
		private const int APPCOMMAND_MEDIA_CHANNEL_DOWN  = 52;
		private const int APPCOMMAND_BROWSER_REFRESH  = 3;
		
		private const int APPCOMMAND_BROWSER_STOP  = 4;
		private const int APPCOMMAND_BROWSER_BACKWARD  = 1;
		private const int APPCOMMAND_BROWSER_FORWARD  = 2;


		/// <summary>
		/// Player state shared by all handlers. RefreshPSBbutton sets the lock flag uCtrlLocked
		/// from it: locked in Load, released in Play or Stop.
		/// </summary>
		private static PlayerStatus uCurrentStatus = PlayerStatus.Stop;
		/// <summary>
		/// uNextFileToPlay is the selected track that the next play command starts.
		/// uCurrentFilePlaying and uCurrentIndexToPlay remember the playing file and its playlist
		/// index while the user browses, and timerNext_Tick uses them to restore it. An empty
		/// uCurrentFilePlaying means no browse is pending.
		/// </summary>
		private static string uNextFileToPlay = string.Empty;
		private static string uCurrentFilePlaying = string.Empty;
		private static int uCurrentIndexToPlay = 0;

		/// <summary>
		/// True after a remote next, previous or channel command. It makes btnPlayPause_Click play
		/// the newly selected track instead of pausing.
		/// </summary>
		private static bool uAutoRemoteAction = false;
		private static bool uConfigLink_Enabled = true;

		/// <summary>
		/// Mirror the look set by the ctrl*_Enabled methods. The mouse handlers check these flags,
		/// because the controls are plain labels with no real Enabled state.
		/// </summary>
		private static bool uctrlTrack_Enabled = false;
		private static bool uctrlAlbum_Enabled = false;
		private static bool uctrlPrevious_Enabled = false;
		private static bool uctrlNext_Enabled = false;
		private static bool uCtrlLocked = false;
		
		private static formCover uCover;

		/// <summary>
		/// State for dragging the borderless window. uNewMove is true until a drag anchor is taken.
		/// The two points hold the cursor and form positions at the start of the drag.
		/// </summary>
		private static bool uNewMove = true;
		private static Point uInitialMouseLocation = new Point();
		private static Point uInitialFormLocation = new Point();
		

		/// <summary>
		/// Defaults only: RefreskSkin replaces these with skin colors during formMain_Load.
		/// </summary>
		private static Color uMenuColor = Color.FromArgb(255, 255, 255);
		private static Color uMenuDisabled = Color.FromArgb(220, 202, 138);
		private static Color uCtrlColor = Color.FromArgb(178, 163, 112);
		private static Color uCtrlOver = Color.FromArgb(160, 146, 100);
		private static Color uCtrlHighlight = Color.FromArgb(148, 135, 93);
		private static Color uCtrlDisabled = uMenuDisabled;

		public enum PlayerStatus : int {
			Stop = 0,
			Load = 1,
			Play = 2,
			Pause = 3,
		}

		/// <summary>
		/// Handles the player's private notifications first. For WM_APPCOMMAND, returning with
		/// Result 1 marks the command as handled, so it is not passed to base processing.
		/// Unrecognised commands fall through to the base class.
		/// </summary>
		protected override void WndProc(ref System.Windows.Forms.Message m)
		{
			switch (m.Msg) {
				
				case WM3_NOTIFY_DONE:
					PlayDone();
					break;
				
				case WM3_NOTIFY_ERROR:
					PlayError();
					break;
					
				case WM_APPCOMMAND:
					if (ExecuteCommand(m.LParam) == 1) {
						m.Result = new System.IntPtr(1);
						return;
					}
					break;
				
			}
			base.WndProc(ref m);
		}

		public formMain() {
			InitializeComponent();
		}

		/// <summary>
		/// Runs the startup steps in order: font fallback, then reading the user settings, then
		/// applying the skin, then loading button images and restoring the checkbox states. Last,
		/// it hands this window's handle to the back ends.
		/// </summary>
		private void formMain_Load(object sender, System.EventArgs e) {
			string s = "Norsatra Audio player v" + this.ProductVersion;
			
			this.Text = s;
			this.Icon = Project.Properties.Resources.IconApplication;

			// If the designer's Corbel font was not available, the form reports a different family
			// name. Every hand-sized font is then rebuilt in Verdana at smaller sizes.
			if (this.Font.Name != "Corbel") {
				string fontorg = "Verdana";
				
				Font unifont = new Font(fontorg, 10);
				this.Font = unifont;
				
				this.labelMusic.Font = new Font(fontorg, 15);
				txtTitle.Font = new Font(fontorg, 11, FontStyle.Bold);
				
				Font Mf = new Font(fontorg, 8);
				checkPlayNext.Font = Mf;
				checkPlayAlbum.Font = Mf;
				checkRepeat.Font = Mf;
			}
						
			UserConfig.ReadRegistry();
			RefreskSkin();
			
			ctrlPlay.Text = String.Empty;
			ctrlPlay.Image = Project.Properties.Resources.buttonPlayUp;
			
			ctrlStop.Text = String.Empty;
			ctrlStop.Image = Project.Properties.Resources.buttonStopUp;

			ctrlPause.Text = String.Empty;
			ctrlPause.Image = Project.Properties.Resources.buttonPauseUp;

			progressLoadBar.Visible = false;
			
			// Setting Checked fires the CheckedChanged handlers, which write the values straight
			// back to UserConfig and may adjust the other two boxes.
			checkPlayNext.Checked = UserConfig.PlayNext;
			checkPlayAlbum.Checked = UserConfig.NextAlbum;
			checkRepeat.Checked = UserConfig.Repeat;
			
			statusInfo.Text = s;
			lblVersion.Text = "Audio player v" + this.ProductVersion;
			lblVersion.ForeColor = Color.FromArgb(222, 222, 222);
			
			Wasapi.uhWndComm = this.Handle;
			Mme.uhWndComm = this.Handle;
			DirectSound.uhWndComm = this.Handle;
		}
		
		/// <summary>
		/// Wired to FormClosing. It clears the back ends' window handle before stopping all three
		/// back ends, then saves the settings to the registry. DoEvents lets the "Quit..." text
		/// paint first.
		/// </summary>
		private void formMain_Unload(object sender, System.EventArgs e) {
			statusInfo.Text = "Quit...";
    		Application.DoEvents();

			Wasapi.uhWndComm = System.IntPtr.Zero;
			DirectSound.uhWndComm = System.IntPtr.Zero;
			Mme.uhWndComm = System.IntPtr.Zero;

			Wasapi.PcmEnd();
			Mme.PcmStop();
			DirectSound.PcmEnd();
			
			UserConfig.WriteRegistry();
		}
		
		/// <summary>
		/// Returns 1 when the command was handled and 0 for anything else, which WndProc passes
		/// through. Next, previous and channel commands restart the 2000 ms remote timer, so a run
		/// of presses only browses. When the presses stop, the timer plays the final selection.
		/// </summary>
		private int ExecuteCommand(System.IntPtr AppCommand) {
			// Example: the Space handler passes 0xE0000. Shifting right by 16 and masking with
			// 0x0FFF gives 14, which is APPCOMMAND_MEDIA_PLAY_PAUSE.
			int uCmd = GET_APPCOMMAND_LPARAM(AppCommand);
			int result = 1;
			
			switch (uCmd) {
				
				case APPCOMMAND_MEDIA_PLAY:
					timerRemoteControl.Enabled = false;
					uAutoRemoteAction = false;
					CommandPlay();
					RefreshPSBbutton();
					break;
				
				case APPCOMMAND_BROWSER_REFRESH:
				case APPCOMMAND_MEDIA_PLAY_PAUSE:
					btnPlayPause_Click();
					RefreshPSBbutton();
					break;

				case APPCOMMAND_BROWSER_STOP:
				case APPCOMMAND_MEDIA_STOP:
					timerRemoteControl.Enabled = false;
					uAutoRemoteAction = false;
					btnStop_Click(null, null);
					RefreshPSBbutton();
					break;

				case APPCOMMAND_MEDIA_PAUSE:
					timerRemoteControl.Enabled = false;
					uAutoRemoteAction = false;
					btnPause_Click(null, null);
					RefreshPSBbutton();
					break;

				case APPCOMMAND_BROWSER_BACKWARD:
				case APPCOMMAND_MEDIA_PREVIOUSTRACK:
					// Previous and next are ignored when the on-screen button is disabled, for
					// example at either end of the playlist.
					if (uctrlPrevious_Enabled) {
						timerRemoteControl.Enabled = false;
						uAutoRemoteAction = true;
						// Turning the timer off and on again restarts its countdown from zero.
						timerRemoteControl.Enabled = true;
						TrackPrevious();
					}
					break;

				case APPCOMMAND_BROWSER_FORWARD:
				case APPCOMMAND_MEDIA_NEXTTRACK:
					if (uctrlNext_Enabled) {
						timerRemoteControl.Enabled = false;
						uAutoRemoteAction = true;
						timerRemoteControl.Enabled = true;
						TrackNext();
					}
					break;
				
				// Channel up moves to the previous album and channel down to the next one. Neither
				// checks a button flag.
				case APPCOMMAND_MEDIA_CHANNEL_UP:
					timerRemoteControl.Enabled = false;
					uAutoRemoteAction = true;
					timerRemoteControl.Enabled = true;
					AlbumPrevious();
					break;

				case APPCOMMAND_MEDIA_CHANNEL_DOWN:
					timerRemoteControl.Enabled = false;
					uAutoRemoteAction = true;
					timerRemoteControl.Enabled = true;
					AlbumNext();
					break;
				
				default:
					result = 0;
					break;				
			}
			
			return result;
		}

		/// <summary>
		/// Runs once, 2000 ms after the last remote browse command. If the player is still playing,
		/// btnPlayPause_Click sees uAutoRemoteAction still set and starts the browsed track. If
		/// playback has stopped, the flag is simply cleared.
		/// </summary>
		private void timerRemoteControl_Tick(object sender, System.EventArgs e) {
			timerRemoteControl.Enabled = false;
			
			if (uCurrentStatus == PlayerStatus.Play) {
				btnPlayPause_Click();
				RefreshPSBbutton();
			}
			uAutoRemoteAction = false;
		}

		/// <summary>
		/// Takes the high 16 bits of LParam and drops the top four device bits. Example: 0x000E0000
		/// gives 14.
		/// </summary>
		private int GET_APPCOMMAND_LPARAM(System.IntPtr LParam) {
			int ptr = unchecked((int)LParam.ToInt64());
			int r = (ptr >> 16) & 0x0FFF;
			return r;
		}
		
		/// <summary>
		/// Toggles playback by state. Stop or Pause starts the selected file. Play pauses, unless a
		/// remote browse is pending, in which case the browsed track starts. Load ignores the
		/// command.
		/// </summary>
		private void btnPlayPause_Click() {
			if (uCtrlLocked) {
				return;
			}
			
			timerRemoteControl.Enabled = false;
			
			switch (uCurrentStatus) {
				case PlayerStatus.Stop:
					uAutoRemoteAction = false;
					CommandPlay();
					break;
					
				case PlayerStatus.Play:
					if (uAutoRemoteAction) {
						uAutoRemoteAction = false;
						CommandPlay();
					}
					else {
						btnPause_Click(null, null);
					}
					break;
					
				case PlayerStatus.Pause:
					uAutoRemoteAction = false;
					CommandPlay();
					break;
					
				case PlayerStatus.Load:
					break;
					
				default:
					break;
			}
		}

		/// <summary>
		/// Plays uNextFileToPlay. TRACK and ALBUM are disabled because the pending selection is now
		/// being played. A current playback is stopped and waited for, and tags and cover are
		/// refreshed before the start. Clearing uCurrentFilePlaying afterwards makes the next
		/// browse remember the new track.
		/// </summary>
		private void CommandPlay() {
			if (uCtrlLocked) {
				return;
			}
			
			ctrlTrack_Enabled(false);
			ctrlAlbum_Enabled(false);
			
			if (uCurrentStatus == PlayerStatus.Play) {
				StopPlayback(true);
			}
			
			IDTag.GetMetaData(uNextFileToPlay);
			UpdateTagInfo();
			UpdateCoverPicture();
			
			StartPlayback(uNextFileToPlay);
			uCurrentFilePlaying = String.Empty;
		}

		/// <summary>
		/// An empty path does nothing. In the Load state the call is dropped, so a load cannot be
		/// started twice.
		/// </summary>
		private void StartPlayback(string audioFile) {
			if (audioFile == string.Empty) {
				return;
			}
			
			switch ( uCurrentStatus ) {
				case PlayerStatus.Load:
					return;
					
				// When paused with a browse pending, the revert tick runs first, so the playlist
				// and tag display go back to the remembered track. The audioFile argument,
				// captured before that, is still the file that is played.
				case PlayerStatus.Pause:
					if (timerNext.Enabled) {
						timerNext_Tick(null, null);
					}
					break;
					
				// From Stop: the load progress timer starts and the state becomes Load.
				// RefreshPSBbutton then sets uCtrlLocked, so further commands are ignored until a
				// later RefreshPSBbutton sees Play or Stop. DoEvents lets the status text paint
				// before the back end is called.
				case PlayerStatus.Stop:
					EnableLoadProgress();
					
					timerNext.Enabled = false;
					statusInfo.Text = "Loading file...";
					uCurrentStatus = PlayerStatus.Load;
					RefreshPSBbutton();
					
					Application.DoEvents();
					break;
			}
			
			switch ( UserConfig.PlayMethod ) {
				case UserConfig.AUDIO_METHOD.PLAYER_WASAPI:
					// Each back end returns 0 on failure. The error text and code are then shown,
					// for example "Error: 255 (0xFF)", and the player returns to Stop. On success
					// the status shows the output format, and Configuration is greyed out while
					// playing.
					if (Wasapi.PcmPlay(audioFile) == 0) {
						string err = String.Empty;
						int code = Wasapi.GetLastError(ref err);
						string id = code.ToString("X");
						
						id = "Error: " + code.ToString() + " (0x" + id + ")";
    					MessageBox.Show(err, id, MessageBoxButtons.OK, MessageBoxIcon.Warning);
						
						statusInfo.Text = string.Empty;
						uCurrentStatus = PlayerStatus.Stop;
						RefreshPSBbutton();
    				}
					else {
						statusInfo.Text = "Playing. Wasapi exclusive " + GetWasapiWaveFormatInfo() + ".";
						ConfigLink_Enabled(false);
						uCurrentStatus = PlayerStatus.Play;
					}
					break;
					
				case UserConfig.AUDIO_METHOD.PLAYER_MME:
					if (Mme.PcmPlay(audioFile) == 0) {
						string err = String.Empty;
						int code = Mme.GetLastError(ref err);
						string id = code.ToString("X");
						
						id = "Error: " + code.ToString() + " (0x" + id + ")";
    					MessageBox.Show(err, id, MessageBoxButtons.OK, MessageBoxIcon.Warning);
						
						statusInfo.Text = string.Empty;
						uCurrentStatus = PlayerStatus.Stop;
						RefreshPSBbutton();
    				}
					else {
						statusInfo.Text = "Playing. MME shared " + GetMmeWaveFormatInfo() + ".";
						ConfigLink_Enabled(false);
						uCurrentStatus = PlayerStatus.Play;
					}
					break;
					
				case UserConfig.AUDIO_METHOD.PLAYER_DS:
					if (DirectSound.PcmPlay(audioFile) == 0) {
						string err = String.Empty;
						int code = DirectSound.GetLastError(ref err);
						string id = code.ToString("X");
						
						id = "Error: " + code.ToString() + " (0x" + id + ")";
    					MessageBox.Show(err, id, MessageBoxButtons.OK, MessageBoxIcon.Warning);
						
						statusInfo.Text = string.Empty;
						uCurrentStatus = PlayerStatus.Stop;
						RefreshPSBbutton();
    				}
					else {
						statusInfo.Text = "Playing. DirectSound shared " + GetDSWaveFormatInfo() + ".";
						ConfigLink_Enabled(false);
						uCurrentStatus = PlayerStatus.Play;
					}
					break;
			}
			// Runs whether the start succeeded or failed, so the bar is always hidden afterwards.
			DisableLoadProgress();
		}

		/// <summary>
		/// The bar stays hidden for the first 1320 ms of a load. timerLoadProgress_Tick makes it
		/// visible and then refreshes it every 680 ms from UserConfig.ProgressValue, until
		/// DisableLoadProgress runs.
		/// </summary>
		private void EnableLoadProgress() {
			progressLoadBar.Value = 0;
			timerLoadProgress.Interval = 1320;
			timerLoadProgress.Enabled = true;
		}

		private void DisableLoadProgress() {
			timerLoadProgress.Enabled = false;
			progressLoadBar.Visible = false;
			progressLoadBar.Value = 0;
		}

		private void timerLoadProgress_Tick(object sender, System.EventArgs e) {
			timerLoadProgress.Enabled = false;
			progressLoadBar.Value = UserConfig.ProgressValue;
			progressLoadBar.Visible = true;
			timerLoadProgress.Interval = 680;
			timerLoadProgress.Enabled = true;
		}
		
		/// <summary>
		/// Fills the info boxes from the IDTag fields loaded by the last IDTag.GetMetaData call.
		/// The track box reads "Index/Count", for example "3/12", and is blank for an empty
		/// playlist.
		/// </summary>
		private void UpdateTagInfo() {
			txtArtist.Text = IDTag.Artist;
			txtTitle.Text = IDTag.Title;
			txtAlbum.Text = IDTag.Album;
			txtComposer.Text = IDTag.Composer;
			txtAudio.Text = Path.GetFileName(uNextFileToPlay);
			txtTrack.Text = Playlist.Index.ToString() + "/" + Playlist.Count.ToString();
			
			if (Playlist.Count == 0) {
				txtTrack.Text = string.Empty;
			}
			
			// The format line is built only from the parts that are set. Example: BitDepth 24,
			// BitRate 0 and Encoding "FLAC" give the frequency text, then "24bit 2ch FLAC ", with
			// a trailing space.
			string txtTmp = String.Empty;
			uint uTmp = 0;

			uTmp = IDTag.SamplingFrequency;
			if (uTmp != 0) {
				txtTmp = Playlist.FriendlyFrequency(uTmp) + " ";
			}
			
			uTmp = IDTag.BitDepth;
			if (uTmp != 0) {
				txtTmp += IDTag.BitDepth + "bit 2ch ";
			}

			uTmp = IDTag.BitRate;
			if (uTmp != 0) {
				txtTmp += IDTag.BitRate + "Kbit/s 2ch ";
			}

			if (IDTag.Encoding != "") {
				txtTmp += IDTag.Encoding + " ";
			}
			
			txtFormat.Text = txtTmp;
		}
		
		/// <summary>
		/// The cover window, if open and not disposed, is told to refresh as well, so both views
		/// match.
		/// </summary>
		private void UpdateCoverPicture() {
			pBoxCover.Image = Playlist.Cover;
			
			if (uCover != null) {
				if (!uCover.IsDisposed) {
					uCover.UpdateCoverPicture();
				}
			}
		}
		
		/// <summary>
		/// Turns the back end's sampling rate into display text, adding bit depth and "2ch PCM".
		/// Rates outside the table are divided by 1000, for example 32000 gives "32KHz". The
		/// decimal separator follows the current culture. The Mme and DirectSound versions below
		/// follow the same pattern with their own tables.
		/// </summary>
		private string GetWasapiWaveFormatInfo() {
			string txtTmp;
			int uTmp = Wasapi.uSamplingFrequency;

			switch (uTmp) {
				case 44100:
					txtTmp = "44.1KHz";
					break;
				case 48000:
					txtTmp = "48KHz";
					break;
				case 88200:
					txtTmp = "88.2KHz";
					break;
				case 96000:
					txtTmp = "96KHz";
					break;
				case 176400:
					txtTmp = "176.4KHz";
					break;
				case 192000:
					txtTmp = "192KHz";
					break;
				case 352800:
					txtTmp = "352.8KHz";
					break;
				case 384000:
					txtTmp = "384KHz";
					break;
				default:
					float fTmp = Wasapi.uSamplingFrequency;
					fTmp /= 1000f;
					txtTmp = fTmp.ToString()+ "KHz";
					break;
			}

			txtTmp += " " + Wasapi.uBitDepth + "bit 2ch PCM";
			return txtTmp;
		}
	
		private string GetMmeWaveFormatInfo() {
			string txtTmp;
			int uTmp = Mme.uSamplingFrequency;

			switch (uTmp) {
				case 44100:
					txtTmp = "44.1KHz";
					break;
				case 48000:
					txtTmp = "48KHz";
					break;
				case 88200:
					txtTmp = "88.2KHz";
					break;
				case 96000:
					txtTmp = "96KHz";
					break;
				case 176400:
					txtTmp = "176.4KHz";
					break;
				case 192000:
					txtTmp = "192KHz";
					break;
				case 352800:
					txtTmp = "352.8KHz";
					break;
				case 384000:
					txtTmp = "384KHz";
					break;
				default:
					float fTmp = Mme.uSamplingFrequency;
					fTmp /= 1000f;
					txtTmp = fTmp.ToString()+ "KHz";
					break;
			}

			txtTmp += " " + Mme.uBitDepth + "bit 2ch PCM";
			return txtTmp;
		}

		/// <summary>
		/// Unlike the other two, this table includes 22050 and stops at 192000. Higher rates fall
		/// to the division branch.
		/// </summary>
		private string GetDSWaveFormatInfo() {
			string txtTmp;
			int uTmp = DirectSound.uSamplingFrequency;

			switch (uTmp) {
				case 22050:
					txtTmp = "22.05KHz";
					break;
				case 44100:
					txtTmp = "44.1KHz";
					break;
				case 48000:
					txtTmp = "48KHz";
					break;
				case 88200:
					txtTmp = "88.2KHz";
					break;
				case 96000:
					txtTmp = "96KHz";
					break;
				case 176400:
					txtTmp = "176.4KHz";
					break;
				case 192000:
					txtTmp = "192KHz";
					break;
				default:
					float fTmp = DirectSound.uSamplingFrequency;
					fTmp /= 1000f;
					txtTmp = fTmp.ToString()+ "KHz";
					break;
			}

			txtTmp += " " + DirectSound.uBitDepth + "bit 2ch PCM";
			return txtTmp;
		}
		
		private void btnStop_Click(object sender, System.EventArgs e) {
			StopPlayback(false);
		}

		/// <summary>
		/// Stops the active back end and sets the state to Stop. It is skipped while locked in
		/// Load. Only Wasapi uses waitforStop. CommandPlay passes true, so the old stream has ended
		/// before a new one starts.
		/// </summary>
		private void StopPlayback(bool waitforStop) {
			if (uCtrlLocked) {
				return;
			}
									
			statusInfo.Text = "Stoping...";
    		Application.DoEvents();

			switch ( UserConfig.PlayMethod ) {
				case UserConfig.AUDIO_METHOD.PLAYER_WASAPI:
					if (waitforStop) {
						Wasapi.PcmStop(true);
					}
					else {
						Wasapi.PcmStop();
					}
					break;
				case UserConfig.AUDIO_METHOD.PLAYER_MME:
					Mme.PcmStop();
					break;
				case UserConfig.AUDIO_METHOD.PLAYER_DS:
					DirectSound.PcmStop();
					break;
			}

			statusInfo.Text = "Stopped.";
			uCurrentStatus = PlayerStatus.Stop;
		}

		/// <summary>
		/// Called when the back end reports the end of a file. It tries, in order: the next
		/// playlist file, then a repeat from track 1, then the next album. If none applies, it
		/// stops. Each option only runs when "play next track" is checked.
		/// </summary>
		private void PlayDone() {
			if (checkPlayNext.Checked) {
				string prev = uNextFileToPlay;
				
				// While a browse is pending, the playlist index is the browsed one, so the track
				// after it is chosen. The revert timer is cancelled, and in that case the tags are
				// not reloaded.
				if (Playlist.GetNextFile(out uNextFileToPlay) == 1) {
					if (timerNext.Enabled) {
						timerNext.Enabled = false;
					}
					else {
						IDTag.GetMetaData(uNextFileToPlay);
						UpdateTagInfo();
					}
					
					// The state is still Play here, so StartPlayback skips the Load step and goes
					// straight to the back end.
					StartPlayback(uNextFileToPlay);
					uCurrentFilePlaying = string.Empty;
					RefreshNPbutton();
					return;
				}
				
				if(checkRepeat.Checked) {
					timerNext.Enabled = false;
					
					Playlist.Index = 1;
					uNextFileToPlay = Playlist.CurrentAudioFile;
					IDTag.GetMetaData(uNextFileToPlay);
					UpdateTagInfo();

					StartPlayback(uNextFileToPlay);
					uCurrentFilePlaying = string.Empty;
					RefreshNPbutton();
					return;
				}

				if (checkPlayAlbum.Checked) {
					timerNext.Enabled = false;
					
					NextPreviousAlbum(1);
					if ( uNextFileToPlay != string.Empty) {
						StartPlayback(uNextFileToPlay);
						return;
					}
				}
				else {
					// With no next album wanted, the selection goes back to the finished file, so
					// Play replays it.
					uNextFileToPlay = prev;
				}
			}
			
			uCurrentStatus = PlayerStatus.Stop;
			RefreshPSBbutton();
			statusInfo.Text = "Stopped.";
		}

		/// <summary>
		/// Called on the back end's error notification. It first returns the player to Stop, then
		/// shows the active back end's last error in the same "Error: n (0xN)" form as
		/// StartPlayback.
		/// </summary>
		private void PlayError() {
			statusInfo.Text = "Stopped.";
			uCurrentStatus = PlayerStatus.Stop;
			RefreshPSBbutton();

			UserConfig.AUDIO_METHOD m = UserConfig.PlayMethod;
			string err = String.Empty;
			string id = string.Empty;
			int code = 0;
			
			switch ( m ) {
				case UserConfig.AUDIO_METHOD.PLAYER_WASAPI:
					code = Wasapi.GetLastError(ref err);
					break;
					
				case UserConfig.AUDIO_METHOD.PLAYER_MME:
					code = Mme.GetLastError(ref err);
					break;
					
				case UserConfig.AUDIO_METHOD.PLAYER_DS:
					code = DirectSound.GetLastError(ref err);
					break;
			}
			
			id = code.ToString("X");		
			id = "Error: " + code.ToString() + " (0x" + id + ")";
			MessageBox.Show(err, id, MessageBoxButtons.OK, MessageBoxIcon.Warning);
		}
		
		/// <summary>
		/// The back end's PcmPause reports the state it ended in: PLAY means it resumed, PAUSE
		/// means it paused, STOP means nothing was playing. The status text and state follow that
		/// result. STOP is the default if no back end matches.
		/// </summary>
		private void btnPause_Click(object sender, System.EventArgs e) {
			if (uCtrlLocked) {
				return;
			}
			
			PlayerFlags result = PlayerFlags.STOP;
			statusInfo.Text = "Pausing...";
			
			UserConfig.AUDIO_METHOD d = UserConfig.PlayMethod;
			switch ( d ) {
				case UserConfig.AUDIO_METHOD.PLAYER_WASAPI:
					result = Wasapi.PcmPause();
					break;
				case UserConfig.AUDIO_METHOD.PLAYER_MME:
					result = Mme.PcmPause();
					break;
				case UserConfig.AUDIO_METHOD.PLAYER_DS:
					result = DirectSound.PcmPause();
					break;
			}
			
			switch (result) {
				case PlayerFlags.PLAY:
					// Comparing with 0 selects the first AUDIO_METHOD value, as the Wasapi text
					// shows.
					if (d == 0) {
						statusInfo.Text = "Playing. Wasapi exclusive " + GetWasapiWaveFormatInfo() + ".";
					}
					if (d == UserConfig.AUDIO_METHOD.PLAYER_MME) {
						statusInfo.Text = "Playing. MME shared " + GetMmeWaveFormatInfo() + ".";
					}
					if (d == UserConfig.AUDIO_METHOD.PLAYER_DS) {
						statusInfo.Text = "Playing. DirectSound shared " + GetDSWaveFormatInfo() + ".";
					}
					uCurrentStatus = PlayerStatus.Play;
					break;
				case PlayerFlags.PAUSE:
					statusInfo.Text = "Pause...";
					uCurrentStatus = PlayerStatus.Pause;
					break;
				case PlayerFlags.STOP:
					statusInfo.Text = "Stopped.";
					uCurrentStatus = PlayerStatus.Stop;
					break;
			}
			RefreshPSBbutton();
		}

		private void formMain_DragEnter(object sender, DragEventArgs e) {
			if (e.Data.GetDataPresent(DataFormats.FileDrop)) {
				e.Effect = DragDropEffects.Copy; }
			else e.Effect = DragDropEffects.None;
		}
		
		/// <summary>
		/// Only the first dropped path is used. Playlist.Initialize builds the list from it. If
		/// nothing playable is found, the current selection and display are left unchanged.
		/// Dropping only selects the file; it does not start playback.
		/// </summary>
		private void formMain_DragDrop(object sender, DragEventArgs e) {
			string[] currentAudioInfo = (string[])e.Data.GetData(DataFormats.FileDrop, false);
			
			Playlist.Initialize( currentAudioInfo[0] );
			if (Playlist.Count == 0) {
				return;
			}

			uNextFileToPlay = Playlist.CurrentAudioFile;
			IDTag.GetMetaData(uNextFileToPlay);
			UpdateTagInfo();
			RefreshNPbutton();
			labelInfo.Visible = false;
			
			UpdateCoverPicture();
		}
		
		/// <summary>
		/// These three handlers keep the boxes consistent. Turning off "play next track" clears the
		/// other two. "play next album" and "repeat album" each force "play next track" on and
		/// clear each other. Each change is written to UserConfig, and setting Checked here fires
		/// the other handlers in turn.
		/// </summary>
		private void checkPlayNext_CheckedChanged(object sender, System.EventArgs e) {
			bool isChecked = checkPlayNext.Checked;
			UserConfig.PlayNext = isChecked;
			
			if (isChecked == false) {
				checkPlayAlbum.Checked = false;
				checkRepeat.Checked = false;
			}
		}
		
		private void checkPlayAlbum_CheckedChanged(object sender, System.EventArgs e) {
			bool trueValue = true;
			
			bool isChecked = checkPlayAlbum.Checked;
			UserConfig.NextAlbum = isChecked;
			
			if ((isChecked == trueValue) && ( isChecked == trueValue)) {
				checkPlayNext.Checked = true;
				checkRepeat.Checked = false;
			}
		}

		private void checkRepeat_CheckedChanged(object sender, System.EventArgs e) {
			bool trueValue = true;
			
			bool isChecked = checkRepeat.Checked;
			UserConfig.Repeat = isChecked;
			
			if ((isChecked == trueValue) && ( isChecked == trueValue)) {
				checkPlayNext.Checked = true;
				checkPlayAlbum.Checked = false;
			}
		}

		/// <summary>
		/// A right click opens the user's Music folder. Any other button opens Explorer with the
		/// current file selected when it exists. Otherwise it opens that file's folder, falling
		/// back to Music and then to Documents when a folder does not exist.
		/// </summary>
		private void MyMusicLink_MouseClick(object sender, System.Windows.Forms.MouseEventArgs e) {
			string currentAudioFolder = String.Empty;
			string destinationFolder = String.Empty;
			
			switch (e.Button) {
				case MouseButtons.Right:
					destinationFolder = Environment.GetFolderPath(Environment.SpecialFolder.MyMusic);
					Process.Start(destinationFolder);
					return;
				
				default:
					currentAudioFolder = Playlist.CurrentAudioFile;
					if (File.Exists(currentAudioFolder)) {
						currentAudioFolder = Path.GetFullPath(currentAudioFolder);
					    String select = "/select, " + "\"" + currentAudioFolder + "\"";
					    Process.Start("explorer.exe", select);
					    return;
					}

					if (currentAudioFolder != "") {
						destinationFolder = Path.GetDirectoryName(currentAudioFolder);		
					}
  					if (!Directory.Exists(destinationFolder)) {
						destinationFolder = Environment.GetFolderPath(Environment.SpecialFolder.MyMusic);
					}
  					if (!Directory.Exists(destinationFolder)) {
						destinationFolder = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
					}
					
					Process.Start(destinationFolder);
					break;
			}
		}

		/// <summary>
		/// Launch failures, such as a missing executable, are swallowed, so the click does nothing.
		/// </summary>
		private void OptimizeFileLink_Click(object sender, System.EventArgs e) {
			string optimizeFile = "optimize.exe";
			
			try {
				Process.Start(optimizeFile);
			}
			catch {
				// nothing
			}
		}
	
		private void htmlLink_Click(object sender, System.EventArgs e) {
			Process.Start("http://www.norsatra.example/");
		}
		
		/// <summary>
		/// Same rules as RefreshNPbutton, but only when "play next track" is checked. Otherwise
		/// both buttons are disabled.
		/// </summary>
		private void RefreshNPbuttonA01() {
			if (checkPlayNext.Checked) {
				ctrlNext_Enabled(true);
				ctrlPrevious_Enabled(true);
				
				if (Playlist.Index == 1) {
					ctrlPrevious_Enabled(false);
				}
				
				if (Playlist.Index == Playlist.Count) {
					ctrlNext_Enabled(false);
				}

				if (Playlist.Index == 0) {
					ctrlNext_Enabled(false);
					ctrlPrevious_Enabled(false);
				}
				return;
			}

			ctrlPrevious_Enabled(false);
			ctrlNext_Enabled(false);
		}
		
		/// <summary>
		/// Sets previous and next from the playlist position. Example: Index 1 of Count 1 disables
		/// both, and Index 0 means an empty list and disables both.
		/// </summary>
		private void RefreshNPbutton() {
			ctrlNext_Enabled(true);
			ctrlPrevious_Enabled(true);
			
			if (Playlist.Index == 1) {
				ctrlPrevious_Enabled(false);
			}
			
			if (Playlist.Index == Playlist.Count) {
				ctrlNext_Enabled(false);
			}

			if (Playlist.Index == 0) {
				ctrlNext_Enabled(false);
				ctrlPrevious_Enabled(false);
			}
		}

		/// <summary>
		/// Sets the Play and Pause button looks for the current state, and keeps uCtrlLocked in
		/// step: set in Load, cleared in Play and Stop, unchanged in Pause. Stop also re-enables
		/// the Configuration link that a successful start greyed out.
		/// </summary>
		private void RefreshPSBbutton() {
			switch (uCurrentStatus) {
				case PlayerStatus.Load:
					ctrlPlay.BackColor = Color.FromArgb(112, 112, 112);
					ctrlPlay.Image = Project.Properties.Resources.buttonPlayUp;
					uCtrlLocked = true;
					break;
					
				case PlayerStatus.Pause:
					ctrlPlay.BackColor = uCtrlColor;
					ctrlPlay.Image = Project.Properties.Resources.buttonPlayUp;
					ctrlPause.Image = Project.Properties.Resources.buttonPauseDown;
					break;
				
				case PlayerStatus.Play:
					ctrlPlay.BackColor = uCtrlHighlight;
					ctrlPlay.Image = Project.Properties.Resources.buttonPlayDown;
					ctrlPause.BackColor = uCtrlColor;
					ctrlPause.Image = Project.Properties.Resources.buttonPauseUp;
					uCtrlLocked = false;
					break;
					
				case PlayerStatus.Stop:
					ctrlPlay.BackColor = uCtrlColor;
					ctrlPlay.Image = Project.Properties.Resources.buttonPlayUp;
					ctrlPause.BackColor = uCtrlColor;
					ctrlPause.Image = Project.Properties.Resources.buttonPauseUp;
					uCtrlLocked = false;
					ConfigLink_Enabled(true);
					break;
				default:
					break;
			}
			
		}
			
		private void labelPreviousAlbum_Click(object sender, System.EventArgs e) {
			AlbumPrevious();
		}
		
		/// <summary>
		/// Album browsing is ignored while locked or when the playlist is empty. The first browse
		/// step records the playing file and index. The revert timer is stopped during the move and
		/// restarted after it, so each press resets the countdown.
		/// </summary>
		private void AlbumPrevious() {
			if (uCtrlLocked) {
				return;
			}

			if (Playlist.Count == 0) {
				return;
			}
			
			timerNext.Enabled = false;
			
			if (uCurrentFilePlaying == "") {
				uCurrentFilePlaying = Playlist.CurrentAudioFile;
				uCurrentIndexToPlay = Playlist.Index;
			}
			
			NextPreviousAlbum(-1);
			
			timerNext.Enabled = true;
		}

		private void labelNextAlbum_Click(object sender, System.EventArgs e) {
			AlbumNext();
		}
		
		private void AlbumNext() {
			if (uCtrlLocked) {
				return;
			}
			
			if (Playlist.Count == 0) {
				return;
			}

			timerNext.Enabled = false;
			
			if (uCurrentFilePlaying == "") {
				uCurrentFilePlaying = Playlist.CurrentAudioFile;
				uCurrentIndexToPlay = Playlist.Index;
			}
			
			NextPreviousAlbum(1);
			
			timerNext.Enabled = true;
		}
		
		/// <summary>
		/// position is +1 for the next folder and -1 for the previous one. A return of 0 from
		/// GetNextFolder means no such folder, and nothing changes. Otherwise the playlist is
		/// rebuilt from the new folder and its current file becomes the selection.
		/// </summary>
		private void NextPreviousAlbum(int position) {
			string destinationFolder;
			
			if ( Playlist.GetNextFolder(out destinationFolder, position) == 0) {
				return;
			}
			
			Playlist.Initialize(destinationFolder);
			uNextFileToPlay = Playlist.CurrentAudioFile;

			IDTag.GetMetaData(uNextFileToPlay);
			UpdateTagInfo();

			RefreshNPbutton();
			UpdateCoverPicture();
		}

		private void btnNext_Click(object sender, System.EventArgs e) {
			TrackNext();
		}
		
		/// <summary>
		/// Moves the selection to the following track and shows its tags without playing it. It
		/// remembers the playing position on the first step and restarts the revert timer. The
		/// return value of GetNextFile is not checked.
		/// </summary>
		private void TrackNext() {
			if (uCtrlLocked) {
				return;
			}
			
			timerNext.Enabled = false;
			
			if (uCurrentFilePlaying == "") {
				uCurrentFilePlaying = Playlist.CurrentAudioFile;
				uCurrentIndexToPlay = Playlist.Index;
			}
			
			Playlist.GetNextFile(out uNextFileToPlay);
			IDTag.GetMetaData(uNextFileToPlay);
			UpdateTagInfo();

			timerNext.Enabled = true;
			RefreshNPbutton();
		}

		private void btnPrevious_Click(object sender, System.EventArgs e) {
			TrackPrevious();
		}

		/// <summary>
		/// Mirror of TrackNext that uses GetPreviousFile.
		/// </summary>
		private void TrackPrevious() {
			if (uCtrlLocked) {
				return;
			}
			
			timerNext.Enabled = false;
			
			if (uCurrentFilePlaying == "") {
				uCurrentFilePlaying = Playlist.CurrentAudioFile;
				uCurrentIndexToPlay = Playlist.Index;
			}
			
			Playlist.GetPreviousFile(ref uNextFileToPlay);
			IDTag.GetMetaData(uNextFileToPlay);
			UpdateTagInfo();

			timerNext.Enabled = true;
			RefreshNPbutton();
		}

		/// <summary>
		/// Fires when a browse is left alone past timerNext's interval. It rebuilds the playlist
		/// from the remembered file, which may be in another album after an album browse, then
		/// restores its index. Selection, tags, buttons and cover return to the playing track, and
		/// TRACK and ALBUM are disabled again.
		/// </summary>
		private void timerNext_Tick(object sender, System.EventArgs e) {
			timerNext.Enabled = false;
			
			Playlist.Initialize(uCurrentFilePlaying);
			uCurrentFilePlaying = string.Empty;
			Playlist.Index = uCurrentIndexToPlay;

			uNextFileToPlay = Playlist.CurrentAudioFile;
			
			IDTag.GetMetaData(uNextFileToPlay);
			UpdateTagInfo();
			
			ctrlTrack_Enabled(false);
			ctrlAlbum_Enabled(false);
			
			RefreshNPbutton();
			UpdateCoverPicture();
		}
		
		/// <summary>
		/// Keeps one cover window in a static field and creates a new one if it was never made or
		/// was closed and disposed.
		/// </summary>
		private void pBoxCover_Click(object sender, System.EventArgs e) {
			if (uCover == null) {
				uCover = new formCover();
			}
			
			if (uCover.IsDisposed) {
				uCover = new formCover();
			}

			uCover.Show();
			uCover.BringToFront();
		}
		
		private void lblAbout_Click(object sender, System.EventArgs e) {
			formAbout about = new formAbout();
			about.ShowDialog();
		}
		
		private void ConfigLink_Enabled(bool value) {
			bool trueValue = true;
			
			uConfigLink_Enabled = value;
			
			if (value) {
				if (value == trueValue) {
					this.ConfigLink.ForeColor = uMenuColor;
					this.ConfigLink.Cursor = Cursors.Hand;
				}
			}
			else {
				this.ConfigLink.ForeColor = uMenuDisabled;
				this.ConfigLink.Cursor = Cursors.Default;
			}
		}
		
		/// <summary>
		/// Ignored while greyed out during playback. After OK, the status shows the version and
		/// chosen back end, for example "Audio player v… - MME". Colors are reapplied only when the
		/// skin name changed.
		/// </summary>
		private void ConfigLink_Click(object sender, System.EventArgs e) {
			if (uConfigLink_Enabled == false) {
				return;
			}
			
			string oldSkin = UserConfig.SkinName;
			
			formConfig config = new formConfig();
			if (config.ShowDialog() == DialogResult.Cancel) {
				return;
			}
			
			string newInfo = "Audio player v" + this.ProductVersion;

			UserConfig.AUDIO_METHOD d = UserConfig.PlayMethod;
			switch ( d ) {
				case UserConfig.AUDIO_METHOD.PLAYER_WASAPI:
					newInfo += " - Wasapi";
					break;
				case UserConfig.AUDIO_METHOD.PLAYER_MME:
					newInfo += " - MME";
					break;
				case UserConfig.AUDIO_METHOD.PLAYER_DS:
					newInfo += " - DirectSound";
					break;
			}
			
			this.statusInfo.Text = newInfo;
			
			if (oldSkin == UserConfig.SkinName) {
				return;
			}
			
			RefreskSkin();
			RefreshNPbutton();
		}

		/// <summary>
		/// Reads each skin color from UserConfig and applies it to its group of controls. The u*
		/// color fields are updated too, because the hover, press and disabled handlers read them
		/// later. The mask labels take the same color as the form background.
		/// </summary>
		private void RefreskSkin() {
			uMenuDisabled = UserConfig.GetSkinColor(SkinColor.MenuDisabled);
			uCtrlOver = UserConfig.GetSkinColor(SkinColor.CtrlOver);
			uCtrlHighlight = UserConfig.GetSkinColor(SkinColor.CtrlHighlight);
			uCtrlDisabled = UserConfig.GetSkinColor(SkinColor.CtrlDisabled);
			
			// Menu
			uMenuColor = UserConfig.GetSkinColor(SkinColor.MenuColor);
			
			MyMusicLink.ForeColor = uMenuColor;
			OptimizeFileLink.ForeColor = uMenuColor;
			ConfigLink.ForeColor = uMenuColor;
			checkPlayNext.ForeColor = uMenuColor;
			checkPlayAlbum.ForeColor = uMenuColor;
			checkRepeat.ForeColor = uMenuColor;
			AboutLink.ForeColor = uMenuColor;
			htmlLink.ForeColor = uMenuColor;
			
			Color lineColor = UserConfig.GetSkinColor(SkinColor.MenuBackground);
			
			MyMusicLink.BackColor = lineColor;
			OptimizeFileLink.BackColor = lineColor;
			ConfigLink.BackColor = lineColor;
			checkPlayNext.BackColor = lineColor;
			checkPlayAlbum.BackColor = lineColor;
			checkRepeat.BackColor = lineColor;
			AboutLink.BackColor = lineColor;
			htmlLink.BackColor = lineColor;
			lblVersion.BackColor = lineColor;

			//Audio Picture
			pBoxCover.BackColor = UserConfig.GetSkinColor(SkinColor.BoxColor);
			
			//Borders
			BorderTopB.BackColor = lineColor;
			BorderLeft.BackColor = lineColor;
			
			//controls
			ctrlTrack.ForeColor = uMenuColor;
			ctrlPrevious.ForeColor = uMenuColor;
			ctrlNext.ForeColor = uMenuColor;
			ctrlAlbumPrevious.ForeColor = uMenuColor;
			ctrlAlbum.ForeColor = uMenuColor;
			ctrlAlbumNext.ForeColor = uMenuColor;

			// uCtrlColor must be set before it is applied to the control backgrounds below.
			uCtrlColor = UserConfig.GetSkinColor(SkinColor.CtrlColor);
			
			ctrlPlay.BackColor = uCtrlColor;
			ctrlStop.BackColor = uCtrlColor;
			ctrlPause.BackColor = uCtrlColor;
			
			ctrlTrack.BackColor = uCtrlColor;
			ctrlPrevious.BackColor = uCtrlColor;
			ctrlNext.BackColor = uCtrlColor;
			ctrlAlbumPrevious.BackColor = uCtrlColor;
			ctrlAlbum.BackColor = uCtrlColor;
			ctrlAlbumNext.BackColor = uCtrlColor;

			
			//Info Color
			Color textColor = UserConfig.GetSkinColor(SkinColor.TextColor);
			
			labelMusic.ForeColor = textColor;
			labelArtist.ForeColor = textColor;
			labelTitle.ForeColor = textColor;
			labelAlbum.ForeColor = textColor;
			labelComposer.ForeColor = textColor;
			labelAudio.ForeColor = textColor;
			labelTrack.ForeColor = textColor;
			
			statusInfo.ForeColor = textColor;
			txtArtist.ForeColor = textColor;
			txtTitle.ForeColor = textColor;
			txtAlbum.ForeColor = textColor;
			txtComposer.ForeColor = textColor;
			txtAudio.ForeColor = textColor;
			txtTrack.ForeColor = textColor;
			txtDuration.ForeColor = textColor;
			txtFormat.ForeColor = textColor;
			
			//Back Color
			Color backColor = UserConfig.GetSkinColor(SkinColor.BackColor);
			
			txtArtist.BackColor = backColor;
			txtTitle.BackColor = backColor;
			txtAlbum.BackColor = backColor;
			txtComposer.BackColor = backColor;
			txtAudio.BackColor = backColor;
			txtTrack.BackColor = backColor;
			txtDuration.BackColor = backColor;
			txtFormat.BackColor = backColor;
			this.BackColor = backColor;

			//mask
			mask1.BackColor = backColor;
			mask2.BackColor = backColor;
			mask3.BackColor = backColor;
			mask4.BackColor = backColor;

			mask5.BackColor = backColor;
			mask6.BackColor = backColor;
			mask7.BackColor = backColor;
			mask8.BackColor = backColor;
			mask9.BackColor = backColor;
			mask10.BackColor = backColor;
			mask11.BackColor = backColor;
			mask12.BackColor = backColor;
		}

		private void ctrlMinimize_MouseEnter(object sender, System.EventArgs e) {
			ctrlMinimize.BackColor = System.Drawing.SystemColors.ControlLight;
		}
		private void ctrlMinimize_MouseLeave(object sender, System.EventArgs e) {
			ctrlMinimize.BackColor = System.Drawing.SystemColors.Window;
		}
		
		private void ctrlClose_MouseEnter(object sender, System.EventArgs e) {
			ctrlClose.BackColor = System.Drawing.SystemColors.ControlLight;
		}
		private void ctrlClose_MouseLeave(object sender, System.EventArgs e) {
			ctrlClose.BackColor = System.Drawing.SystemColors.Window;
		}
		
		
		private void ctrlMinimize_Click(object sender, System.EventArgs e) {
			this.WindowState = FormWindowState.Minimized;
		}

		private void ctrlClose_Click(object sender, System.EventArgs e) {
			this.Close();
		}
		

		private void BorderTop_MouseMove(object sender, System.Windows.Forms.MouseEventArgs e) {
			form_MouseMove(null, e);
		}
		
		private void BorderTopB_MouseMove(object sender, System.Windows.Forms.MouseEventArgs e) {
			form_MouseMove(null, e);
		}
		
		/// <summary>
		/// Drags the borderless window from the top border labels. The first move event records
		/// where the cursor and the form started. While the left button is held, each move starts
		/// the 60 ms timer that repositions the form. A move with no button resets the anchor, so
		/// the next drag starts fresh.
		/// </summary>
		private void form_MouseMove(object nullObject, System.Windows.Forms.MouseEventArgs e) {
			if (uNewMove) {
				uNewMove = false;
				uInitialMouseLocation = Cursor.Position;
				uInitialFormLocation = this.Location;
			}
			
			switch (e.Button) {
				case MouseButtons.Left:
					this.timerMoveWindow.Enabled = true;
					break;
				
				default:
					uNewMove = true;
					break;
			}
		}
		
		/// <summary>
		/// Moves the form by the cursor's offset from the drag anchor. Example: anchor cursor
		/// (500,300) and form (100,50), with the cursor now at (520,290), put the form at (120,40).
		/// </summary>
		private void timerMoveWindow_Tick(object sender, System.EventArgs e) {
			this.timerMoveWindow.Enabled = false;
			int deltaX = Cursor.Position.X - uInitialMouseLocation.X;
			int deltaY = Cursor.Position.Y - uInitialMouseLocation.Y;
			
			Point newPosition = new Point();
			newPosition.X = uInitialFormLocation.X + deltaX;
			newPosition.Y = uInitialFormLocation.Y + deltaY;
			
			this.Location = newPosition;
		}
		
		
		/// <summary>
		/// Shows enabled or disabled through color and cursor only, and stores the flag that the
		/// mouse handlers check before acting.
		/// </summary>
		private void ctrlPrevious_Enabled(bool value) {
			bool trueValue = true;
			uctrlPrevious_Enabled = value;
			
			if (value) {
				if (value == trueValue) {
					this.ctrlPrevious.ForeColor = uMenuColor;
					this.ctrlPrevious.Cursor = Cursors.Hand;
				}
			}
			else {
				this.ctrlPrevious.ForeColor = uCtrlDisabled;
				this.ctrlPrevious.Cursor = Cursors.Default;
			}
		}
		
		private void ctrlNext_Enabled(bool value) {
			bool trueValue = true;
			uctrlNext_Enabled = value;
			
			if (value) {
				if (value == trueValue) {
					this.ctrlNext.ForeColor = uMenuColor;
					this.ctrlNext.Cursor = Cursors.Hand;
				}
			}
			else {
				this.ctrlNext.ForeColor = uCtrlDisabled;
				this.ctrlNext.Cursor = Cursors.Default;
			}
		}
		
		/// <summary>
		/// TRACK and ALBUM have no disabled color. Disabling only resets the background and cursor.
		/// The flag is what blocks the click.
		/// </summary>
		private void ctrlTrack_Enabled(bool value) {
			bool trueValue = true;
			uctrlTrack_Enabled = value;
			
			if (value) {
				if (value == trueValue) {
					this.ctrlTrack.Cursor = Cursors.Hand;
				}
			}
			else {
				this.ctrlTrack.BackColor = uCtrlColor;
				this.ctrlTrack.Cursor = Cursors.Default;
			}
		}
		
		private void ctrlAlbum_Enabled(bool value) {
			bool trueValue = true;
			uctrlAlbum_Enabled = value;
			
			if (value) {
				if (value == trueValue) {
					this.ctrlAlbum.Cursor = Cursors.Hand;
				}
			}
			else {
				this.ctrlAlbum.BackColor = uCtrlColor;
				this.ctrlAlbum.Cursor = Cursors.Default;
			}
		}
		
		
		private void ctrlPlay_MouseDown(object sender, System.Windows.Forms.MouseEventArgs e) {
			this.ctrlPlay.BackColor = uCtrlHighlight;
		}

		private void ctrlPlay_MouseUp(object sender, System.Windows.Forms.MouseEventArgs e) {
			CommandPlay();
			RefreshPSBbutton();
		}

		private void ctrlStop_MouseDown(object sender, System.Windows.Forms.MouseEventArgs e) {
			this.ctrlStop.BackColor = uCtrlHighlight;
		}

		private void ctrlStop_MouseUp(object sender, System.Windows.Forms.MouseEventArgs e) {
			btnStop_Click(null, null);
			RefreshPSBbutton();
			this.ctrlStop.BackColor = uCtrlColor;
		}

		private void ctrlPause_MouseDown(object sender, System.Windows.Forms.MouseEventArgs e) {
			this.ctrlPause.BackColor = uCtrlHighlight;
		}

		private void ctrlPause_MouseUp(object sender, System.Windows.Forms.MouseEventArgs e) {
			btnPause_Click(null, null);
			RefreshPSBbutton();
		}

		private void ctrlPrevious_MouseDown(object sender, System.Windows.Forms.MouseEventArgs e) {
			if (uctrlPrevious_Enabled == false) {
				return;
			}
			if (e.Button != MouseButtons.Left) {
				return;
			}

			this.ctrlPrevious.BackColor = uCtrlHighlight;
		}

		/// <summary>
		/// Acts on a left release only while enabled. After browsing, TRACK is enabled so the user
		/// can click it to play the selection.
		/// </summary>
		private void ctrlPrevious_MouseUp(object sender, System.Windows.Forms.MouseEventArgs e) {
			if (uctrlPrevious_Enabled == false) {
				return;
			}
			if (e.Button != MouseButtons.Left) {
				return;
			}

			TrackPrevious();
			ctrlTrack_Enabled(true);
			this.ctrlPrevious.BackColor = uCtrlColor;
		}
		
		private void ctrlNext_MouseDown(object sender, System.Windows.Forms.MouseEventArgs e) {
			if (uctrlNext_Enabled == false) {
				return;
			}
			if (e.Button != MouseButtons.Left) {
				return;
			}

			this.ctrlNext.BackColor = uCtrlHighlight;
		}

		private void ctrlNext_MouseUp(object sender, System.Windows.Forms.MouseEventArgs e) {
			if (uctrlNext_Enabled == false) {
				return;
			}
			if (e.Button != MouseButtons.Left) {
				return;
			}

			TrackNext();
			ctrlTrack_Enabled(true);
			this.ctrlNext.BackColor = uCtrlColor;
		}
		
		private void ctrlTrack_MouseDown(object sender, System.Windows.Forms.MouseEventArgs e) {
			if (e.Button != MouseButtons.Left) {
				return;
			}
			if (uctrlTrack_Enabled) {
				this.ctrlTrack.BackColor = uCtrlHighlight;
			}
		}
		
		private void ctrlAlbum_MouseDown(object sender, System.Windows.Forms.MouseEventArgs e) {
			if (e.Button != MouseButtons.Left) {
				return;
			}
			if (uctrlAlbum_Enabled) {
				this.ctrlAlbum.BackColor = uCtrlHighlight;
			}
		}

		/// <summary>
		/// Plays the browsed track. Play is highlighted before CommandPlay, and RefreshPSBbutton
		/// then sets the final look for the new state.
		/// </summary>
		private void ctrlTrack_MouseUp(object sender, System.Windows.Forms.MouseEventArgs e) {
			if (e.Button != MouseButtons.Left) {
				return;
			}
			
			if (uctrlTrack_Enabled == false) {
				return;
			}

			this.ctrlPlay.BackColor = uCtrlHighlight;
			CommandPlay();
			RefreshPSBbutton();
			this.ctrlTrack.BackColor = uCtrlColor;
		}

		private void ctrlAlbum_MouseUp(object sender, System.Windows.Forms.MouseEventArgs e) {
			if (e.Button != MouseButtons.Left) {
				return;
			}
			
			if (uctrlAlbum_Enabled == false) {
				return;
			}

			this.ctrlPlay.BackColor = uCtrlHighlight;
			CommandPlay();
			RefreshPSBbutton();
			this.ctrlAlbum.BackColor = uCtrlColor;
		}
		
		private void ctrlAlbumPrevious_MouseDown(object sender, System.Windows.Forms.MouseEventArgs e) {
			if (e.Button != MouseButtons.Left) {
				return;
			}
			this.ctrlAlbumPrevious.BackColor = uCtrlHighlight;
		}

		/// <summary>
		/// Album buttons have no enabled flag, so AlbumPrevious's own checks decide whether
		/// anything happens. ALBUM is then enabled so the browsed album can be played.
		/// </summary>
		private void ctrlAlbumPrevious_MouseUp(object sender, System.Windows.Forms.MouseEventArgs e) {
			if (e.Button != MouseButtons.Left) {
				return;
			}
			AlbumPrevious();
			ctrlAlbum_Enabled(true);
			this.ctrlAlbumPrevious.BackColor = uCtrlColor;
		}

		private void ctrlAlbumNext_MouseDown(object sender, System.Windows.Forms.MouseEventArgs e) {
			if (e.Button != MouseButtons.Left) {
				return;
			}
			this.ctrlAlbumNext.BackColor = uCtrlHighlight;
		}
		
		private void ctrlAlbumNext_MouseUp(object sender, System.Windows.Forms.MouseEventArgs e) {
			if (e.Button != MouseButtons.Left) {
				return;
			}
			AlbumNext();
			ctrlAlbum_Enabled(true);
			this.ctrlAlbumNext.BackColor = uCtrlColor;
		}


		/// <summary>
		/// The hover color is skipped while playing, so the highlighted Play look set by
		/// RefreshPSBbutton is kept. Pause does the same for its paused look.
		/// </summary>
		private void ctrlPlay_MouseEnter(object sender, System.EventArgs e) {
			if (uCurrentStatus == PlayerStatus.Play) {
				return;
			}
			this.ctrlPlay.BackColor = uCtrlOver;
		}

		private void ctrlPlay_MouseLeave(object sender, System.EventArgs e) {
			if (uCurrentStatus == PlayerStatus.Play) {
				return;
			}
			this.ctrlPlay.BackColor = uCtrlColor;
		}

		private void ctrlStop_MouseEnter(object sender, System.EventArgs e) {
			this.ctrlStop.BackColor = uCtrlOver;
		}

		private void ctrlStop_MouseLeave(object sender, System.EventArgs e) {
			this.ctrlStop.BackColor = uCtrlColor;
		}

		private void ctrlPause_MouseEnter(object sender, System.EventArgs e) {
			if (uCurrentStatus == PlayerStatus.Pause) {
				return;
			}
			this.ctrlPause.BackColor = uCtrlOver;
		}

		private void ctrlPause_MouseLeave(object sender, System.EventArgs e) {
			if (uCurrentStatus == PlayerStatus.Pause) {
				return;
			}
			this.ctrlPause.BackColor = uCtrlColor;
		}

		private void ctrlTrack_MouseEnter(object sender, System.EventArgs e) {
			if (uctrlTrack_Enabled ) {
				this.ctrlTrack.BackColor = uCtrlOver;
			}
		}

		private void ctrlTrack_MouseLeave(object sender, System.EventArgs e) {
			this.ctrlTrack.BackColor = uCtrlColor;
		}

		private void ctrlPrevious_MouseEnter(object sender, System.EventArgs e) {
			if (uctrlPrevious_Enabled) {
				this.ctrlPrevious.BackColor = uCtrlOver;
			}
		}

		private void ctrlPrevious_MouseLeave(object sender, System.EventArgs e) {
			this.ctrlPrevious.BackColor = uCtrlColor;
		}
		
		private void ctrlNext_MouseEnter(object sender, System.EventArgs e) {
			if (uctrlNext_Enabled) {
				this.ctrlNext.BackColor = uCtrlOver;
			}
		}

		private void ctrlNext_MouseLeave(object sender, System.EventArgs e) {
			this.ctrlNext.BackColor = uCtrlColor;
		}
		
		private void ctrlAlbumPrevious_MouseEnter(object sender, System.EventArgs e) {
			this.ctrlAlbumPrevious.BackColor = uCtrlOver;
		}

		private void ctrlAlbumPrevious_MouseLeave(object sender, System.EventArgs e) {
			this.ctrlAlbumPrevious.BackColor = uCtrlColor;
		}

		private void ctrlAlbum_MouseEnter(object sender, System.EventArgs e) {
			if (uctrlAlbum_Enabled) {
				this.ctrlAlbum.BackColor = uCtrlOver;
			}
		}

		private void ctrlAlbum_MouseLeave(object sender, System.EventArgs e) {
			this.ctrlAlbum.BackColor = uCtrlColor;
		}

		private void ctrlAlbumNext_MouseEnter(object sender, System.EventArgs e) {
			this.ctrlAlbumNext.BackColor = uCtrlOver;
		}

		private void ctrlAlbumNext_MouseLeave(object sender, System.EventArgs e) {
			this.ctrlAlbumNext.BackColor = uCtrlColor;
		}
		
		/// <summary>
		/// Space is turned into a play/pause command. 0xE0000 puts 14, APPCOMMAND_MEDIA_PLAY_PAUSE,
		/// in the bits that ExecuteCommand reads. KeyPreview on the form lets this run whichever
		/// control has focus.
		/// </summary>
		private void formMain_KeyDown(object sender, System.Windows.Forms.KeyEventArgs e) {
			int retval = 0;

			switch (e.KeyData) {

				case Keys.Space:
					retval = 0xE0000;
					ExecuteCommand((System.IntPtr)retval);
					break;
					
				default:
					break;
			}
		}
	}
	
}
