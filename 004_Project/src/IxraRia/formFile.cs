/*
 * Runs a one-window workflow: pick an audio file, have the Optimize class prepare, load and
 * repeatedly process it, then save the result under a chosen name. Each long step is started
 * asynchronously on Optimize and watched by a WinForms timer that polls JobInProgress. When a step
 * ends, the timer calls NextSequence, which reads the shared uSequence counter to choose the next
 * check or start step. timerLoadProgress polls initialization, loading and saving;
 * timerHarmonization polls each processing pass, and timerOptimizeNext chains further passes by
 * the count chosen in the combo box. Static fields hold the step counter, timing, pass counters
 * and last used directories.
 */
using System;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace IxraRia {
	/// <summary>
	/// Optimizes an audio file.
	/// </summary>
	public class formFile : Form
	{
		// Constructor
		// ===========
		//

		/// <summary>
		/// Create a "formFile" instance.
		/// Open audio file, optimize.
		/// </summary>
		public formFile()
		{
			// Required instruction by designer
			InitializeComponent();
		}
		// End of Constructor
		// ==================


		// Form
		// ====
		//

		/// <summary>
		/// Load form.
		/// </summary>
		private void formFile_Load(object sender, EventArgs e)
		{
			// Bugfix
			Icon = Properties.Resources.IconApplication;
			// Get entry
			string uExecFile = Application.ExecutablePath;
			// The caption shows the executable's file version, so it follows the built assembly
			// and not a constant.
			string uFileVersion = System.Diagnostics.FileVersionInfo.GetVersionInfo(uExecFile).FileVersion;
			Text = "Audio file optimizer v" + uFileVersion;
			// Patch for Windows XP...if not Vista
			if (Font.Name != "Corbel")
			{
				// The designer sets Corbel on the form; when that font is not available the form's
				// font name differs, and the code switches every custom-sized font to Verdana.
				string uFontName = "Verdana";
				Font = new Font(uFontName, 10f);
				labelTitle.Font = new Font(uFontName, 20);
				labelOpen.Font = new Font(uFontName, 10f, FontStyle.Bold);
			}
			// Get user preferences
			UserConfig.ReadRegistry();
			// Update color
			BorderLeft.BackColor = UserConfig.GetSkinColor(SkinColor.MenuBackground);
			// Colors come from the user's registry preferences, so ReadRegistry must run before
			// GetSkinColor.
			BorderBottom.BackColor = UserConfig.GetSkinColor(SkinColor.BoxColor);
			// Clear controls
			labelTimeRemainingText.Visible = false;
			// The time and progress widgets stay hidden until a job starts; Save stays disabled
			// until a pass has finished.
			labelTimeRemaining.Visible = false;
			buttonSave.Enabled = false;
			progressBar.Visible = false;
			progressState.Visible = false;
			// Nb optimization
			comboNbPass.Items.Add("1");
			// GetOptimizationsToDo parses these texts: digits give a pass count, "infinite" gives
			// -1, and "terminate" matches neither rule, so it gives 0.
			comboNbPass.Items.Add("3");
			comboNbPass.Items.Add("6");
			comboNbPass.Items.Add("12");
			comboNbPass.Items.Add("24");
			comboNbPass.Items.Add("144");
			comboNbPass.Items.Add("infinite");
			comboNbPass.Items.Add("terminate");
			// Index 0 selects a single pass by default.
			comboNbPass.SelectedIndex = 0;
			// Labels
			labelTitle.Text = "File to optimize";
			labelInfo.Text = GetInfo(1);
			// Configure drawing
			SetStyle(ControlStyles.AllPaintingInWmPaint, true);
		}

		/// <summary>
		/// Return a string to explain what to do.
		/// </summary>
		/// <param name="uLine">Asked string index [1 .. 5]</param>
		private string GetInfo(int uLine)
		{
			System.Text.StringBuilder uString = new System.Text.StringBuilder(256);

			// Any index outside 1 to 5 matches no case and yields an empty string.
			switch(uLine)
			{
			case 1:		// Open dialog box
				uString.Append("The utility optimize audio file for better sound rendering.\r\n\r\n");
				uString.Append("Drag and drop, or open file to optimize. ");
				uString.Append("An optimization needs 2 minutes and can be aborted at any time. Close the Norsatra Audio Player during the operation.\r\n\r\n");
				uString.Append("Optimization is sensitive to electromagnetic environment. During the operation, switch off all noisy equipment around your computer and close unnecessary applications.\r\n\r\n");
				uString.Append("You can optimize a file already optimized.");
				break;
			case 2:		// During Optimization
				uString.Append("Performing optimization....\r\n\r\n");
				uString.Append("An optimization needs 2 minutes. Close the Norsatra Audio Player during the operation.\r\n\r\n");
				uString.Append("Optimization is sensitive to electromagnetic environment. During the operation, switch off all noisy equipment around your computer and close unnecessary applications.");
				break;
			case 3:		// Save dialog box
				uString.Append("Saving file:\r\n");
				// Shows the output name Optimize currently holds for file 0, so
				// SetOptimizedFileName must run before this text is built.
				uString.Append(Optimize.GetOptimizedFileName(0));
				break;
			case 4:		// Done
				uString.Append("Optimization done.\r\n\r\nSave the optimized file.");
				break;

			case 5:		// Error during save
				uString.Append("Error during save operation, try again.");
				break;
			}
			return uString.ToString();
		}

		/// <summary>
		/// Form is closing
		/// </summary>
		private void formFile_Unload(object Sender, FormClosingEventArgs e)
		{
			DialogResult uRetCode;
			// Job in progress
			if(Optimize.JobInProgress)
			{
				// OK aborts and lets the form close; Cancel keeps the form open.
				uRetCode = MessageBox.Show("Do yo want to abort optimization?", Text, MessageBoxButtons.OKCancel, MessageBoxIcon.Warning);
				if(uRetCode == DialogResult.Cancel)
				{
					e.Cancel = true;
					return;
				}
				if(uRetCode == DialogResult.OK)
				{
					// Timers stop first so no tick calls NextSequence after the stop request. The
					// return skips the unsaved-file prompt below.
					StopAllTimers();
					Optimize.QueryStop();
					return;
				}
			}
			// Not save
			if(uFileToSave)
			{
				// Asked only after a finished pass that has not been saved yet (uFileToSave).
				uRetCode = MessageBox.Show("Do yo want to quit without saving optimized file?", Text, MessageBoxButtons.OKCancel, MessageBoxIcon.Warning);
				if(uRetCode == DialogResult.Cancel)
				{
					e.Cancel = true;
				}
			}
		}

		/// <summary>
		/// Drag and drop entry
		/// </summary>
		private void formFile_DragEnter(object sender, DragEventArgs e)
		{
			// See if file is drag and dropped
			if(e.Data.GetDataPresent(DataFormats.FileDrop))
			{
				// Only file-drop data is accepted, so text or other formats show the no-drop
				// cursor.
				e.Effect = DragDropEffects.Copy;
			}
			else
			{
				e.Effect = DragDropEffects.None;
			}
		}

		/// <summary>
		/// A file is dropped
		/// </summary>
		private void formFile_DragDrop(object sender, DragEventArgs e)
		{
			// Fetch URLs or filenames
			string[] uFileList = (string[])e.Data.GetData(DataFormats.FileDrop, false);
			// Actually drop the file in the list
			textBoxFile.Text = uFileList[0];
			// Only the first dropped path is used; moving the caret to the end keeps the file name
			// visible in the narrow box.
			textBoxFile.SelectionStart = textBoxFile.TextLength;

		}
		// End of Form
		// ===========
		//

		
		// File to optimize
		// ================
		//

		/// <summary>
		/// Open file
		/// </summary>
		private void labelOpen_Click(object Sender, EventArgs e)
		{
			string uFile;
			FileInfo uFileInfo;
			OpenFileDialog zOpenFileDialog = new OpenFileDialog();
			// The first filter groups all supported extensions; the last one lets any file be
			// chosen, and IsValidFile rejects unusable ones later.
			zOpenFileDialog.Filter = "Audio files (*.wav, flac, mp3...)|*.wav;*.flac;*.mp3;*.dsf;*.dff|Wave (*.wav)|*.wav|Flac (*.flac)|*.flac|Mp3 (*.mp3)|*.mp3|DSF (*.dsf)|*.dsf|DFF (*.dff)|*.dff|Show all files (*.*)|*.*";
			zOpenFileDialog.InitialDirectory = uLastOpenDirectory;
			DialogResult RetCode = zOpenFileDialog.ShowDialog();	// 'Cancel' > 'RetCode' = 2, 'OK' > 'RetCode' = 1
			// Cancel
			if(RetCode == DialogResult.Cancel)
			{
				return;
			}
			// Patch of Windows to explore NAS
			uFile = zOpenFileDialog.FileName;
			uFileInfo = new FileInfo(uFile);
			// The path is rebuilt through FileInfo so the box and the remembered directory hold a
			// full path.
			uFile = uFileInfo.FullName;
			uLastOpenDirectory = uFileInfo.DirectoryName;
			// Update the item display on the list
			textBoxFile.Text = uFile;
			textBoxFile.SelectionStart = textBoxFile.TextLength;
		}

		/// <summary>
		/// File to open is changed.
		/// </summary>
		private void textBoxFile_TextChanged(object sender, EventArgs e)
		{
			// Any edit, including one made by code, invalidates the loaded buffer, so the next
			// Optimize click reloads from disk.
			uFileAlreadyInMemory = false;
		}


		/// <summary>
		/// Start the optimization process
		/// </summary>
		private void buttonOptimize_Click(object sender, EventArgs e)
		{
			// After a pass, the same file is still loaded, so initialization and loading are
			// skipped and a new pass starts at once.
			if(uFileAlreadyInMemory)
			{
				UpdateOptimizationText();
				labelTitle.Text = "Optimizing file";
				labelInfo.Text = GetInfo(2);
				StartAsynchronousHarmonization();
			}
			else
			{
				// Otherwise the full chain starts: initialize, load, then process, each step moved
				// on by NextSequence.
				StartAsynchronousInitialization();
			}
		}

		/// <summary>
		/// Execute next sequence
		/// </summary>
		private void NextSequence()
		{
			// Each call moves one step forward. Check methods add 1 on success, so the ifs below,
			// tested in order, let one call run a check and then start the next step. Example:
			// after loading, uSequence 3 becomes 4, CheckLoadFile returns 1, it becomes 5, and
			// processing starts. A failed check adds 0, so no later if matches.
			uSequence++;
			if(uSequence == 1)
			{
				StartAsynchronousInitialization();
			}
			if(uSequence == 2)
			{
				uSequence += CheckInitialization();
			}
			if(uSequence == 3)
			{
				StartAsynchronousLoadFile();
			}
			if(uSequence == 4)
			{
				uSequence += CheckLoadFile();
			}
			if(uSequence == 5)
			{
				StartAsynchronousHarmonization();
			}
			if(uSequence == 6)
			{
				OptimizationPerformed();
			}
			if(uSequence == 7)
			{
				uSequence += CheckSaveFile();
			}
			if(uSequence == 8)
			{
				EndOfOptimization();
			}
		}

		/// <summary>
		/// Start the asynchronous initialize process
		/// </summary>
		private void StartAsynchronousInitialization()
		{
			// A rejected file leaves uSequence and the controls untouched.
			if(IsValidFile() == false)
			{
				return;
			}
			LockControls();
			labelTitle.Text = "Optimizing file";
			labelInfo.Text = GetInfo(2);
			labelProgress.Text = "Initialize memory buffer...";
			EnableLoadProgress();
			// Set before InitBuffer so the load timer's first NextSequence moves to 2, the
			// initialization check.
			uSequence = 1;
			Optimize.InitBuffer();
		}
		/// <summary>
		/// Check if initialization is successfull
		/// </summary>
		/// <returns>1 if success, 0 if operation has failed</returns>
		private int CheckInitialization()
		{
			// Pins the step number so the caller's addition gives 3 on success or stays at 2 on
			// failure.
			uSequence = 2;
			bool uActionSucceed = Optimize.JobSuccess;
			if(uActionSucceed)
			{
				return 1;
			}
			ProgressValue = 0;
			string uErrorLocation;
			Optimize.GetLastError(out uErrorLocation);
			string uMessage = "Error during initialization.";
			labelProgress.Text = uMessage;
			uMessage = uMessage + "\r\n" + uErrorLocation;
			MessageBox.Show(uMessage, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
			// Clear controls
			UnLockControls();
			// Set after UnLockControls because that method enables Save, and nothing has been
			// processed yet.
			buttonSave.Enabled = false;
			return 0;
		}

		/// <summary>
		/// Open audio file into memory buffer
		/// </summary>
		private void StartAsynchronousLoadFile()
		{
			labelProgress.Text = "Loading file...";
			Application.UseWaitCursor = true;
			EnableLoadProgress();
			uSequence = 3;
			// Polled by timerLoadProgress, which EnableLoadProgress has just restarted.
			Optimize.LoadFiles();
		}
		/// <summary>
		/// Check if open file process is sucessfull
		/// </summary>
		/// <returns>1 if success, 0 if operation has failed</returns>
		private int CheckLoadFile()
		{
			uSequence = 4;
			// Clears the wait cursor set by StartAsynchronousLoadFile on both outcomes.
			Application.UseWaitCursor = false;
			bool uActionSucceed = Optimize.JobSuccess;
			if(uActionSucceed)
			{
				return 1;
			}
			string uErrorLocation;
			uint uErrorCode;
			uErrorCode = Optimize.GetLastError(out uErrorLocation);
			string uMessage;
			// X8 pads the code to eight hex digits, e.g. 255 gives "Error: 0x000000FF".
			string uHeader = "Error: 0x" + uErrorCode.ToString("X8");
			uMessage = "Error during opening file.";
			labelProgress.Text = uMessage;
			uMessage = uMessage + "\r\n" + uErrorLocation;
			MessageBox.Show(uMessage, uHeader, MessageBoxButtons.OK, MessageBoxIcon.Warning);
			// Clear controls
			ProgressValue = 0;
			UnLockControls();
			buttonSave.Enabled = false;
			return 0;
		}

		/// <summary>
		/// Harmonization (Optimization)
		/// </summary>
		private void StartAsynchronousHarmonization()
		{
			// Prevent sleep mode
			Optimize.PreventWindowsSleep();
			// Update progress bar
			labelProgress.Text = "Optimization in progress...";
			// Placeholder until the cycle length is read after Harmonize starts.
			labelTimeRemaining.Text = "-:--";
			labelTimeRemainingText.Visible = true;
			labelTimeRemaining.Visible = true;
			LockControls();
			// Step 5, so when the harmonization timer calls NextSequence it reaches 6,
			// OptimizationPerformed.
			uSequence = 5;
			// Start file convertion
			Optimize.Harmonize();
			// Optimize.CycleDuration is read after Harmonize and uTickStart is taken here, so the
			// countdown measures from the start of this pass.
			EnableOptimizationProgress();
			// Update counter
			uTickStart = Environment.TickCount;
			uTotalTime = Optimize.CycleDuration;
			int uMinutes = uTotalTime/60;
			// Splits seconds into minutes and seconds with zero padding, e.g. 125 gives 2 minutes,
			// 5 seconds, shown as "2:05".
			int uSeconds = uTotalTime - uMinutes*60;
			string uStringSeconds = uSeconds.ToString();
			if(uStringSeconds.Length < 2)
			{
				uStringSeconds = "0" + uStringSeconds;
			}
			labelTimeRemaining.Text = uMinutes.ToString() + ":" + uStringSeconds;
		}

		/// <summary>
		/// Optimization done
		/// </summary>
		private void OptimizationPerformed()
		{
			uSequence = 6;
			// Undoes PreventWindowsSleep from the start of processing.
			Optimize.ReleaseWindowsSleep();
			RenameOptimizedUserFiles();
			labelTitle.Text = "Optimization done";
			labelInfo.Text = GetInfo(4);
			labelProgress.Text = "Optimization ended.";
			uFileToSave = true;
			// Lets a later Optimize click run another pass on the loaded data without reloading.
			uFileAlreadyInMemory = true;
			buttonSave.Enabled = true;
			// Optimize is enabled again so the user can add a pass before saving.
			buttonOptimize.Enabled = true;
		}

		/// <summary>
		/// Check if save file process is sucessfull
		/// </summary>
		/// <returns>1 if success, 0 if operation has failed</returns>
		private int CheckSaveFile()
		{
			// Pins the step so success adds 1 and reaches 8, EndOfOptimization.
			uSequence = 7;
			Application.UseWaitCursor = false;
			bool uActionSucceed = Optimize.JobSuccess;
			if(uActionSucceed)
			{
				return 1;
			}
			string uErrorLocation;
			uint uErrorCode;
			uErrorCode = Optimize.GetLastError(out uErrorLocation);
			string uMessage;
			string uHeader = "Error: 0x" + uErrorCode.ToString("X8");
			uMessage = "Error during saving file.";
			labelProgress.Text = uMessage;
			uMessage = uMessage + "\r\n" + uErrorLocation;
			MessageBox.Show(uMessage, uHeader, MessageBoxButtons.OK, MessageBoxIcon.Warning);
			// Clear controls
			ProgressValue = 0;
			labelInfo.Text = GetInfo(5);
			labelProgress.Text = "Optimization ended.";
			buttonSave.Enabled = true;
			buttonOptimize.Enabled = true;
			// Going back to step 6 means the next Save attempt again passes through CheckSaveFile.
			uSequence = 6;
			return 0;
		}

		/// <summary>
		/// End of optimization
		/// </summary>
		private void EndOfOptimization()
		{
			uSequence = 8;
			// Clears the unsaved flag so closing no longer prompts.
			uFileToSave = false;
			// Clear controls
			ProgressValue = 0;
			labelTitle.Text = "File to optimize";
			labelInfo.Text = GetInfo(1);
			labelProgress.Text = "Ready to start another optimization.";
			// uFileAlreadyInMemory stays true, so Optimize can start another pass on the same data
			// unless the file box changes.
			UnLockControls();
		}

		/// <summary>
		/// Update file text
		/// </summary>
		private void UpdateOptimizationText()
		{
			Color uBackColor;
			Color uForeColor;
			uBackColor = textBoxFile.BackColor;
			// Colors are saved so the brief highlight can be undone.
			uForeColor = textBoxFile.ForeColor;
			textBoxFile.Enabled = true;
			textBoxFile.ForeColor = Color.FromKnownColor(KnownColor.HighlightText);
			textBoxFile.BackColor = Color.FromKnownColor(KnownColor.Highlight);
			// Setting Text raises TextChanged, which clears uFileAlreadyInMemory; the next line
			// sets it back.
			textBoxFile.Text = Optimize.GetDosFileName(0);
			uFileAlreadyInMemory = true;
			textBoxFile.SelectionStart = textBoxFile.TextLength;
			Application.DoEvents();
			// DoEvents paints the highlighted box before the sleep blocks the UI thread, so the
			// highlight stays visible for about half a second.
			System.Threading.Thread.Sleep(486);
			textBoxFile.BackColor = uBackColor;
			textBoxFile.ForeColor = uForeColor;
			labelOpen.Enabled = false;
			textBoxFile.Enabled = false;
			// The combo box is not disabled here, so the pass count can still be changed while
			// passes run.
			buttonOptimize.Enabled = false;
		}

		/// <summary>
		/// Test if the entry is a valid audio file
		/// </summary>
		private bool IsValidFile()
		{
			// An empty box is rejected without a message.
			if(textBoxFile.Text == String.Empty)
			{
				return false;
			}
			string uFile = textBoxFile.Text;
			// May enter with no meta data
			uint uErrorCode = Optimize.IntializeNewSession();
			if(uErrorCode == 0)
			{
				// Set the directory containing the file to be ... converted
				uErrorCode = Optimize.AddFileToOptimize(uFile);
				if(uErrorCode == 0)
				{
					// Directories are filled only the first time, so a folder picked later in a
					// dialog is not overwritten.
					if(uLastOpenDirectory == null)
					{
						uLastOpenDirectory = Win32.GetDirectoryName(uFile);
					}
					if(uLastSavedDirectory == null)
					{
						uLastSavedDirectory = uLastOpenDirectory;
					}
					return true;
				}
			}
			// Bad file
			string uErrorLocation;
			uErrorCode = Optimize.GetLastError(out uErrorLocation);
			// Shows the location text from the last Optimize error for both the session and the
			// add-file failure.
			MessageBox.Show(uErrorLocation, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
			return false;
		}

		/// <summary>
		/// Lock the controls
		/// </summary>
		private void LockControls()
		{
			labelOpen.Enabled = false;
			textBoxFile.Enabled = false;
			buttonOptimize.Enabled = false;
			// Save is locked too, so no save can start while a step is running.
			buttonSave.Enabled = false;
		}

		/// <summary>
		/// Unlock the controls
		/// </summary>
		private void UnLockControls()
		{
			labelOpen.Enabled = true;
			textBoxFile.Enabled = true;
			buttonOptimize.Enabled = true;
			// Save is enabled here; callers that have nothing to save disable it again right
			// after.
			buttonSave.Enabled = true;
		}
		// End of File to convert
		// ======================
		//


		// Save file
		// =========

		/// <summary>
		/// Save optimized file
		/// </summary>
		private void buttonSave_Click(object sender, EventArgs e)
		{
			// The suggested name is the one Optimize built for file 0, including the suffix added
			// by RenameOptimizedUserFiles.
			string uFile = Optimize.GetOptimizedFileName(0);
			// Save dialog box
			SaveFileDialog zSaveFileDialog = new SaveFileDialog();
			zSaveFileDialog.Filter = "Show all files (*.*)|*.*";
			zSaveFileDialog.FileName = uFile;
			zSaveFileDialog.OverwritePrompt = true;
			zSaveFileDialog.CheckPathExists = true;
			zSaveFileDialog.InitialDirectory = uLastSavedDirectory;
			DialogResult RetCode = zSaveFileDialog.ShowDialog();	// 'Cancel' > 'RetCode' = 2, 'OK' > 'RetCode' = 1
			// Cancel
			if(RetCode == DialogResult.Cancel)
			{
				return;
			}
			// Save the fileNames
			uFile = zSaveFileDialog.FileName;
			uLastSavedDirectory = System.IO.Path.GetDirectoryName(uFile);
			// The chosen path replaces the output name Optimize uses when writing.
			Optimize.SetOptimizedFileName(0, uFile);
			// Update the progress bar
			ProgressValue = 0;
			labelInfo.Text = GetInfo(3);
			labelTimeRemaining.Text = String.Empty;
			labelTimeRemainingText.Visible = false;
			// Patch
			Application.UseWaitCursor = true;
			labelProgress.Text = "Saving file...";
			buttonSave.Enabled = false;
			// Step 6 makes the load timer's NextSequence reach 7, CheckSaveFile.
			uSequence = 6;
			LockControls();
			// Save file thru worker...patch for slow thread
			Optimize.SaveUserFiles();
			// The timer starts after SaveUserFiles so its ticks poll this save job.
			EnableLoadProgress();
		}

		/// <summary>
		/// Rename the file with extension
		/// </summary>
		private uint RenameOptimizedUserFiles()
		{
			// Passes the suffix text that Optimize applies to the output name.
			uint uRetCode = Optimize.RenameOptimizedUserFiles(" - Optimized ");
			return uRetCode;
		}
		// End of Save file
		// ================
		//


		// Timers
		// ======

		/// <summary>
		/// Stop all timers
		/// </summary>
		private void StopAllTimers()
		{
			timerLoadProgress.Enabled = false;
			timerHarmonization.Enabled = false;
			// Stops every polling path, so no tick can call NextSequence after this.
			timerOptimizeNext.Enabled = false;
		}

		/// <summary>
		/// Update progress bar timout
		/// </summary>
		private void timerOptimizeNext_Tick(object sender, EventArgs e)
		{
			// Disabled first so this timer acts as a one-shot delay between passes.
			timerOptimizeNext.Enabled = false;
			RenameOptimizedUserFiles();
			UpdateOptimizationText();
			ProgressValue = 0;
			timerHarmonization.Enabled = true;
			// Starts the next pass; that call also enables timerHarmonization and resets the
			// countdown.
			StartAsynchronousHarmonization();
		}

		/// <summary>
		/// Update progress bar timout
		/// </summary>
		private void EnableOptimizationProgress()
		{
			ProgressValue = 0;
			progressBar.Visible = true;
			progressState.Visible = true;
			// One-second ticks match the whole-second countdown display.
			timerHarmonization.Interval = 1000;	// 1 sec
			timerHarmonization.Enabled = true;
		}

		/// <summary>
		/// Update progress bar and other data
		/// </summary>
		private void timerHarmonization_Tick(object sender, EventArgs e)
		{
			// Is it done?
			if(Optimize.JobInProgress == false)
			{
				timerHarmonization.Enabled = false;
				// Fills the bar before the pass counters decide what follows.
				ProgressValue = 100;
				labelTimeRemaining.Text = "0:00";
				// The combo is read again at each pass end, so a change made during a run applies
				// from the next decision.
				uOptimizationsToDo = GetOptimizationsToDo();
				uOptimizationsDone++;
				// Example with "3": after the first pass 3 - 1 = 2, so another pass is queued;
				// after the third, 0 ends the run.
				int uOptimizationRemaining = uOptimizationsToDo - uOptimizationsDone;
				if(uOptimizationsDone > uOptimizationsToDo)
				{
					uOptimizationRemaining = 0;
				}
				if(uOptimizationsToDo == -1)
				{
					// -1 ("infinite") never matches case 0, so passes continue until the user
					// closes the form or stops the job.
					uOptimizationRemaining = -1;
				}
				if(uOptimizationsToDo == 0)
				{
					// 0 ("terminate" or unparsed input) ends after the pass just finished.
					uOptimizationRemaining = 0;
				}
				switch(uOptimizationRemaining)
				{
					case 0:				// No other optimization
						// The counter is reset so the next Optimize click counts from zero again.
						uOptimizationsDone = 0;
						NextSequence();
						break;
					default:			// Start another optimization
						// Waits for timerOptimizeNext before starting the next pass.
						timerOptimizeNext.Enabled = true;
						break;
				}
			}
			else
			{
				// Else update progress bar
				int uSecondsDone = 0;
				int uMinutesRemaining = 0;
				int uSecondsRemaining = 0;
				// Calculate time remaining from "init" two minutes to zero
				uSecondsDone = Environment.TickCount - uTickStart;		// In seconds
				// TickCount gives milliseconds; dividing by 1000 gives whole seconds since this
				// pass started.
				uSecondsDone /= 1000;
				uSecondsRemaining = uTotalTime - uSecondsDone;			// In seconds
				if(uSecondsRemaining < 0)
				{
					// A pass that runs longer than CycleDuration shows unknown time instead of a
					// negative value.
					uTimeRemaining = "?:??";
				}
				else
				{
					// Example: 75 seconds left gives 1 minute and 15 seconds, shown "1:15".
					while(uSecondsRemaining > 59)
					{
						uMinutesRemaining++;
						uSecondsRemaining -= 60;
					}
					string uStringSeconds = uSecondsRemaining.ToString();
					if(uStringSeconds.Length < 2)
					{
						uStringSeconds = "0" + uStringSeconds;
					}
					uTimeRemaining = uMinutesRemaining.ToString() + ":" + uStringSeconds;
				}
				// Percentage completed
				int uProgress = 0;
				// Equals elapsed seconds times 100 over the cycle length, e.g. 30 of 120 seconds
				// gives 25.
				uProgress = (uTotalTime - (uTotalTime - uSecondsDone)) * 100 / uTotalTime;
				if(uProgress < 0)
				{
					uProgress = 1;
				}
				if(uProgress == 0)
				{
					// A minimum of 1 keeps a sliver visible from the first tick.
					uProgress = 1;
				}
				if(uProgress > 100)
				{
					uProgress = 100 - uProgress + 100;
				}
				// Udate
				labelTimeRemaining.Text = uTimeRemaining;
				ProgressValue = uProgress;
			}
		}

		/// <summary>
		/// Enable progress bar update
		/// </summary>
		private void EnableLoadProgress()
		{
			ProgressValue = 0;
			progressBar.Visible = true;
			progressState.Visible = true;
			timerLoadProgress.Interval = 485;	// 0.485 sec
			timerLoadProgress.Enabled = true;
		}

		/// <summary>
		/// Disable progress bar update
		/// Stop the timer
		/// </summary>
		private void DisableLoadProgress()
		{
			timerLoadProgress.Enabled = false;
		}

		/// <summary>
		/// Hide the progress bar control
		/// </summary>
		private void HideProgressBar()
		{
			progressBar.Visible = false;
			progressState.Visible = false;
		}

		/// <summary>
		/// Update progress bar timout
		/// </summary>
		private void timerLoadProgress_Tick(object sender, EventArgs e)
		{
			// Is it done?
			if(Optimize.JobInProgress == false)
			{
				// Stopped before NextSequence so the next step can restart this timer for its own
				// job.
				timerLoadProgress.Enabled = false;
				if(Optimize.JobSuccess)
				{
					// Only a success fills the bar; the check methods reset it to 0 on failure.
					ProgressValue = 100;
				}
				// The same tick handler serves initialization, loading and saving; uSequence tells
				// NextSequence which check to run.
				NextSequence();
			}
			else
			{
				// Else update progress bar
				ProgressValue = Optimize.ProgressValue;
			}
		}

		/// <summary>
		/// Get the numerics of combo optimization
		/// </summary>
		private int GetOptimizationsToDo()
		{
			// Rule
			//	-1: infinite
			//	 0: no calculation
			//	 x: repeat x times
			int uOptimizationsToDo = 0;		// Error, do nothing

			// The combo can also be typed into, so free text is handled.
			string uEntryString = comboNbPass.Text;
			if(uEntryString == String.Empty)
			{
				// An empty entry gives a single pass.
				return 1;
			}
			bool uEntryIsNumeric = true;
			// Char.IsNumber rejects a minus sign, so only digit strings reach the conversion.
			for(int Index=0; Index!=uEntryString.Length; Index++)
			{
				if(Char.IsNumber(uEntryString,Index) == false)
				{
					uEntryIsNumeric = false;
					break;
				}
			}
			if(uEntryIsNumeric)
			{
				uOptimizationsToDo = System.Convert.ToInt32(uEntryString);
				if(uOptimizationsToDo < -1)
				{
					uOptimizationsToDo = -1;
				}
				return uOptimizationsToDo;
			}
			// "infinite" matches in any letter case; any other text gives 0.
			uEntryString = uEntryString.ToLower();
			if(uEntryString == "infinite")
			{
				return -1;
			}
			return 0;
		}
		// End of Timers
		// =============
		//

	#region Private variables
		// Timers
		private static int uTotalTime = 0;
		/// <summary>
		/// TickCount in milliseconds at the start of the current pass.
		/// </summary>
		private static int uTickStart = 0;
		// User file...separate from the global
		private static string uLastOpenDirectory;
		/// <summary>
		/// Last folders used by the open and save dialogs; static, so shared by every instance of
		/// the form.
		/// </summary>
		private static string uLastSavedDirectory;
		// File to open
		private static bool uFileToSave = false;
		/// <summary>
		/// uFileToSave drives the close prompt; uFileAlreadyInMemory lets Optimize skip reloading.
		/// </summary>
		private static bool uFileAlreadyInMemory = false;
		// Nb optimization
		private static int uOptimizationsToDo = 0;
		/// <summary>
		/// Passes finished in the current run, compared with the combo's count at each pass end.
		/// </summary>
		private static int uOptimizationsDone = 0;
		// Timer control
		private static int uSequence = 0;
		// Time remaining...its a form element!!!!!
		private static string uTimeRemaining = String.Empty;

	#endregion Private variables


	#region Designer code
		// Designer code
		// =============
		//
		// Progress state
		private int ProgressValue
		{
			set
			{
				// Maps a percentage to the 550-pixel track width, e.g. 50 gives 275; results are
				// clamped to 0 to 550.
				int uProgress = value * 550/100;
				if(uProgress < 0)
				{
					uProgress = 0;
				}
				if(uProgress > 550)
				{
					uProgress = 550;
				}
				progressState.Width = uProgress;
			}
		}

		/// <summary>
		/// Required by designer.
		/// Default value set by it.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			// Frees the timers that were created in the components container.
			if(disposing && components != null)
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// Designer map the code window.
		/// Do not modify this source code.
		/// </summary>
		private void InitializeComponent()
		{
			components = new System.ComponentModel.Container();
			line1 = new System.Windows.Forms.Label();
			buttonOptimize = new System.Windows.Forms.Button();
			labelTitle = new System.Windows.Forms.Label();
			textBoxFile = new System.Windows.Forms.TextBox();
			labelInfo = new System.Windows.Forms.Label();
			line2 = new System.Windows.Forms.Label();
			labelOpen = new System.Windows.Forms.Label();
			labelTimeRemainingText = new System.Windows.Forms.Label();
			buttonSave = new System.Windows.Forms.Button();
			labelProgress = new System.Windows.Forms.Label();
			timerLoadProgress = new System.Windows.Forms.Timer(components);
			BorderLeft = new System.Windows.Forms.Label();
			BorderBottom = new System.Windows.Forms.Label();
			progressBar = new System.Windows.Forms.Label();
			progressState = new System.Windows.Forms.Label();
			labelTimeRemaining = new System.Windows.Forms.Label();
			comboNbPass = new System.Windows.Forms.ComboBox();
			label1 = new System.Windows.Forms.Label();
			timerOptimizeNext = new System.Windows.Forms.Timer(components);
			timerHarmonization = new System.Windows.Forms.Timer(components);
			SuspendLayout();
			// 
			// line1
			// 
			line1.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(160)))), ((int)(((byte)(160)))), ((int)(((byte)(160)))));
			line1.FlatStyle = System.Windows.Forms.FlatStyle.System;
			line1.Location = new System.Drawing.Point(74, 120);
			line1.Name = "line1";
			line1.Size = new System.Drawing.Size(552, 1);
			line1.TabIndex = 2;
			// 
			// buttonOptimize
			// 
			buttonOptimize.FlatStyle = System.Windows.Forms.FlatStyle.System;
			buttonOptimize.Location = new System.Drawing.Point(517, 388);
			buttonOptimize.Name = "buttonOptimize";
			buttonOptimize.Size = new System.Drawing.Size(109, 31);
			buttonOptimize.TabIndex = 3;
			buttonOptimize.Text = "Op&timize";
			buttonOptimize.UseVisualStyleBackColor = true;
			buttonOptimize.Click += new System.EventHandler(buttonOptimize_Click);
			// 
			// labelTitle
			// 
			labelTitle.AutoSize = true;
			labelTitle.FlatStyle = System.Windows.Forms.FlatStyle.System;
			labelTitle.Font = new System.Drawing.Font("Corbel", 24F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			labelTitle.Location = new System.Drawing.Point(91, 20);
			labelTitle.Name = "labelTitle";
			labelTitle.Size = new System.Drawing.Size(219, 39);
			labelTitle.TabIndex = 4;
			labelTitle.Text = "File to optimize";
			// 
			// textBoxFile
			// 
			textBoxFile.BackColor = System.Drawing.Color.White;
			textBoxFile.BorderStyle = System.Windows.Forms.BorderStyle.None;
			textBoxFile.Location = new System.Drawing.Point(74, 90);
			textBoxFile.Name = "textBoxFile";
			textBoxFile.Size = new System.Drawing.Size(552, 20);
			textBoxFile.TabIndex = 7;
			textBoxFile.TextChanged += new System.EventHandler(textBoxFile_TextChanged);
			// 
			// labelInfo
			// 
			labelInfo.FlatStyle = System.Windows.Forms.FlatStyle.System;
			labelInfo.Location = new System.Drawing.Point(94, 137);
			labelInfo.Name = "labelInfo";
			labelInfo.Size = new System.Drawing.Size(519, 210);
			labelInfo.TabIndex = 11;
			// 
			// line2
			// 
			line2.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(160)))), ((int)(((byte)(160)))), ((int)(((byte)(160)))));
			line2.FlatStyle = System.Windows.Forms.FlatStyle.System;
			line2.Location = new System.Drawing.Point(74, 361);
			line2.Name = "line2";
			line2.Size = new System.Drawing.Size(552, 1);
			line2.TabIndex = 12;
			// 
			// labelOpen
			// 
			labelOpen.AutoSize = true;
			labelOpen.Cursor = System.Windows.Forms.Cursors.Hand;
			labelOpen.FlatStyle = System.Windows.Forms.FlatStyle.System;
			labelOpen.Font = new System.Drawing.Font("Corbel", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			labelOpen.ForeColor = System.Drawing.SystemColors.HotTrack;
			labelOpen.Location = new System.Drawing.Point(94, 62);
			labelOpen.Name = "labelOpen";
			labelOpen.Size = new System.Drawing.Size(62, 19);
			labelOpen.TabIndex = 13;
			labelOpen.Text = "Open...";
			labelOpen.Click += new System.EventHandler(labelOpen_Click);
			// 
			// labelTimeRemainingText
			// 
			labelTimeRemainingText.AutoSize = true;
			labelTimeRemainingText.FlatStyle = System.Windows.Forms.FlatStyle.System;
			labelTimeRemainingText.Location = new System.Drawing.Point(78, 407);
			labelTimeRemainingText.Name = "labelTimeRemainingText";
			labelTimeRemainingText.Size = new System.Drawing.Size(113, 19);
			labelTimeRemainingText.TabIndex = 15;
			labelTimeRemainingText.Text = "Time remaining";
			// 
			// buttonSave
			// 
			buttonSave.FlatStyle = System.Windows.Forms.FlatStyle.System;
			buttonSave.Location = new System.Drawing.Point(402, 388);
			buttonSave.Name = "buttonSave";
			buttonSave.Size = new System.Drawing.Size(109, 31);
			buttonSave.TabIndex = 17;
			buttonSave.Text = "&Save";
			buttonSave.UseVisualStyleBackColor = true;
			buttonSave.Click += new System.EventHandler(buttonSave_Click);
			// 
			// labelProgress
			// 
			labelProgress.AutoSize = true;
			labelProgress.FlatStyle = System.Windows.Forms.FlatStyle.System;
			labelProgress.Location = new System.Drawing.Point(77, 384);
			labelProgress.Name = "labelProgress";
			labelProgress.Size = new System.Drawing.Size(154, 19);
			labelProgress.TabIndex = 18;
			labelProgress.Text = "Optimization paused.";
			// 
			// timerLoadProgress
			// 
			timerLoadProgress.Interval = 2000;
			timerLoadProgress.Tick += new System.EventHandler(timerLoadProgress_Tick);
			// 
			// BorderLeft
			// 
			BorderLeft.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(178)))), ((int)(((byte)(163)))), ((int)(((byte)(112)))));
			BorderLeft.FlatStyle = System.Windows.Forms.FlatStyle.System;
			BorderLeft.Location = new System.Drawing.Point(0, 1);
			BorderLeft.Name = "BorderLeft";
			BorderLeft.Size = new System.Drawing.Size(47, 434);
			BorderLeft.TabIndex = 23;
			// 
			// BorderBottom
			// 
			BorderBottom.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(163)))), ((int)(((byte)(149)))), ((int)(((byte)(103)))));
			BorderBottom.FlatStyle = System.Windows.Forms.FlatStyle.System;
			BorderBottom.Location = new System.Drawing.Point(0, 436);
			BorderBottom.Name = "BorderBottom";
			BorderBottom.Size = new System.Drawing.Size(658, 60);
			BorderBottom.TabIndex = 24;
			// 
			// progressBar
			// 
			progressBar.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(163)))), ((int)(((byte)(149)))), ((int)(((byte)(103)))));
			progressBar.Image = global::IxraRia.Properties.Resources.ProgressBackground;
			progressBar.Location = new System.Drawing.Point(74, 457);
			progressBar.Name = "progressBar";
			progressBar.Size = new System.Drawing.Size(552, 20);
			progressBar.TabIndex = 25;
			// 
			// progressState
			// 
			progressState.Image = global::IxraRia.Properties.Resources.ProgressValue;
			progressState.Location = new System.Drawing.Point(75, 458);
			progressState.Name = "progressState";
			progressState.Size = new System.Drawing.Size(275, 18);
			progressState.TabIndex = 26;
			// 
			// labelTimeRemaining
			// 
			labelTimeRemaining.AutoSize = true;
			labelTimeRemaining.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F);
			labelTimeRemaining.Location = new System.Drawing.Point(190, 409);
			labelTimeRemaining.Name = "labelTimeRemaining";
			labelTimeRemaining.Size = new System.Drawing.Size(32, 16);
			labelTimeRemaining.TabIndex = 28;
			labelTimeRemaining.Text = "2:00";
			// 
			// comboNbPass
			// 
			comboNbPass.FlatStyle = System.Windows.Forms.FlatStyle.System;
			comboNbPass.Font = new System.Drawing.Font("Verdana", 10F);
			comboNbPass.FormattingEnabled = true;
			comboNbPass.Location = new System.Drawing.Point(517, 326);
			comboNbPass.Name = "comboNbPass";
			comboNbPass.Size = new System.Drawing.Size(109, 24);
			comboNbPass.TabIndex = 29;
			// 
			// label1
			// 
			label1.AutoSize = true;
			label1.FlatStyle = System.Windows.Forms.FlatStyle.System;
			label1.Location = new System.Drawing.Point(477, 327);
			label1.Name = "label1";
			label1.Size = new System.Drawing.Size(34, 19);
			label1.TabIndex = 30;
			label1.Text = "Lap";
			// 
			// timerOptimizeNext
			// 
			timerOptimizeNext.Interval = 2058;
			timerOptimizeNext.Tick += new System.EventHandler(timerOptimizeNext_Tick);
			// 
			// timerHarmonization
			// 
			timerHarmonization.Interval = 1000;
			timerHarmonization.Tick += new System.EventHandler(timerHarmonization_Tick);
			// 
			// formFile
			// 
			AllowDrop = true;
			AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
			BackColor = System.Drawing.SystemColors.Window;
			ClientSize = new System.Drawing.Size(657, 496);
			Controls.Add(label1);
			Controls.Add(comboNbPass);
			Controls.Add(labelTimeRemaining);
			Controls.Add(progressState);
			Controls.Add(progressBar);
			Controls.Add(BorderLeft);
			Controls.Add(textBoxFile);
			Controls.Add(labelOpen);
			Controls.Add(labelProgress);
			Controls.Add(buttonSave);
			Controls.Add(labelTimeRemainingText);
			Controls.Add(line2);
			Controls.Add(labelTitle);
			Controls.Add(buttonOptimize);
			Controls.Add(line1);
			Controls.Add(labelInfo);
			Controls.Add(BorderBottom);
			Font = new System.Drawing.Font("Corbel", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
			Margin = new System.Windows.Forms.Padding(4);
			MaximizeBox = false;
			Name = "formFile";
			Text = "Audio file optimizer";
			Load += new System.EventHandler(formFile_Load);
			DragDrop += new System.Windows.Forms.DragEventHandler(formFile_DragDrop);
			DragEnter += new System.Windows.Forms.DragEventHandler(formFile_DragEnter);
			FormClosing += new System.Windows.Forms.FormClosingEventHandler(formFile_Unload);
			ResumeLayout(false);
			PerformLayout();
		}
		// 
		// Controls
		//
		private System.Windows.Forms.Label line1;
		private System.Windows.Forms.Button buttonOptimize;
		private System.Windows.Forms.Label labelTitle;
		private System.Windows.Forms.TextBox textBoxFile;
		private System.Windows.Forms.Label labelInfo;
		private System.Windows.Forms.Label line2;
		private System.Windows.Forms.Label labelOpen;
		private System.Windows.Forms.Label labelTimeRemainingText;
		private System.Windows.Forms.Button buttonSave;
		private System.Windows.Forms.Label labelProgress;
		/// <summary>
		/// Polls initialization, loading and saving; EnableLoadProgress sets its interval to 485
		/// ms.
		/// </summary>
		private System.Windows.Forms.Timer timerLoadProgress;
		private System.Windows.Forms.Label BorderLeft;
		/// <summary>
		/// A label drawn as the empty track; progressState on top is resized by ProgressValue.
		/// </summary>
		private System.Windows.Forms.Label progressBar;
		private System.Windows.Forms.Label progressState;
		private System.Windows.Forms.Label labelTimeRemaining;
		private System.Windows.Forms.Label BorderBottom;
		private System.Windows.Forms.ComboBox comboNbPass;
		private System.Windows.Forms.Label label1;
		/// <summary>
		/// One-shot delay between passes; its tick starts the next pass.
		/// </summary>
		private System.Windows.Forms.Timer timerOptimizeNext;

		/// <summary>
		/// Needed by automatic generated code.
		/// Subcomponent of the form.
		/// </summary>
		private System.ComponentModel.IContainer components;
		/// <summary>
		/// Polls each processing pass every second and decides whether another pass follows.
		/// </summary>
		private System.Windows.Forms.Timer timerHarmonization;
	#endregion Designer code

	}	// End of Class 'formFile'
}	// End of namespace
