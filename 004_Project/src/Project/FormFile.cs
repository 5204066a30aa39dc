/*
 * Drives a single-window optimizer for one audio file: the user picks or drops a file, the form
 * runs an asynchronous sequence of initialize, load, optimize passes and save through the Optimize
 * class, and it shows progress in the meantime. The steps are chained by the shared static counter
 * uSequence and the NextSequence method. Polling timers watch Optimize.JobInProgress and call
 * NextSequence when a job ends. timerLoadProgress covers buffer initialization, file loading and
 * saving. timerHarmonization covers each optimization pass, and timerOptimizeNext starts the next
 * pass when the "Lap" combo asks for more than one.
 */
#define DEBUG

using System;
using System.Windows.Forms;
using System.Drawing;
using System.Text;
using System.Threading;
using System.IO;
using System.Diagnostics;
using IxraRia;

namespace Project
{
	public partial class formFile : Form
	{
		#region Private instances
		/// <summary>
		/// Length of the current pass in seconds, taken from Optimize.CycleDuration. It is used
		/// with uTickStart, which holds Environment.TickCount in milliseconds, to work out the
		/// countdown.
		/// </summary>
		static int uTotalTime = 0;
		static int uTickStart = 0;
		/// <summary>
		/// Set once an optimization finishes and cleared after a successful save. While it is set,
		/// closing the form asks for confirmation.
		/// </summary>
		static bool uFileToSave = false;
		/// <summary>
		/// True when the loaded file can be optimized again without a new initialization and load.
		/// Any edit of textBoxFile resets it to false.
		/// </summary>
		static bool uFileAlreadyInMemory = false;
		static int uOptimizationsToDo = 0;
		static int uOptimizationsDone = 0;
		/// <summary>
		/// Step counter read by NextSequence: 1 init, 2 check init, 3 load, 4 check load, 5
		/// optimize, 6 optimized, 7 check save, 8 finished. These fields are static, so every
		/// instance of the form shares them.
		/// </summary>
		static int uSequence = 0;
		static string uTimeRemaining = string.Empty;

		private static string uLastOpenDirectory;
		private static string uLastSavedDirectory;
		#endregion

		private int ProgressValue
		{
			set {	
				// Converts a percentage into a width for the 550-pixel bar, clamped to 0..550. For
				// example, 50 gives 275, the width the designer sets.
				int w = value*550/100;
				if (w<0) w = 0;
				if (w>550) w = 550;
				progressState.Width = w;
			}
		}

		public formFile()
		{
			InitializeComponent();
		}

//**************************************************************************
		private void formFile_Load(object sender, EventArgs e)
		{
			Icon = Project.Properties.Resources.IconApplication;

			string s = Application.ExecutablePath;
			string sv = FileVersionInfo.GetVersionInfo(s).FileVersion;
			this.Text = "Audio file optimizer v" + sv;

			// When the form's font did not resolve to Corbel, the form switches to Verdana at
			// sizes close to the designer's.
			if (this.Font.Name!="Corbel")
			{
				string s8="Verdana";
				this.Font = new Font(s8,10);
				labelTitle.Font = new Font(s8,20);
				labelOpen.Font = new Font(s8,10,FontStyle.Bold);
			}

			UserConfig.ReadRegistry();

			BorderLeft.BackColor = UserConfig.GetSkinColor(SkinColor.MenuBackground);
			BorderBottom.BackColor = UserConfig.GetSkinColor(SkinColor.BoxColor);
			labelTimeRemainingText.Visible = false;
			labelTimeRemaining.Visible = false;
			buttonSave.Enabled = false;

			progressBar.Visible = false;
			progressState.Visible = false;

			// The combo's text is parsed by GetOptimizationsToDo. Digits give a pass count,
			// "infinite" gives -1, and any other text ("terminate") gives 0.
			comboNbPass.Items.Add("1");
			comboNbPass.Items.Add("3");
			comboNbPass.Items.Add("6");
			comboNbPass.Items.Add("12");
			comboNbPass.Items.Add("24");
			comboNbPass.Items.Add("144");
			comboNbPass.Items.Add("infinite");
			comboNbPass.Items.Add("terminate");

			comboNbPass.SelectedIndex = 0;

			labelTitle.Text = "File to optimize";
			labelInfo.Text = GetInfo(1);

			this.SetStyle(ControlStyles.AllPaintingInWmPaint,true);
		}

