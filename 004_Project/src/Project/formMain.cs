/*
 * Runs a step-by-step wizard that processes four executables of the audio player in turn through
 * the Harmo routines, showing a progress bar and an estimated time remaining. The static uScreen
 * holds the current step. The Next button, the closing handler and the progress timer all branch
 * on it, and each ScreenN method sets it before changing labels and buttons. Screen2 checks for
 * administrator rights and then polls until the player is not running. Screen3 loads the first
 * file and starts Harmonize. When Harmo reports the job finished, timerProgressBar calls
 * buttonNext_Click, and the next screen saves the result under a .new name, loads the following
 * file, and so on up to Screen7. Any failed load or save diverts to Screen12. All paths are built
 * beside the running executable.
 */
using System;
using System.IO;
using System.ComponentModel;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using System.Security.Principal;
using Microsoft.Win32;

namespace Project
{
	/// <summary>
	/// Main form for optimization.
	/// </summary>
	public class formMain : Form
	{
		//----------------------------------------------
	
		private const string		REMOTE_WASAPIx64		= @"x64\wasapi.exe";
		/// <summary>
		/// The wasapi names sit under a per-architecture subfolder, while the audiogui, optimize
		/// and clean names below sit directly beside the executable.
		/// </summary>
		private const string		REMOTE_WASAPIx86		= @"x86\wasapi.exe";
		private const string		REMOTE_WASAPI_NEWx64	= @"x64\wasapi.new.exe";
		private const string		REMOTE_WASAPI_NEWx86	= @"x86\wasapi.new.exe";
		private const string		REMOTE_WASAPI_OLDx64	= @"x64\wasapi.old.exe";
		private const string		REMOTE_WASAPI_OLDx86	= @"x86\wasapi.old.exe";
									
		private const string		LOCAL_AUDIOGUI			= @"audiogui.exe";
		private const string		LOCAL_AUDIOGUI_NEW		= @"audiogui.new.exe";
		private const string		LOCAL_AUDIOGUI_OLD		= @"audiogui.old.exe";
		private const string		LOCAL_OPTIMIZE			= @"optimize.exe";
		private const string		LOCAL_OPTIMIZE_NEW		= @"optimize.new.exe";
		private const string		LOCAL_CLEAN				= @"clean.exe";
		private const string		LOCAL_CLEAN_NEW			= @"clean.new.exe";
		private const string		LOCAL_CLEAN_OLD			= @"clean.old.exe";

		/// <summary>
		/// Current wizard step, 1 to 7 for the normal path, 10 for closing, 11 for missing rights
		/// and 12 for an error; buttonNext_Click, buttonBack_Click and formMain_Unload all decide
		/// their action from it.
		/// </summary>
		private static int			uScreen					= 0;
		/// <summary>
		/// Estimated job length in seconds; timerProgressBar_Tick derives both the countdown and
		/// the bar position from it, so it must not be zero while that timer runs.
		/// </summary>
		private static int			uTotalTime				= 0;
		/// <summary>
		/// Environment.TickCount in milliseconds, captured right after Harmonize is called, so
		/// elapsed time is measured from the job start.
		/// </summary>
		private static int			uTickStart				= 0;
		private static string		uTimeRemaining			= string.Empty;
		/// <summary>
		/// Holds labelInfo's text while the "player is running" warning is shown; null means no
		/// warning is currently appended.
		/// </summary>
		private static string		uTempText;

		/// <summary>
		/// Exactly one of these two flags is true, both by default and after InitPrivateVar, and it
		/// picks the x64 or x86 wasapi folder.
		/// </summary>
		private static bool			uIs64					= true;
		private static bool			uIs86					= false;

		//----------------------------------------------

		private IContainer components	= null;

		private Button		buttonNext;
		private Button		buttonBack;
		private Button		buttonCancel;
		private Label		labelTitle;
		private Label		labelInfo;
		private Label		labelTimeRemainingText;
		private Label		labelProgress;
		private Label		labelTimeRemaining;
		private Label		line2;
		private Label		line1;
		private Label		BorderLeft;
		private Label		BorderBottom;
		/// <summary>
		/// progressState is drawn over progressBar, and its width is the only thing ProgressValue
		/// changes.
		/// </summary>
		private Label		progressState;
		private Label		progressBar;
		private Timer		timerProgressBar;
		private Timer		timerPlayerIsOff;

		//----------------------------------------------
		// Properties
		//----------------------------------------------
		/// <summary>
		/// Return true is program is running with administrator privileges.
		/// </summary>
		private static bool IsAdmin
		{
			get
			{
				// Checks the current process token for the built-in Administrators role; when UAC
				// is on, an unelevated run returns false even for an administrator account.
				return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
			}
		}

		/// <summary>
		/// Set the progress value
		/// </summary>
		private int ProgressValue
		{
			set
			{
				// Maps a percentage onto the 550-pixel track with integer math, e.g. 37 gives
				// 37*550/100 = 203 pixels, then clamps to 0..550 so out-of-range input cannot
				// overflow the bar.
				int i = value * 550 / 100;
				if (i < 0)
				{
					i = 0;
				}
				if (i > 550)
				{
					i = 550;
				}
				progressState.Width = i;
			}
		}