		/// <summary>
		/// Returns the info-panel text for a screen state: 1 idle, 2 optimizing, 3 saving, 4 done,
		/// 5 save error. Any other index gives an empty string.
		/// </summary>
		private string GetInfo(int index)
		{
			StringBuilder sb=new StringBuilder(256);
			switch (index)
			{
			case 1:
				sb.Append("The utility optimize audio file for better sound rendering.\r\n\r\n");
				sb.Append("Drag and drop, or open file to optimize. ");
				sb.Append("An optimization needs " + 
					"2 minutes" 
					+ " and can be aborted at any time. Close the Norsatra Audio Player during the operation.\r\n\r\n");
				sb.Append("Optimization is sensitive to electromagnetic environment. During the operation, switch off all noisy equipment around your computer and close unnecessary applications.\r\n\r\n");
				sb.Append("You can optimize a file already optimized.");
				break;
			case 2:
				sb.Append("Performing optimization....\r\n\r\n");
				sb.Append("An optimization needs 2 minutes" + 
					". Close the Norsatra Audio Player during the operation.\r\n\r\n");
				sb.Append("Optimization is sensitive to electromagnetic environment. During the operation, switch off all noisy equipment around your computer and close unnecessary applications.");
				break;
			case 3:
				sb.Append("Saving file:\r\n");
				sb.Append(Optimize.GetOptimizedFileName(0));
				break;
			case 4:
				sb.Append("Optimization done.\r\n\r\nSave the optimized file.");
				break;
			case 5:
				sb.Append("Error during save operation, try again.");
				break;
			}
			return sb.ToString();
		}

		private void formFile_Unload(object sender, FormClosingEventArgs e)
		{
			DialogResult dr;

			// If the user confirms the abort, the timers are stopped and a stop is requested, and
			// the form closes without the unsaved-file prompt.
			if (Optimize.JobInProgress)
			{
				dr = MessageBox.Show("Do yo want to abort optimization?", this.Text, MessageBoxButtons.OKCancel, MessageBoxIcon.Exclamation);
				if (dr==DialogResult.Cancel)
				{
					e.Cancel = true;
					return;
				}

				if (dr==DialogResult.OK)
				{
					StopAllTimers();
					Optimize.QueryStop();
					return;
				}
			}

			if (uFileToSave)
			{
				dr = MessageBox.Show("Do yo want to quit without saving optimized file?", 
					this.Text, MessageBoxButtons.OKCancel, MessageBoxIcon.Exclamation);
				if (dr==DialogResult.Cancel)
				{
					e.Cancel = true;
					return;
				}
			}
		}

		private void formFile_DragEnter(object sender, DragEventArgs e)
		{
			if (e.Data.GetDataPresent(DataFormats.FileDrop)) 
				e.Effect = DragDropEffects.Copy; 
			else 
				e.Effect = DragDropEffects.None;
		}

		private void formFile_DragDrop(object sender, DragEventArgs e)
		{
			// Only the first dropped path is used. Setting the text raises TextChanged, so
			// uFileAlreadyInMemory is cleared.
			string[] result = (string[])(e.Data.GetData(DataFormats.FileDrop, false));
			textBoxFile.Text = result[0];
			textBoxFile.SelectionStart = textBoxFile.TextLength;
		}

		private void labelOpen_Click(object sender, System.EventArgs e)
		{
			OpenFileDialog ofd = new OpenFileDialog();
			ofd.Filter = "Audio files (*.wav, flac, mp3...)|*.wav;*.flac;*.mp3;*.dsf;*.dff"+
				@"|Wave (*.wav)|*.wav"+
				@"|Flac (*.flac)|*.flac"+
				@"|Mp3 (*.mp3)|*.mp3"+
				@"|DSF (*.dsf)|*.dsf"+
				@"|DFF (*.dff)|*.dff"+
				@"|Show all files (*.*)|*.*";

			ofd.InitialDirectory = uLastOpenDirectory;
			DialogResult dr = ofd.ShowDialog();
			if (dr==DialogResult.Cancel)
			{
				return;
			}

			// The folder is remembered so the next open dialog starts there.
			string s = ofd.FileName;
			s = Path.GetFullPath(s);
			uLastOpenDirectory = Path.GetDirectoryName(s);
			textBoxFile.Text = s;
			textBoxFile.SelectionStart = textBoxFile.TextLength;
		}