		//----------------------------------------------

		/// <summary>
		/// Constructor
		/// </summary>
		public formMain()
		{
			// InitPrivateVar must run before any path helper, because the wasapi paths depend on
			// the architecture flags it sets.
			InitializeComponent();
			InitPrivateVar();
		}

		/// <summary>
		/// Initialize form.
		/// </summary>
		private void formMain_Load(object sender, EventArgs e)
		{
			this.Icon = Properties.Resources.IconApplication;
			this.labelInfo.BackColor = SystemColors.Window;

			// When Corbel is not installed, WinForms substitutes another family and Font.Name
			// reports the substitute, so the form switches to Verdana at smaller sizes.
			if (this.Font.Name != @"Corbel")
			{
				string font = @"Verdana";
				this.Font				= new Font(font, 10.0F);
				this.labelTitle.Font	= new Font(font, 20.0F);
			}

			// The registry must be read before GetSkinColor so the border colors reflect the
			// stored skin rather than defaults.
			UserConfig.ReadRegistry();
			this.BorderLeft.BackColor		= UserConfig.GetSkinColor(SkinColor.MenuBackground);
			this.BorderBottom.BackColor		= UserConfig.GetSkinColor(SkinColor.BoxColor);
			Screen1();
		}

		/// <summary>
		/// Manager process to abort optimization.
		/// </summary>
		private void formMain_Unload(object sender, FormClosingEventArgs e)
		{
			// Only the screens where a Harmonize job may be running ask for confirmation. Screens
			// 7, 10, 11 and 12 set uScreen to other values, so closing from them is silent.
			switch (uScreen)
			{
			case 3:
			case 4:
			case 5:
			case 6:
				DialogResult r = MessageBox.Show("Do you want to cancel optimization?\r\n\r\n Yes to abort, No to continue.",
					"abort optimization",
					MessageBoxButtons.YesNo,
					MessageBoxIcon.Exclamation);
				if (r == DialogResult.No)
				{
					// Cancelling the FormClosing event keeps the form open, and the job continues.
					e.Cancel = true;
				}
				else
				{
					// Asks the running Harmo job to stop; the form then closes.
					Harmo.QueryStop = true;
				}
				break;
			}
		}

		/// <summary>
		/// Init static variable.
		/// </summary>
		public static void InitPrivateVar()
		{
			int n = System.IntPtr.Size;
			// IntPtr.Size is 4 in a 32-bit process and 8 in a 64-bit one. Any other size leaves
			// the previous flags, which default to x64.
			switch (n)
			{
			case 4:
				uIs64 = false;
				uIs86 = true;
				break;
			case 8:
				uIs64 = true;
				uIs86 = false;
				break;
			}
		}

		/// <summary>
		/// Go to next screen
		/// </summary>
		private void buttonNext_Click(object sender, EventArgs e)
		{
			// Besides user clicks, timerProgressBar_Tick calls this handler with a null sender
			// when a job ends, which is how screens 3 to 6 advance automatically.
			switch (uScreen)
			{
			case 1:
				// home screen
				// > go to screen 2
				Screen2();
				break;
			case 2:
				// check OS.
				// > go to screen 3 (optimization wasapi)
				Screen3();
				break;
			case 3:
				// optimization wasapi.
				// > go to screen 4 (optimization audiogui)
				Screen4();
				break;
			case 4:
				// optimization audiogui.
				// > go to screen 5 (optimization optimize)
				Screen5();
				break;
			case 5:
				// optimization optimize.
				// > go to screen 6 (optimization clean)
				Screen6();
				break;
			case 6:
				// optimization clean.
				// > go to screen 7 (finish)
				Screen7();
				break;
			case 7:
			// Screen 11 (no admin rights) and screen 7 (done) both relabel Next as Finish, which
			// closes the form through Screen10.
			case 11:
				Screen10();
				break;
			}
		}

		/// <summary>
		/// Go to previous screen
		/// </summary>
		private void buttonBack_Click(object sender, EventArgs e)
		{
			// Back is only meaningful on screen 2. On other screens it is either disabled or
			// ignored.
			switch (uScreen)
			{
			case 2:
				// check os,
				// > go to screen 1 (home)
				Screen1();
				break;
			}
		}

		/// <summary>
		/// Cancel optimization.
		/// </summary>
		private void buttonCancel_Click(object sender, EventArgs e)
		{
			this.Close();
		}

		/// <summary>
		/// First screen
		/// </summary>
		private void Screen1()
		{
			// Sets uScreen first so later clicks and the closing handler see the new step.
			uScreen = 1;
			labelTitle.Text = @"Optimizing installation";
			StringBuilder text = new StringBuilder(1024);
			text.Append(@"The utility optimize Norsatra Audio Player.");
			text.Append("\r\n\r\n");
			text.Append(@"During the operation, the Norsatra Audio Player is not usable. The operation needs around 8 minutes. Optimization can be aborted at any time.");
			text.Append("\r\n\r\n");
			text.Append(@"Optimization is sensitive to electromagnetic environment. During the operation switch off all noisy equipments around your computer and close unnecessary applications. ");
			text.Append(@"It is best there is no user around computer during process.");
			text.Append("\r\n\r\n");
			text.Append(@"You can apply optimization several times.");
			labelInfo.Text = text.ToString();

			labelTimeRemainingText.Visible	= false;
			labelTimeRemaining.Visible		= false;
			progressBar.Visible				= false;
			progressState.Visible			= false;
			labelProgress.Visible			= false;
			buttonBack.Enabled				= false;
			buttonNext.Enabled				= true;
		}