		private void textBoxFile_TextChanged(object sender, EventArgs e)
		{
			uFileAlreadyInMemory = false;
		}

		private void buttonOptimize_Click(object sender, EventArgs e)
		{
			// After a finished optimization, the loaded data is reused and only a new pass runs.
			// Otherwise the full chain starts from initialization.
			if (uFileAlreadyInMemory)
			{
				UpdateOptimizationText();

				labelTitle.Text = "Optimizing file";
				labelInfo.Text = GetInfo(2);
				StartAsynchronousHarmonization();
			}
			else
			{
				StartAsynchronousInitialization();
			}
		}

//**************************************************************************
		private void NextSequence()
		{
			// The counter is raised first, and each later if tests the new value. The checks are
			// not else-if: a Check method returning 1 moves the counter on, so the following step
			// starts in the same call. For example, with uSequence 1 the call sees 2,
			// CheckInitialization succeeds, and the counter becomes 3, so
			// StartAsynchronousLoadFile runs. A Check returning 0 leaves the counter where no
			// later if matches, so the chain halts.
			uSequence++;

			Debug.Print("NextSequence [" + uSequence.ToString() + "]");

			int success;
			if (uSequence==1) {Debug.Print("-> NextSequence.StartAsynchronousInitialization");StartAsynchronousInitialization();}
			if (uSequence==2) {Debug.Print("-> NextSequence.CheckInitialization");success=CheckInitialization(); uSequence+=success;}
			if (uSequence==3) {Debug.Print("-> NextSequence.StartAsynchronousLoadFile");StartAsynchronousLoadFile();}
			if (uSequence==4) {Debug.Print("-> NextSequence.CheckLoadFile");success=CheckLoadFile(); uSequence+=success;}
			if (uSequence==5) {Debug.Print("-> NextSequence.StartAsynchronousOptimization");StartAsynchronousHarmonization();}
			if (uSequence==6) {Debug.Print("-> NextSequence.OptimizationPerformed");OptimizationPerformed();}
			if (uSequence==7) {Debug.Print("-> NextSequence.CheckSaveFile");success=CheckSaveFile(); uSequence+=success;}
			if (uSequence==8) {Debug.Print("-> NextSequence.EndOfOptimization");EndOfOptimization();}
		}

		private void StartAsynchronousInitialization()
		{
			Debug.Print("StartAsynchronousInitialization");
			// An invalid file returns before any control is locked or any timer is started.
			if (!IsValidFile()) return;
			LockControls();
			labelTitle.Text = "Optimizing file";
			labelInfo.Text = GetInfo(2);
			labelProgress.Text = "Initialize memory buffer...";

			EnableLoadProgress();
			// Set before InitBuffer so that the load timer's tick, when the job ends, moves
			// NextSequence to step 2.
			uSequence = 1;	// the next step is started in timer_Tick
			Optimize.InitBuffer();
		}

		private int CheckInitialization()
		{
			Debug.Print("CheckInitialization");
			uSequence = 2;
			// On success it returns 1 and NextSequence goes on to loading. On failure it reports
			// the error, unlocks the controls and returns 0, which stops the chain at step 2.
			if (Optimize.JobSuccess) return 1;
			
			ProgressValue = 0;

			string sError;
			Optimize.GetLastError(out sError);
			string sMessage = "Error during initialization.";
			labelProgress.Text = sMessage;
			sMessage += "\r\n" + sError;
			MessageBox.Show(sMessage, this.Text, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
			UnLockControls();
			buttonSave.Enabled = false;

			return 0;
		}

		private void StartAsynchronousLoadFile()
		{
			Debug.Print("StartAsynchronousLoadFile");

			labelProgress.Text = "Loading file...";

			// The wait cursor stays on until CheckLoadFile clears it.
			Application.UseWaitCursor = true;

			EnableLoadProgress();
			uSequence = 3;
			Optimize.LoadFiles();
		}

		private int CheckLoadFile()
		{
			Debug.Print("CheckLoadFile");
			uSequence = 4;
			Application.UseWaitCursor = false;
			if (Optimize.JobSuccess) return 1;

			// The error code is shown in hex as the caption of the message box, for example
			// 0x0000001F.
			uint errorCode = Optimize.GetLastError(out string sError);
			string sCaption = "Error: 0x" + errorCode.ToString("X8");
			string sMessage = "Error during opening file.";
			labelProgress.Text = sMessage;
			sMessage += "\r\n" + sError;
			MessageBox.Show(sMessage, sCaption, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);

			ProgressValue = 0;
			UnLockControls();
			buttonSave.Enabled = false;
			return 0;
		}

		private void StartAsynchronousHarmonization()
		{
			Debug.Print("StartAsynchronousHarmonization");

			Optimize.PreventWindowsSleep();
			labelProgress.Text = "Optimization in progress...";
			labelTimeRemaining.Text = "-:--";
			labelTimeRemainingText.Visible = true;
			labelTimeRemaining.Visible = true;

			LockControls();

			// Set to 5 so that, when the last pass completes, NextSequence moves to 6 and
			// OptimizationPerformed runs.
			uSequence = 5;
			Optimize.Harmonize();

			EnableOptimizationProgress();

			uTickStart = Environment.TickCount;
			// The value is treated as seconds. For example, 125 is shown as 2:05, with the seconds
			// padded to two digits.
			uTotalTime = Optimize.CycleDuration;

			int iMinutes = uTotalTime/60;
			int iSeconds = uTotalTime-iMinutes*60;
			string s = iSeconds.ToString();
			if (s.Length<2) s = "0" + s;
			labelTimeRemaining.Text = iMinutes.ToString() + ":" + s;
		}

		private void OptimizationPerformed()
		{
			Debug.Print("OptimizationPerformed");
			uSequence = 6;
			// The chain pauses at step 6 until the user clicks Save, which starts the save job and
			// the load timer.
			Optimize.ReleaseWindowsSleep();
			RenameOptimizedUserFiles();

			labelTitle.Text = "Optimization done";
			labelInfo.Text = GetInfo(4);
			labelProgress.Text = "Optimization ended.";
			uFileToSave = true;
			uFileAlreadyInMemory = true;
			buttonSave.Enabled = true;
			buttonOptimize.Enabled = true;
		}

		private int CheckSaveFile()
		{
			Debug.Print("CheckSaveFile");
			uSequence = 7;
			Application.UseWaitCursor = false;
			// On failure uSequence is set back to 6. The 7 and 8 checks in NextSequence then do
			// not run, and the Save button is enabled again so the user can retry.
			if (Optimize.JobSuccess) return 1;

			uint errorCode = Optimize.GetLastError(out string sError);
			string sCaption = "Error: 0x" + errorCode.ToString("X8");
			string sMessage = "Error during saving file.";
			labelProgress.Text = sMessage;
			sMessage += "\r\n" + sError;
			MessageBox.Show(sMessage, sCaption, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);

			ProgressValue = 0;
			labelInfo.Text = GetInfo(5);
			labelProgress.Text = "Optimization ended.";

			buttonSave.Enabled = true;
			buttonOptimize.Enabled = true;
			uSequence = 6;
			return 0;
		}

		private void EndOfOptimization()
		{
			// Clearing uFileToSave lets the form close without the unsaved-file prompt.
			uSequence = 8;
			uFileToSave = false;
			ProgressValue = 0;

			labelTitle.Text = "File to optimize";
			labelInfo.Text = GetInfo(1);
			labelProgress.Text = "Ready to start another optimization.";

			UnLockControls();
		}

		private void UpdateOptimizationText()
		{
			Color bkColor = textBoxFile.BackColor;
			Color foreColor = textBoxFile.ForeColor;

			textBoxFile.Enabled = true;
			// The textbox briefly shows the file name in highlight colours. DoEvents lets the
			// change paint before the 486 ms sleep, and then the colours are restored.
			textBoxFile.ForeColor = Color.FromKnownColor(KnownColor.HighlightText);
			textBoxFile.BackColor = Color.FromKnownColor(KnownColor.Highlight);
			textBoxFile.Text = Optimize.GetDosFileName(0);
			// Must come after the Text assignment, because that assignment raises TextChanged,
			// which clears this flag.
			uFileAlreadyInMemory = true;
			textBoxFile.SelectionStart = textBoxFile.TextLength;
			Application.DoEvents();
			Thread.Sleep(486);

			textBoxFile.BackColor = bkColor;
			textBoxFile.ForeColor = foreColor;

			labelOpen.Enabled = false;
			textBoxFile.Enabled = false;
			buttonOptimize.Enabled = false;
		}

		private bool IsValidFile()
		{
			uint errorCode;
			// Empty text returns false with no message. A failure to start the session or to add
			// the file shows the last Optimize error and returns false.
			if (textBoxFile.Text == string.Empty)
			{
			}
			else
			{
				string FileToOptimize = textBoxFile.Text;
				errorCode = Optimize.IntializeNewSession();
				if (errorCode != 0)
				{
				}
				else
				{
					errorCode = Optimize.AddFileToOptimize(FileToOptimize);
					if (errorCode != 0)
					{
					}
					else
					{
						// The file's folder seeds the open folder, and the save folder, only when
						// they have not been set yet.
						if (uLastOpenDirectory == null)
						{
							uLastOpenDirectory = Win32.GetDirectoryName(FileToOptimize);
						}

						if (uLastSavedDirectory == null) uLastSavedDirectory = uLastOpenDirectory;
						return true;
					}
				}

				errorCode = Optimize.GetLastError(out string errorMsg);
				MessageBox.Show(errorMsg, this.Text, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
			}
			return false;
		}

		private void LockControls()
		{
			labelOpen.Enabled = false;
			textBoxFile.Enabled = false;
			buttonOptimize.Enabled = false;
			buttonSave.Enabled = false;
		}

		private void UnLockControls()
		{
			labelOpen.Enabled = true;
			textBoxFile.Enabled = true;
			buttonOptimize.Enabled = true;
			buttonSave.Enabled = true;
		}


		//*********************************************
		// Save file
		//********************************************
		private void buttonSave_Click(object sender, EventArgs e)
		{
			// The proposed name comes from Optimize for file index 0. The user may change it, and
			// the chosen path is passed back before the save starts.
			string oFile = Optimize.GetOptimizedFileName(0);

			SaveFileDialog sfd = new SaveFileDialog();
			sfd.Filter = @"Show all files (*.*)|*.*";
			sfd.FileName = oFile;
			sfd.OverwritePrompt = true;
			sfd.CheckPathExists = true;			
			sfd.InitialDirectory = uLastSavedDirectory;

			DialogResult dr = sfd.ShowDialog();
			if (dr == DialogResult.Cancel) return;

			string s = sfd.FileName;
			uLastSavedDirectory = Path.GetDirectoryName(s);

			Optimize.SetOptimizedFileName(0, s);
			ProgressValue = 0;
			labelInfo.Text = GetInfo(3);
			labelTimeRemaining.Text = string.Empty;
			labelTimeRemainingText.Visible = false;
			Application.UseWaitCursor = true;
			labelProgress.Text = "Saving file...";
			buttonSave.Enabled = false;

			// With the counter at 6, the load timer's tick on save completion moves NextSequence
			// to 7, CheckSaveFile.
			uSequence = 6;
			LockControls();

			Optimize.SaveUserFiles();

			EnableLoadProgress();
		}

		private uint RenameOptimizedUserFiles()
		{
			uint errorCode = Optimize.RenameOptimizedUserFiles(" - Optimized ");
			return errorCode;
		}

//**************************************************************************
// Timer handling
//**************************************************************************

		private void StopAllTimers()
		{
			timerLoadProgress.Enabled = false;
			timerHarmonization.Enabled = false;
			timerOptimizeNext.Enabled = false;
		}

		private void timerOptimizeNext_Tick(object sender, EventArgs e)
		{
			// Disabled first so the timer acts once per finished pass.
			timerOptimizeNext.Enabled = false;

			RenameOptimizedUserFiles();
			UpdateOptimizationText();

			ProgressValue = 0;
			timerHarmonization.Enabled = true;
			StartAsynchronousHarmonization();
		}

		//***************************************************************************
		private void EnableOptimizationProgress()
		{
			ProgressValue = 0;
			progressBar.Visible = true;
			progressState.Visible = true;
			// Polls once a second to update the countdown and to detect the end of the pass.
			timerHarmonization.Interval = 1000;
			timerHarmonization.Enabled = true;
		}

		private void timerHarmonization_Tick(object sender, EventArgs e)
		{
			if (!Optimize.JobInProgress)
			{
				timerHarmonization.Enabled = false;
				ProgressValue = 100;
				labelTimeRemaining.Text = "0:00";

				// The combo is read again after each pass, so a change made during a run counts.
				// For example, with "3" selected, the first two completions leave 2 and then 1
				// passes remaining and start timerOptimizeNext. The third leaves 0, resets the
				// count and continues the sequence. A count lowered below the passes done also
				// gives 0.
				uOptimizationsToDo = GetOptimizationsToDo();
				uOptimizationsDone++;
				int iRemaining = uOptimizationsToDo - uOptimizationsDone;
				if (uOptimizationsDone > uOptimizationsToDo) iRemaining = 0;
				// -1 ("infinite") goes to the default branch, so a new pass is always scheduled.
				if (uOptimizationsToDo == -1) iRemaining = -1;	//for infinite
				if (uOptimizationsToDo == 0) iRemaining = 0;

				switch(iRemaining)
				{
				case 0: 

					uOptimizationsDone = 0;

					NextSequence();
					break;
				case -1:
				default:
					timerOptimizeNext.Enabled = true;
					break;
				}

				return;
			}

			//in progress..................This is asynchronous event
			int iMinutes = 0;
			int iSeconds = 0;
			int iCurrent = 0;

			// Elapsed milliseconds become whole seconds subtracted from the pass length. For
			// example, 120 s total after 45 s leaves 75, shown as 1:15. A negative remainder shows
			// "?:??".
			iCurrent = Environment.TickCount-uTickStart;
			iCurrent /= 1000;
			iCurrent = uTotalTime-iCurrent;
			if (iCurrent<0) uTimeRemaining = "?:??";
			else
			{
				iSeconds = iCurrent;
				while (iSeconds>59)
				{
					iMinutes++;
					iSeconds -= 60;
				}

				string s = iSeconds.ToString();
				if (s.Length<2) s = "0" + s;
				uTimeRemaining = iMinutes.ToString() + ":" + s;
			}

			int iProgress = 0;
			// With 75 of 120 seconds left, progress is 45*100/120 = 37. Zero or negative results
			// show 1. Values above 100 after an overrun are reflected back, so 108 becomes 92.
			iProgress = (uTotalTime-iCurrent) * 100 / uTotalTime;
			if (iProgress<0) iProgress = 1;
			if (iProgress==0) iProgress = 1;
			if (iProgress>100) iProgress = 100- (iProgress-100);

			labelTimeRemaining.Text = uTimeRemaining;
			ProgressValue = iProgress;
		}

		//***************************************************************************
		private void EnableLoadProgress()
		{
			ProgressValue = 0;
			progressBar.Visible = true;
			progressState.Visible = true;
			// The faster 485 ms polling replaces the designer's 2000 ms interval.
			timerLoadProgress.Interval = 485;
			timerLoadProgress.Enabled = true;
		}

		private void DisableLoadProgress()
		{
			timerLoadProgress.Enabled = false;
		}

		private void HideProgressBar()
		{
			progressBar.Visible = false;
			progressState.Visible = false;
		}

		private void timerLoadProgress_Tick(object sender, EventArgs e)
		{
			// This timer serves the initialization, load and save jobs. When a job stops, it
			// advances the sequence whether the job succeeded or not, and the Check methods report
			// any failure. The bar is filled only on success.
			if (!Optimize.JobInProgress)
			{
				timerLoadProgress.Enabled = false;

				if (Optimize.JobSuccess)
				{
					ProgressValue = 100;
				}

				Debug.Print("%%%% timerLoadProgress.NextSequence");//debug
				NextSequence();
				return;
			}

			//in progress of loading.................... it is an asynchronous event
			ProgressValue = Optimize.ProgressValue;
		}

		private int GetOptimizationsToDo()
		{
			int iRet=0;
			string sVal = comboNbPass.Text;
			// Returns 1 for empty text, the parsed count for digits only, -1 for "infinite" in any
			// case, and 0 for anything else.
			if (sVal == string.Empty) return (int)1;

			bool bAllNumber = true;
			for (int i=0;i<sVal.Length;i++)
			{
				if (!Char.IsNumber(sVal,i))
				{
					bAllNumber = false;
					break;
				}
			}

			if (bAllNumber)
			{
				iRet = Convert.ToInt32(sVal);
				if (iRet<-1) iRet = -1;
				return iRet;
			}

			sVal = sVal.ToLower();
			if (sVal == "infinite")
			{
				return -1;//infinite
			}

			return 0;//terminate
		}
	}//end class
}//end namespace.Project