		/// <summary>
		/// Second screen
		/// </summary>
		private void Screen2()
		{
			uScreen = 2;

			// The rights check comes first because later screens rename and delete files next to
			// the executable; without rights the wizard goes straight to the Finish-only screen
			// 11.
			if (!IsAdmin)
			{
				Screen11();
				return;
			}

			labelTitle.Text = @"Optimizing installation";

			string s;
			// A return value of 0 is treated as "never optimized"; any other value means s holds
			// the date text to display.
			int d = Harmo.GetLastOptimization(out s);

			StringBuilder text = new StringBuilder(1024);
			if (d == 0)
			{
				text.Append(@"The optimization was never previously performed.");
				text.Append("\r\n");
			}
			else
			{
				text.Append(@"Last optimization was performed on ");
				text.Append(s);
				text.Append("\r\n");
			}
			labelInfo.Text = text.ToString();

			labelTimeRemainingText.Visible	= false;
			labelTimeRemaining.Visible		= false;
			progressBar.Visible				= false;
			progressState.Visible			= false;
			labelProgress.Visible			= false;
			// Next stays disabled until timerPlayerIsOff_Tick sees that the player is closed and
			// re-enables it.
			buttonNext.Enabled				= false;
			buttonBack.Enabled				= false;

			// Clearing uTempText ensures the timer's first "running" tick captures this screen's
			// text, not text left from an earlier visit.
			uTempText = null;
			timerPlayerIsOff.Enabled		= true;
		}

		/// <summary>
		/// Third screen
		/// </summary>
		private void Screen3()
		{
			uScreen = 3;
			labelTitle.Text = @"Optimization in progress...";
			StringBuilder text = new StringBuilder(1024);
			text.Append(@"Files to optimize:");
			text.Append("\r\n");
			text.Append(@" > wasapi.exe (optimization in progress...)");
			text.Append("\r\n");
			text.Append(@" > audiogui.exe");
			text.Append("\r\n");
			text.Append(@" > optimize.exe");
			text.Append("\r\n");
			text.Append(@" > clean.exe");
			text.Append("\r\n");
			labelInfo.Text = text.ToString();

			labelTimeRemainingText.Visible	= true;
			labelTimeRemaining.Visible		= true;
			progressBar.Visible				= true;
			progressState.Visible			= true;
			labelProgress.Visible			= true;
			buttonBack.Enabled				= false;
			buttonNext.Enabled				= false;
			
			labelProgress.Text = @"Loading file...";
			// LoadFile returning 0 signals failure; Screen12 then appends
			// Harmo.LastErrorDescription to the file list shown here.
			if (Harmo.LoadFile(RemoteWasapi()) == 0)
			{
				Screen12();
				return;
			}

			System.Windows.Forms.Cursor.Current	= System.Windows.Forms.Cursors.WaitCursor;
			ProgressValue						= 0;
			// DoEvents lets the label and the reset bar repaint before the Harmonize call below.
			Application.DoEvents();
			labelProgress.Text = @"Optimization in progress...";
			// Starts processing the loaded file; timerProgressBar then polls Harmo.JobInProgress
			// once per second to learn when it has ended.
			Harmo.Harmonize(24);
			uTickStart = Environment.TickCount;
			// Every job is budgeted at 120 seconds, so the display starts at "2:00" and counts
			// down from there.
			uTotalTime = 120;
			uTimeRemaining = "2:00";

			System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;
			timerProgressBar.Enabled = true;
		}

		/// <summary>
		/// Fourth screen
		/// </summary>
		private void Screen4()
		{
			uScreen = 4;

			System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;
			ProgressValue = 0;
			labelProgress.Text = @"Save optimized file...";
			Application.DoEvents();
			// Saves the wasapi result from the job started in Screen3 under a .new name before
			// touching the original, so a failed save leaves the original in place.
			if (Harmo.SaveFile(RemoteWasapiNew()) == 0)
			{
				Screen12();
				return;
			}
			labelProgress.Text = @"Rename files...";
			Application.DoEvents();
			//
			// rename wasapi.exe >> wasapi.old.exe
			//
			string s = RemoteWasapi();
			string d = RemoteWasapiOld();
			// The three steps must run in this order: the original is moved aside first, so the
			// .new file can take its name, and only then is the moved copy removed.
			Harmo.RenameFile(s, d);
			//
			// wasapi.new.exe >> wasapi.exe
			//
			s = RemoteWasapiNew();
			d = RemoteWasapi();
			Harmo.RenameFile(s, d);
			//
			// delete wasapi.old.exe
			//
			Harmo.DelFile(RemoteWasapiOld());

			System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;
			StringBuilder text = new StringBuilder(1024);
			text.Append(@"Files to optimize:");
			text.Append("\r\n");
			text.Append(@" > wasapi.exe (optimized)");
			text.Append("\r\n");
			text.Append(@" > audiogui.exe (optimization in progress...)");
			text.Append("\r\n");
			text.Append(@" > optimize.exe");
			text.Append("\r\n");
			text.Append(@" > clean.exe");
			text.Append("\r\n");
			labelInfo.Text = text.ToString();

			labelProgress.Text = @"Loading file...";
			// The same load, Harmonize and timer sequence as in Screen3 is repeated for the next
			// file; the four file steps differ only in their paths and the texts shown.
			if (Harmo.LoadFile(LocalAudiogui()) == 0)
			{
				Screen12();
				return;
			}

			System.Windows.Forms.Cursor.Current	= System.Windows.Forms.Cursors.WaitCursor;
			ProgressValue						= 0;
			Application.DoEvents();
			labelProgress.Text = @"Optimization in progress...";
			Harmo.Harmonize(24);
			uTickStart = Environment.TickCount;
			uTotalTime = 120;
			uTimeRemaining = "2:00";

			System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;
			timerProgressBar.Enabled = true;
		}

		/// <summary>
		/// Fifth screen
		/// </summary>
		private void Screen5()
		{
			uScreen = 5;

			System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;
			ProgressValue = 0;
			labelProgress.Text = @"Save optimized file...";
			Application.DoEvents();
			// Saves the result of the audiogui job started in Screen4.
			if (Harmo.SaveFile(LocalAudioguiNew()) == 0)
			{
				Screen12();
				return;
			}
			labelProgress.Text = @"Rename files...";
			Application.DoEvents();
			//
			// rename audiogui.exe >> audiogui.old.exe
			//
			string s = LocalAudiogui();
			string d = LocalAudioguiOld();
			Harmo.RenameFile(s, d);
			//
			// audiogui.new.exe >> audiogui.exe
			//
			s = LocalAudioguiNew();
			d = LocalAudiogui();
			Harmo.RenameFile(s, d);
			//
			// delete audiogui.old.exe
			//
			Harmo.DelFile(LocalAudioguiOld());

			System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;
			StringBuilder text = new StringBuilder(1024);
			text.Append(@"Files to optimize:");
			text.Append("\r\n");
			text.Append(@" > wasapi.exe (optimized)");
			text.Append("\r\n");
			text.Append(@" > audiogui.exe (optimized)");
			text.Append("\r\n");
			text.Append(@" > optimize.exe (optimization in progress...)");
			text.Append("\r\n");
			text.Append(@" > clean.exe");
			text.Append("\r\n");
			labelInfo.Text = text.ToString();

			labelProgress.Text = @"Loading file...";
			if (Harmo.LoadFile(LocalOptimize()) == 0)
			{
				Screen12();
				return;
			}

			System.Windows.Forms.Cursor.Current	= System.Windows.Forms.Cursors.WaitCursor;
			ProgressValue						= 0;
			Application.DoEvents();
			labelProgress.Text = @"Optimization in progress...";
			Harmo.Harmonize(24);
			uTickStart = Environment.TickCount;
			uTotalTime = 120;
			uTimeRemaining = "2:00";

			System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;
			timerProgressBar.Enabled = true;
		}

		/// <summary>
		/// Sixth screen
		/// </summary>
		private void Screen6()
		{
			uScreen = 6;

			System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;
			ProgressValue = 0;
			labelProgress.Text = @"Save optimized file...";
			Application.DoEvents();
			// Saves the result of the optimize job started in Screen5 as optimize.new.exe.
			if (Harmo.SaveFile(LocalOptimizeNew()) == 0)
			{
				Screen12();
				return;
			}
			labelProgress.Text = @"Rename files...";
			Application.DoEvents();
			System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;

			StringBuilder text = new StringBuilder(1024);
			text.Append(@"Files to optimize:");
			text.Append("\r\n");
			text.Append(@" > wasapi.exe (optimized)");
			text.Append("\r\n");
			text.Append(@" > audiogui.exe (optimized)");
			text.Append("\r\n");
			text.Append(@" > optimize.exe (optimized)");
			text.Append("\r\n");
			text.Append(@" > clean.exe (optimization in progress...)");
			text.Append("\r\n");
			labelInfo.Text = text.ToString();

			labelProgress.Text = @"Loading file...";
			if (Harmo.LoadFile(LocalCleanup()) == 0)
			{
				Screen12();
				return;
			}

			System.Windows.Forms.Cursor.Current	= System.Windows.Forms.Cursors.WaitCursor;
			ProgressValue						= 0;
			Application.DoEvents();
			labelProgress.Text = @"Optimization in progress...";
			Harmo.Harmonize(24);
			uTickStart = Environment.TickCount;
			uTotalTime = 120;
			uTimeRemaining = "2:00";

			System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;
			timerProgressBar.Enabled = true;
		}

		/// <summary>
		/// Seventh screen
		/// </summary>
		private void Screen7()
		{
			uScreen = 7;

			System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;
			ProgressValue = 0;
			labelProgress.Text = @"Save optimized file...";
			Application.DoEvents();
			// Saves the result of the clean job started in Screen6, then swaps it in with the same
			// rename-aside, rename-in and delete order as the other files.
			if (Harmo.SaveFile(LocalCleanupNew()) == 0)
			{
				Screen12();
				return;
			}
			labelProgress.Text = @"Rename files...";
			Application.DoEvents();
			//
			// rename clean.exe >> clean.old.exe
			//
			string s = LocalCleanup();
			string d = LocalCleanupOld();
			Harmo.RenameFile(s, d);
			//
			// clean.new.exe >> clean.exe
			//
			s = LocalCleanupNew();
			d = LocalCleanup();
			Harmo.RenameFile(s, d);
			//
			// delete clean.old.exe
			//
			Harmo.DelFile(LocalCleanupOld());

			System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;

			labelTitle.Text = @"Optimization completed successfully";
			StringBuilder text = new StringBuilder(1024);
			text.Append(@"Files optimized:");
			text.Append("\r\n");
			text.Append(@" > wasapi.exe (optimized)");
			text.Append("\r\n");
			text.Append(@" > audiogui.exe (optimized)");
			text.Append("\r\n");
			text.Append(@" > optimize.exe (optimized)");
			text.Append("\r\n");
			text.Append(@" > clean.exe (optimized)");
			text.Append("\r\n\r\n\r\n");
			text.Append(@"Clic finish to close application.");
			labelInfo.Text = text.ToString();

			labelTimeRemainingText.Visible	= false;
			labelTimeRemaining.Visible		= false;
			labelProgress.Visible			= false;
			progressBar.Visible				= false;
			progressState.Visible			= false;
			// Cancel is disabled here because the files are already swapped. Next becomes Finish,
			// which leads to Screen10.
			buttonCancel.Enabled			= false;
			buttonNext.Text					= "&Finish";
			buttonNext.Enabled				= true;

			// write registry to store optimization date
			Harmo.WriteRegistry();

			// Raised only after the last file is swapped and the registry is written.
			Harmo.CleanUp					= true;
		}

		/// <summary>
		/// Last screen
		/// </summary>
		private void Screen10()
		{
			// Setting uScreen to 10 before Close means formMain_Unload matches none of its cases
			// and closes without asking.
			uScreen = 10;
			this.Close();
		}

		/// <summary>
		/// Message privileges.
		/// </summary>
		private void Screen11()
		{
			// Only Next, relabelled Finish, stays enabled; buttonNext_Click maps screen 11 to
			// Screen10, which closes the form.
			uScreen = 11;

			labelTitle.Text = @"Insufficient privileges";
			StringBuilder text = new StringBuilder(1024);
			text.Append(@"The optimizer must be started with administrator rights to perform optimization!");
			text.Append("\r\n\r\n");
			text.Append(@"Restart application as administrator.");
			text.Append("\r\n\r\n");
			text.Append("\r\n");
			text.Append(@"Clic finish to quit.");
			labelInfo.Text = text.ToString();

			buttonCancel.Enabled			= false;
			buttonBack.Enabled				= false;
			buttonNext.Text					= "&Finish";
			buttonNext.Enabled				= true;
		}

		/// <summary>
		/// Message exception.
		/// </summary>
		private void Screen12()
		{
			uScreen = 12;

			labelTitle.Text = @"Optimization error";
			StringBuilder text = new StringBuilder(1024);
			// Appends the error to the existing text so the file list, with its per-file status,
			// stays visible above the message.
			text.Append(labelInfo.Text);
			text.Append("\r\n");
			text.Append(@"Error during optimization");
			text.Append("\r\n");
			text.Append(Harmo.LastErrorDescription);
			text.Append("\r\n\r\n");
			text.Append(@"Clic cancel to close application.");
			labelInfo.Text = text.ToString();

			progressBar.Visible				= false;
			progressState.Visible			= false;
			labelProgress.Visible			= false;
			labelTimeRemainingText.Visible	= false;
			labelTimeRemaining.Visible		= false;
			buttonBack.Enabled				= false;
			// With Back and Next disabled, Cancel is the only way out, and uScreen 12 lets the
			// form close without the abort prompt.
			buttonNext.Enabled				= false;
		}

		//----------------------------------------------
		// Path to file
		//----------------------------------------------

		private static string RemoteWasapi()
		{
			string path;

			path	= Application.ExecutablePath;
			// Starts from the executable's full path and replaces the file name with the subfolder
			// path. With uIs86 set, a program at C:\App\opt.exe yields C:\App\x86\wasapi.exe.
			if (uIs86)
			{
				path	= Path.GetDirectoryName(path) + @"\x86\wasapi.exe";
			}
			if (uIs64)
			{
				path	= Path.GetDirectoryName(path) + @"\x64\wasapi.exe";
			}

			return path;
		}

		/// <summary>
		/// Same construction as RemoteWasapi, giving the .new name that Screen4 saves into.
		/// </summary>
		private static string RemoteWasapiNew()
		{
			string path;

			path	= Application.ExecutablePath;
			if (uIs86)
			{
				path	= Path.GetDirectoryName(path) + @"\x86\wasapi.new.exe";
			}
			if (uIs64)
			{
				path	= Path.GetDirectoryName(path) + @"\x64\wasapi.new.exe";
			}

			return path;
		}

		/// <summary>
		/// Same construction as RemoteWasapi, giving the temporary name the original is moved to
		/// during the swap.
		/// </summary>
		private static string RemoteWasapiOld()
		{
			string path;

			path	= Application.ExecutablePath;
			if (uIs86)
			{
				path	= Path.GetDirectoryName(path) + @"\x86\wasapi.old.exe";
			}
			if (uIs64)
			{
				path	= Path.GetDirectoryName(path) + @"\x64\wasapi.old.exe";
			}

			return path;
		}

		
		/// <summary>
		/// The remaining helpers build paths directly in the executable's folder, with no
		/// architecture subfolder.
		/// </summary>
		private static string LocalAudiogui()
		{
			string path;

			path	= Application.ExecutablePath;
			path	= Path.GetDirectoryName(path) + @"\audiogui.exe";

			return path;
		}

		private static string LocalAudioguiNew()
		{
			string path;

			path	= Application.ExecutablePath;
			path	= Path.GetDirectoryName(path) + @"\audiogui.new.exe";

			return path;
		}

		private static string LocalAudioguiOld()
		{
			string path;

			path	= Application.ExecutablePath;
			path	= Path.GetDirectoryName(path) + @"\audiogui.old.exe";

			return path;
		}

		private static string LocalOptimize()
		{
			string path;

			path	= Application.ExecutablePath;
			path	= Path.GetDirectoryName(path) + @"\optimize.exe";

			return path;
		}
		private static string LocalOptimizeNew()
		{
			string path;

			path	= Application.ExecutablePath;
			path	= Path.GetDirectoryName(path) + @"\optimize.new.exe";

			return path;
		}

		private static string LocalCleanup()
		{
			string path;

			path	= Application.ExecutablePath;
			path	= Path.GetDirectoryName(path) + @"\clean.exe";

			return path;
		}
		private static string LocalCleanupNew()
		{
			string path;

			path	= Application.ExecutablePath;
			path	= Path.GetDirectoryName(path) + @"\clean.new.exe";

			return path;
		}
		private static string LocalCleanupOld()
		{
			string path;

			path	= Application.ExecutablePath;
			path	= Path.GetDirectoryName(path) + @"\clean.old.exe";

			return path;
		}

		/// <summary>
		/// Process to check optimization job.
		/// </summary>
		private void timerProgressBar_Tick(object sender, EventArgs e)
		{
			// JobInProgress going false is the only signal that the current Harmonize job has
			// ended, whether it finished or was stopped.
			if (Harmo.JobInProgress == false)
			{
				// Job finish.
				timerProgressBar.Enabled	= false;
				ProgressValue				= 100;
				uTimeRemaining				= @"0:00";
				labelProgress.Text			= @"Optimization is finish.";
				// Re-enters the Next handler, which saves the result and loads the next file or
				// finishes, based on uScreen.
				buttonNext_Click(null, EventArgs.Empty);
			}
			else
			{
				int dt		= 0;
				int m		= 0;
				int rest	= 0;
				// TickCount difference in milliseconds is truncated to whole seconds, then turned
				// into seconds remaining out of uTotalTime.
				dt			= Environment.TickCount - uTickStart;
				dt			= dt / 1000;
				dt			= uTotalTime - dt;
				if (dt < 0)
				{
					// Past the 120-second budget the remaining time is unknown, so a placeholder
					// is shown instead of a negative value.
					uTimeRemaining	= @"?:??";
				}
				else
				{
					rest			= dt;
					// Splits the seconds into minutes and seconds. For example, 75 seconds left
					// leaves rest 15 with m = 1, and the zero padding below yields "1:15".
					while (rest > 59)
					{
						rest -= 60;
						m++;
					}
					string s = rest.ToString();
					if (s.Length < 2)
					{
						s = "0" + s;
					}
					uTimeRemaining	= m.ToString() + @":" + s;
				}
				int g = 0;
				// Elapsed share as a percentage. With 120 seconds in total and 75 left,
				// (120-75)*100/120 = 37.
				g			= (uTotalTime - dt) * 100 / uTotalTime;
				if (g < 0)
				{
					g = 1;
				}
				if (g == 0)
				{
					// The first tick, with 0% elapsed, is forced to 1 so the bar is visibly
					// non-empty: 1*550/100 = 5 pixels.
					g = 1;
				}
				if (g > 100)
				{
					// An overrun is reflected back downward. With 150 seconds elapsed, dt is -30,
					// g is 150*100/120 = 125, and the bar shows (100-125)+100 = 75.
					g = (100 - g) + 100;
				}
				labelTimeRemaining.Text		= uTimeRemaining;
				ProgressValue				= g;
			}
		}

		/// <summary>
		/// Detect player is off.
		/// </summary>
		private void timerPlayerIsOff_Tick(object sender, EventArgs e)
		{
			// Called every 500 ms while screen 2 waits, until the player is found not running.
			bool isRunning			= Harmo.PlayerIsRunning();
			if (isRunning)
			{
				// Player running
				// save text to temp var.
				if (uTempText == null)
				{
					uTempText = labelInfo.Text;
					labelInfo.Text =
						uTempText + "\r\nNorsatra audio Player is running.\r\n\r\nClose player to continue.";
					buttonNext.Enabled = false;
					// Back stays available so the user can leave screen 2 while the player is
					// still open.
					buttonBack.Enabled = true;
				}
			}
			else
			{
				// Player closed
				timerPlayerIsOff.Enabled = false;
				Harmo.DisablePlayer();
				// retrieve text
				if (uTempText != null)
				{
					labelInfo.Text = uTempText;
					uTempText = null;
				}
				// show message
				labelInfo.Text += "\r\nClic next to start optimization.";
				buttonNext.Enabled		= true;
				buttonBack.Enabled		= true;
			}
		}

		//---------------------------------------------
		// Visual 
		//---------------------------------------------

		protected override void Dispose( bool disposing )
		{
			// Standard designer dispose: components owns both timers, so disposing it stops them
			// along with the form.
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		#region Code construit par le Concepteur Windows Form

		/// <summary>
		/// The designer places progressState one pixel inside the 552-pixel progressBar.
		/// timerProgressBar ticks every 1000 ms and timerPlayerIsOff every 500 ms, and both start
		/// disabled until a screen enables them.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			this.buttonNext = new System.Windows.Forms.Button();
			this.buttonBack = new System.Windows.Forms.Button();
			this.buttonCancel = new System.Windows.Forms.Button();
			this.labelTitle = new System.Windows.Forms.Label();
			this.labelInfo = new System.Windows.Forms.Label();
			this.labelTimeRemainingText = new System.Windows.Forms.Label();
			this.timerProgressBar = new System.Windows.Forms.Timer(this.components);
			this.labelProgress = new System.Windows.Forms.Label();
			this.timerPlayerIsOff = new System.Windows.Forms.Timer(this.components);
			this.labelTimeRemaining = new System.Windows.Forms.Label();
			this.line2 = new System.Windows.Forms.Label();
			this.line1 = new System.Windows.Forms.Label();
			this.BorderLeft = new System.Windows.Forms.Label();
			this.BorderBottom = new System.Windows.Forms.Label();
			this.progressState = new System.Windows.Forms.Label();
			this.progressBar = new System.Windows.Forms.Label();
			this.SuspendLayout();
			// 
			// buttonNext
			// 
			this.buttonNext.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.buttonNext.Location = new System.Drawing.Point(517, 388);
			this.buttonNext.Name = "buttonNext";
			this.buttonNext.Size = new System.Drawing.Size(109, 31);
			this.buttonNext.TabIndex = 0;
			this.buttonNext.Text = "&Next >";
			this.buttonNext.UseVisualStyleBackColor = true;
			this.buttonNext.Click += new System.EventHandler(this.buttonNext_Click);
			// 
			// buttonBack
			// 
			this.buttonBack.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.buttonBack.Location = new System.Drawing.Point(407, 388);
			this.buttonBack.Name = "buttonBack";
			this.buttonBack.Size = new System.Drawing.Size(109, 31);
			this.buttonBack.TabIndex = 3;
			this.buttonBack.Text = "< &Back";
			this.buttonBack.UseVisualStyleBackColor = true;
			this.buttonBack.Click += new System.EventHandler(this.buttonBack_Click);
			// 
			// buttonCancel
			// 
			this.buttonCancel.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.buttonCancel.Location = new System.Drawing.Point(277, 388);
			this.buttonCancel.Name = "buttonCancel";
			this.buttonCancel.Size = new System.Drawing.Size(109, 31);
			this.buttonCancel.TabIndex = 4;
			this.buttonCancel.Text = "&Cancel";
			this.buttonCancel.UseVisualStyleBackColor = true;
			this.buttonCancel.Click += new System.EventHandler(this.buttonCancel_Click);
			// 
			// labelTitle
			// 
			this.labelTitle.AutoSize = true;
			this.labelTitle.BackColor = System.Drawing.SystemColors.Window;
			this.labelTitle.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.labelTitle.Font = new System.Drawing.Font("Corbel", 24F);
			this.labelTitle.Location = new System.Drawing.Point(91, 20);
			this.labelTitle.Name = "labelTitle";
			this.labelTitle.Size = new System.Drawing.Size(76, 39);
			this.labelTitle.TabIndex = 6;
			this.labelTitle.Text = "Title";
			// 
			// labelInfo
			// 
			this.labelInfo.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.labelInfo.Location = new System.Drawing.Point(94, 95);
			this.labelInfo.Name = "labelInfo";
			this.labelInfo.Size = new System.Drawing.Size(519, 243);
			this.labelInfo.TabIndex = 8;
			// 
			// labelTimeRemainingText
			// 
			this.labelTimeRemainingText.AutoSize = true;
			this.labelTimeRemainingText.BackColor = System.Drawing.SystemColors.Window;
			this.labelTimeRemainingText.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.labelTimeRemainingText.Location = new System.Drawing.Point(78, 407);
			this.labelTimeRemainingText.Name = "labelTimeRemainingText";
			this.labelTimeRemainingText.RightToLeft = System.Windows.Forms.RightToLeft.No;
			this.labelTimeRemainingText.Size = new System.Drawing.Size(113, 19);
			this.labelTimeRemainingText.TabIndex = 11;
			this.labelTimeRemainingText.Text = "Time remaining";
			// 
			// timerProgressBar
			// 
			this.timerProgressBar.Interval = 1000;
			this.timerProgressBar.Tick += new System.EventHandler(this.timerProgressBar_Tick);
			// 
			// labelProgress
			// 
			this.labelProgress.AutoSize = true;
			this.labelProgress.BackColor = System.Drawing.SystemColors.Window;
			this.labelProgress.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.labelProgress.Location = new System.Drawing.Point(77, 384);
			this.labelProgress.Name = "labelProgress";
			this.labelProgress.Size = new System.Drawing.Size(154, 19);
			this.labelProgress.TabIndex = 10;
			this.labelProgress.Text = "Optimization paused.";
			// 
			// timerPlayerIsOff
			// 
			this.timerPlayerIsOff.Interval = 500;
			this.timerPlayerIsOff.Tick += new System.EventHandler(this.timerPlayerIsOff_Tick);
			// 
			// labelTimeRemaining
			// 
			this.labelTimeRemaining.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
			this.labelTimeRemaining.AutoSize = true;
			this.labelTimeRemaining.BackColor = System.Drawing.SystemColors.Window;
			this.labelTimeRemaining.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.labelTimeRemaining.Location = new System.Drawing.Point(184, 409);
			this.labelTimeRemaining.Name = "labelTimeRemaining";
			this.labelTimeRemaining.RightToLeft = System.Windows.Forms.RightToLeft.No;
			this.labelTimeRemaining.Size = new System.Drawing.Size(32, 16);
			this.labelTimeRemaining.TabIndex = 12;
			this.labelTimeRemaining.Text = "2:00";
			this.labelTimeRemaining.TextAlign = System.Drawing.ContentAlignment.TopRight;
			// 
			// line2
			// 
			this.line2.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(160)))), ((int)(((byte)(160)))), ((int)(((byte)(160)))));
			this.line2.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.line2.Location = new System.Drawing.Point(73, 361);
			this.line2.Name = "line2";
			this.line2.Size = new System.Drawing.Size(552, 1);
			this.line2.TabIndex = 26;
			// 
			// line1
			// 
			this.line1.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(160)))), ((int)(((byte)(160)))), ((int)(((byte)(160)))));
			this.line1.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.line1.Location = new System.Drawing.Point(73, 74);
			this.line1.Name = "line1";
			this.line1.Size = new System.Drawing.Size(552, 1);
			this.line1.TabIndex = 25;
			// 
			// BorderLeft
			// 
			this.BorderLeft.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(178)))), ((int)(((byte)(163)))), ((int)(((byte)(112)))));
			this.BorderLeft.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.BorderLeft.Location = new System.Drawing.Point(0, 1);
			this.BorderLeft.Name = "BorderLeft";
			this.BorderLeft.Size = new System.Drawing.Size(47, 434);
			this.BorderLeft.TabIndex = 31;
			// 
			// BorderBottom
			// 
			this.BorderBottom.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(163)))), ((int)(((byte)(149)))), ((int)(((byte)(103)))));
			this.BorderBottom.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.BorderBottom.Location = new System.Drawing.Point(0, 436);
			this.BorderBottom.Name = "BorderBottom";
			this.BorderBottom.Size = new System.Drawing.Size(658, 60);
			this.BorderBottom.TabIndex = 32;
			// 
			// progressState
			// 
			this.progressState.Image = global::Project.Properties.Resources.ProgressValue;
			this.progressState.Location = new System.Drawing.Point(75, 458);
			this.progressState.Name = "progressState";
			this.progressState.Size = new System.Drawing.Size(275, 18);
			this.progressState.TabIndex = 34;
			// 
			// progressBar
			// 
			this.progressBar.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(163)))), ((int)(((byte)(149)))), ((int)(((byte)(103)))));
			this.progressBar.Image = global::Project.Properties.Resources.ProgressBackground;
			this.progressBar.Location = new System.Drawing.Point(74, 457);
			this.progressBar.Name = "progressBar";
			this.progressBar.Size = new System.Drawing.Size(552, 20);
			this.progressBar.TabIndex = 33;
			// 
			// formMain
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
			this.BackColor = System.Drawing.SystemColors.Window;
			this.ClientSize = new System.Drawing.Size(657, 496);
			this.Controls.Add(this.progressState);
			this.Controls.Add(this.progressBar);
			this.Controls.Add(this.BorderLeft);
			this.Controls.Add(this.line2);
			this.Controls.Add(this.line1);
			this.Controls.Add(this.labelTimeRemaining);
			this.Controls.Add(this.labelTimeRemainingText);
			this.Controls.Add(this.labelProgress);
			this.Controls.Add(this.labelInfo);
			this.Controls.Add(this.labelTitle);
			this.Controls.Add(this.buttonCancel);
			this.Controls.Add(this.buttonBack);
			this.Controls.Add(this.buttonNext);
			this.Controls.Add(this.BorderBottom);
			this.Font = new System.Drawing.Font("Corbel", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
			this.MaximizeBox = false;
			this.Name = "formMain";
			this.Text = "Norsatra optimizer";
			this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.formMain_Unload);
			this.Load += new System.EventHandler(this.formMain_Load);
			this.ResumeLayout(false);
			this.PerformLayout();

		}
		#endregion
	}
}
