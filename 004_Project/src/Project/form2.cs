/*
 * Drives a one-window workflow that picks an audio file, hands it to the Harmo class, shows a
 * timed countdown and saves the result under an incremented name. The path comes from the Open
 * dialog, from drag and drop or from typing. The Optimize click loads it through Harmo.LoadFile
 * unless the last finished result is still held, then starts Harmo.Harmonize and a one-second
 * timer. That timer polls Harmo.JobInProgress, updates the countdown and the custom progress bar,
 * and on completion enables Save and marks the result as unsaved. Static fields carry this state
 * between handlers, and closing the form asks before aborting a running job or dropping an unsaved
 * result.
 */
using System;
using System.IO;
using System.Text;
using System.Drawing;
using System.Windows.Forms;
using System.Threading;
using Project.Properties;
using Project;
using Microsoft.Win32;

namespace Project
{
    public class form2 : System.Windows.Forms.Form
    {

        // --------------------------------
        private static bool uFileToSave = false;
        /// <summary>
        /// Set when an optimization finishes and cleared by any edit of the path box. While it is
        /// set, the next Optimize click reuses what Harmo already holds instead of reloading from
        /// disk, and retargets the name to the next ' - Optimized N' form.
        /// </summary>
        private static bool uFileAlreadyInMemory = false;
        private static string uLastOpenDirectory;
        private static string uLastSavedDirectory;
        /// <summary>
        /// Seeds the proposed save name. The Open dialog sets it to the file name only, Optimize
        /// sets it to the full path of a freshly loaded file, and each re-optimization replaces it
        /// with the incremented full name.
        /// </summary>
        private static string uFileOptimized;
        /// <summary>
        /// uTotalTime is the countdown length in seconds and uTickStart the Environment.TickCount
        /// in milliseconds when the job started; the progress timer derives both the remaining time
        /// and the bar from them.
        /// </summary>
        private static int uTotalTime = 0;
        private static int uTickStart = 0;
        private static string uTimeRemaining = string.Empty;
        // --------------------------------

        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.Label line1;
        private System.Windows.Forms.Button buttonHarmonize;
        private System.Windows.Forms.Label labelTitle;
        private System.Windows.Forms.TextBox textBoxFile;
        private System.Windows.Forms.Label labelInfo;
        private System.Windows.Forms.Label line2;
        private System.Windows.Forms.Label labelOpen;
        private System.Windows.Forms.Label labelTimeRemainingText;
        private System.Windows.Forms.Button buttonSave;
        private System.Windows.Forms.Label labelProgress;
        private System.Windows.Forms.Timer timerProgressBar;
        private System.Windows.Forms.Timer timerLoadProgress;
        private System.Windows.Forms.Label BorderLeft;
        private System.Windows.Forms.Label progressBar;
        private System.Windows.Forms.Label progressState;
        private System.Windows.Forms.Label labelTimeRemaining;
        private System.Windows.Forms.Label BorderBottom;

        /// <summary>
        /// Write-only percentage that sets the width of the filled overlay, scaling 0..100 onto
        /// 0..550 pixels and clamping anything outside; for example 50 gives 275 and 130 gives 550.
        /// </summary>
        private int ProgressValue
        {
            set
            {
                int i = (value * 550) / 100;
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

        public form2()
        {
            InitializeComponent();
        }

        private void form2_Load(System.Object sender, System.EventArgs e)
        {

            this.Icon = Resources.IconApplication;
            this.Text = "Audio file optimizer v" + this.ProductVersion;

            // The designer sets Corbel. When the form's font came out under another name, Verdana
            // is used instead for the form, the title and the Open link.
            if (this.Font.Name != "Corbel")
            {
                // Windows XP or lower.
                string FontName = "Verdana";
                this.Font = new Font(FontName, 10f);
                this.labelTitle.Font = new System.Drawing.Font(FontName, 20f);
                this.labelOpen.Font = new System.Drawing.Font(FontName, 10f, FontStyle.Bold);
            }

            UserConfig.ReadRegistry();

            this.BorderLeft.BackColor = UserConfig.GetSkinColor(SkinColor.MenuBackground);
            this.BorderBottom.BackColor = UserConfig.GetSkinColor(SkinColor.BoxColor);

            // Start in the idle state: no countdown, nothing to save and no progress bar until an
            // optimization begins.
            labelTimeRemainingText.Visible = false;
            labelTimeRemaining.Visible = false;
            buttonSave.Enabled = false;
            progressBar.Visible = false;
            progressState.Visible = false;

            labelTitle.Text = "File to optimize";
            labelInfo.Text = GetInfo(1);

            // Background erasing is folded into WM_PAINT, which reduces flicker when labels are
            // repainted during the countdown.
            SetStyle(ControlStyles.AllPaintingInWmPaint, true);

        }

        /// <summary>
        /// Builds the labelInfo text for one stage: 1 idle instructions, 2 running, 3 saving with
        /// the proposed output name, 4 finished, 5 save error. Any other index yields an empty
        /// string.
        /// </summary>
        private string GetInfo(int index)
        {

            StringBuilder builder1 = new StringBuilder(256);

            switch (index)
            {
                case 1:

                    // Info 1.
                    builder1.Append("The utility optimize audio file for better sound rendering.");
                    builder1.Append(System.Environment.NewLine);
                    builder1.Append(System.Environment.NewLine);
                    builder1.Append("Drag and drop, or open file to optimize. ");
                    builder1.Append("An optimization needs 2 minutes and can be aborted at any time. Close the Norsatra Audio Player during the operation.");
                    builder1.Append(System.Environment.NewLine);
                    builder1.Append(System.Environment.NewLine);
                    builder1.Append("Optimization is sensitive to electromagnetic environment. During the operation, switch off all noisy equipment around your computer and close unnecessary applications.");
                    builder1.Append(System.Environment.NewLine);
                    builder1.Append(System.Environment.NewLine);
                    builder1.Append("You can optimize a file already optimized.");
                    break;

                case 2:

                    // Info 2.
                    builder1.Append("Performing optimization....");
                    builder1.Append(System.Environment.NewLine);
                    builder1.Append(System.Environment.NewLine);
                    builder1.Append("An optimization needs 2 minutes. Close the Norsatra Audio Player during the operation.");
                    builder1.Append(System.Environment.NewLine);
                    builder1.Append(System.Environment.NewLine);
                    builder1.Append("Optimization is sensitive to electromagnetic environment. During the operation, switch off all noisy equipment around your computer and close unnecessary applications.");
                    break;

                case 3:

                    // Info 3.
                    builder1.Append("Saving file:");
                    builder1.Append(System.Environment.NewLine);
                    // Shows the name derived from uFileOptimized, not the path chosen in the save
                    // dialog.
                    builder1.Append(this.CreateNewFileName(uFileOptimized));
                    break;

                case 4:

                    // Info 4.
                    builder1.Append("Optimization done.");
                    builder1.Append(System.Environment.NewLine);
                    builder1.Append(System.Environment.NewLine);
                    builder1.Append("Save the optimized file.");
                    break;

                case 5:

                    // Info 5.
                    builder1.Append("Error during save operation, try again.");
                    break;

            }

            return builder1.ToString();

        }

        /// <summary>
        /// Runs on FormClosing. A running job takes precedence: Cancel keeps the form open, while
        /// OK asks Harmo to stop and lets the close proceed without the unsaved-result prompt.
        /// Otherwise, when a finished result has not been saved, Cancel keeps the form open.
        /// </summary>
        private void form2_Unload(System.Object sender, System.Windows.Forms.FormClosingEventArgs e)
        {

            DialogResult result1;

            if (Harmo.JobInProgress)
            {
                result1 = MessageBox.Show(
                    "Do yo want to abort optimization?",
                    this.Text,
                    MessageBoxButtons.OKCancel,
                    MessageBoxIcon.Exclamation
                    );
                if (result1 == DialogResult.Cancel)
                {
                    e.Cancel = true;
                    return;
                }
                if (result1 == DialogResult.OK)
                {
                    // Halte prioritaire.
                    Harmo.QueryStop = true;
                    return;
                }
            }

            if (uFileToSave)
            {
                result1 = MessageBox.Show(
                    "Do yo want to quit without saving optimized file?",
                    this.Text,
                    MessageBoxButtons.OKCancel,
                    MessageBoxIcon.Exclamation
                    );
                if (result1 == DialogResult.Cancel)
                {
                    e.Cancel = true;
                }
            }

        }

        /// <summary>
        /// AllowDrop on the form enables these events. Only file lists are accepted, and they are
        /// shown as a copy.
        /// </summary>
        private void form2_DragEnter(System.Object sender, System.Windows.Forms.DragEventArgs e)
        {
            // User draging a file over object.
            if (e.Data.GetDataPresent(DataFormats.FileDrop) == true)
            {
                e.Effect = DragDropEffects.Copy;
            }
            else
            {
                // Cannot accept object.
                e.Effect = DragDropEffects.None;
            }
        }

        private void form2_DragDrop(System.Object sender, System.Windows.Forms.DragEventArgs e)
        {

            // Only the first dropped path is used. Setting the text fires TextChanged, which marks
            // the file as not yet loaded, and the caret moves to the end so the file name stays
            // visible.
            string[] FileNames1 = (string[])e.Data.GetData(DataFormats.FileDrop, false);
            this.textBoxFile.Text = FileNames1[0];
            this.textBoxFile.SelectionStart = textBoxFile.TextLength;

        }

        private void labelOpen_Click(object sender, System.EventArgs e)
        {

            OpenFileDialog Dialog1 = new OpenFileDialog();

            Dialog1.Filter = "Audio files (*.wav, flac, mp3...)|*.wav;*.flac;*.mp3;*.dsf;*.dff|Wave (*.wav)|*.wav|Flac (*.flac)|*.flac|Mp3 (*.mp3)|*.mp3|DSF (*.dsf)|*.dsf|DFF (*.dff)|*.dff|Show all files (*.*)|*.*";
            Dialog1.InitialDirectory = uLastOpenDirectory;

            if (Dialog1.ShowDialog() == DialogResult.Cancel)
            {
                return;
            }

            // The chosen path is normalized and its directory kept for the next dialog.
            // uFileOptimized gets only the file name here; the Optimize click replaces it with the
            // full path.
            string FileName1 = Dialog1.FileName;
            FileName1 = Path.GetFullPath(FileName1);
            uFileOptimized = Path.GetFileName(FileName1);
            // Conserver le chemin.
            uLastOpenDirectory = Path.GetDirectoryName(FileName1);

            textBoxFile.Text = FileName1;
            textBoxFile.SelectionStart = textBoxFile.TextLength;

        }

        private void textBoxFile_TextChanged(System.Object sender, System.EventArgs e)
        {
            // Any change of path, including one made by code, forces the next Optimize click to
            // reload from disk.
            uFileAlreadyInMemory = false;
        }

        /// <summary>
        /// Starts an optimization, and does nothing when the path box is empty. Either branch
        /// disables the path box, the Open link and the Optimize button; the progress timer
        /// re-enables Optimize when the job ends.
        /// </summary>
        private void buttonHarmonize_Click(System.Object sender, System.EventArgs e)
        {

            if (this.textBoxFile.Text == string.Empty)
            {
                return;
            }

            ProgressValue = 0;
            progressBar.Visible = true;
            progressState.Visible = true;
            buttonSave.Enabled = false;

            string FileName1 = string.Empty;

            if (uFileAlreadyInMemory)
            {
                // Fichier déjà chargé.
                Color Couleur1 = textBoxFile.BackColor;
                Color Couleur2 = textBoxFile.ForeColor;
                textBoxFile.Enabled = true;
                textBoxFile.ForeColor = SystemColors.HighlightText;
                textBoxFile.BackColor = SystemColors.Highlight;
                uFileOptimized = CreateNewFullName(uFileOptimized);
                textBoxFile.Text = uFileOptimized;
                // Assigning Text above fired TextChanged and cleared the flag, so it is set again
                // here.
                uFileAlreadyInMemory = true;
                textBoxFile.SelectionStart = textBoxFile.TextLength;
                // DoEvents lets the highlight paint before the 424 ms pause blocks the UI thread;
                // the second DoEvents repaints the restored colors.
                Application.DoEvents();
                Thread.Sleep(424);
                textBoxFile.BackColor = Couleur1;
                textBoxFile.ForeColor = Couleur2;
                Application.DoEvents();
                labelOpen.Enabled = false;
                textBoxFile.Enabled = false;
                buttonHarmonize.Enabled = false;
            }
            else
            {
                // First run for this path: the box text is resolved to a full path and checked,
                // and a missing file aborts with a message before anything is loaded.
                System.Windows.Forms.Cursor.Current = Cursors.WaitCursor;
                labelProgress.Text = "Loading file...";
                Application.DoEvents();
                FileName1 = textBoxFile.Text;
                FileName1 = Path.GetFullPath(FileName1);
                if (!File.Exists(FileName1))
                {
                    MessageBox.Show(
                        "The file can't be found!",
                        this.Text,
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Exclamation
                    );
                    return;
                }
                // The directories are filled only while still unset, so a typed or dropped path
                // seeds both dialogs and the save dialog opens where the source lives.
                if (uLastOpenDirectory == null)
                {
                    uLastOpenDirectory = Path.GetDirectoryName(FileName1);
                }
                if (uLastSavedDirectory == null)
                {
                    uLastSavedDirectory = uLastOpenDirectory;
                }
                labelOpen.Enabled = false;
                textBoxFile.Enabled = false;
                buttonHarmonize.Enabled = false;
                uFileOptimized = FileName1;
                Harmo.LoadFile(FileName1);
            }

            // Both branches start the job and a fixed two-minute countdown, 120 seconds measured
            // from this TickCount.
            Harmo.Harmonize(24);
            uTickStart = System.Environment.TickCount;
            uTotalTime = 120;
            labelTimeRemaining.Text = "2:00";

            labelTitle.Text = "Optimizing file";
            labelInfo.Text = GetInfo(2);
            labelProgress.Text = "Optimization in progress...";
            labelTimeRemainingText.Visible = true;
            labelTimeRemaining.Visible = true;
            System.Windows.Forms.Cursor.Current = Cursors.Default;

            // 1 rather than 0 so the bar shows some fill at once; the one-second timer takes over
            // from here.
            ProgressValue = 1;
            timerProgressBar.Enabled = true;

        }

        /// <summary>
        /// Saves under a name the user confirms. The proposal comes from CreateNewFileName, so
        /// 'song.wav' is offered as 'song - Optimized 1x.wav' in the last save directory.
        /// Cancelling the dialog changes nothing.
        /// </summary>
        private void buttonSave_Click(object sender, System.EventArgs e)
        {

            string strFichier = CreateNewFileName(uFileOptimized);
            SaveFileDialog Dialog1 = new SaveFileDialog();
            Dialog1.Filter = "Show all files (*.*)|*.*";
            Dialog1.FileName = strFichier;
            Dialog1.OverwritePrompt = true;
            Dialog1.CheckPathExists = true;
            Dialog1.InitialDirectory = uLastSavedDirectory;
            if (Dialog1.ShowDialog() == DialogResult.Cancel)
            {
                return;
            }
            ProgressValue = 0;
            labelInfo.Text = GetInfo(3);
            labelTimeRemaining.Text = string.Empty;
            labelTimeRemainingText.Visible = false;
            Application.UseWaitCursor = true;
            labelProgress.Text = "Saving file...";
            buttonSave.Enabled = false;
            // The load-progress timer polls Harmo.ProgressValue into the bar during the save, and
            // DoEvents paints the new labels before SaveFile is called.
            EnableLoadProgress();
            Application.DoEvents();
            string FileName1 = Path.GetFullPath(Dialog1.FileName);
            uLastSavedDirectory = Path.GetDirectoryName(FileName1);
            int RetourErreur1 = Harmo.SaveFile(FileName1);
            DisableLoadProgress();
            // A return of 0 is treated as failure: Harmo's error text is shown and Save stays
            // enabled for another try. uFileToSave keeps its value, so closing still warns.
            if (RetourErreur1 == 0)
            {
                MessageBox.Show(
                    Harmo.LastErrorDescription,
                    this.Text,
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Exclamation
                    );
                ProgressValue = 0;
                labelInfo.Text = GetInfo(5);
                labelProgress.Text = "Optimization ended.";
                buttonSave.Enabled = true;
                Application.UseWaitCursor = false;
                return;
            }
            // On success the result counts as saved and the form returns to its idle texts with
            // input re-enabled. uFileAlreadyInMemory stays set, so Optimize would re-optimize the
            // held data under the next numbered name.
            Application.UseWaitCursor = false;
            uFileToSave = false;
            labelTitle.Text = "File to optimize";
            labelInfo.Text = GetInfo(1);
            labelProgress.Text = "Ready to start another optimization.";
            buttonHarmonize.Enabled = true;
            labelOpen.Enabled = true;
            textBoxFile.Enabled = true;
        }

        /// <summary>
        /// Fires every 1000 ms while a job runs. Once Harmo reports no job in progress, the timer
        /// stops and the bar fills. Save and Optimize are enabled, and the result is marked unsaved
        /// and held in memory.
        /// </summary>
        private void timerProgressBar_Tick(object sender, System.EventArgs e)
        {
            if (!Harmo.JobInProgress)
            {
                timerProgressBar.Enabled = false;
                ProgressValue = 100;
                labelTimeRemaining.Text = "0:00";
                labelTitle.Text = "Optimization done";
                labelInfo.Text = GetInfo(4);
                labelProgress.Text = "Optimization ended.";
                buttonSave.Enabled = true;
                buttonHarmonize.Enabled = true;
                uFileToSave = true;
                uFileAlreadyInMemory = true;
                return;
            }

            int Delta1 = 0;
            int Seconde = 0;
            int Minute = 0;

            // Delta1 becomes the seconds left. For 45,500 ms elapsed it is 45, then 120 - 45 = 75,
            // shown as 1:15 after the loop moves 60 seconds into minutes and the seconds are
            // padded to two digits.
            Delta1 = System.Environment.TickCount - uTickStart;
            Delta1 /= 1000;
            Delta1 = uTotalTime - Delta1;
            // Past the two minutes the text shows '?:??' while the job is still running.
            if (Delta1 < 0)
            {
                uTimeRemaining = "?:??";
            }
            else
            {
                Seconde = Delta1;
                while (Seconde > 59)
                {
                    Minute += 1;
                    Seconde -= 60;
                }
                string strSeconde = Seconde.ToString();
                if (strSeconde.Length < 2)
                {
                    strSeconde = "0" + strSeconde;
                }
                uTimeRemaining = Minute.ToString() + ":" + strSeconde;
            }

            // Percent elapsed from the same Delta1: 75 seconds left gives (120 - 75) * 100 / 120 =
            // 37. Zero or below becomes 1 so the bar is never empty while running. Above 100,
            // reached once Delta1 is negative, the value is mirrored around 100: 150 seconds
            // elapsed gives 125, then 75, and the bar moves back down.
            int TempValue1 = 0;
            TempValue1 = uTotalTime - Delta1;
            TempValue1 = (TempValue1 * 100) / uTotalTime;
            if (TempValue1 < 0)
            {
                TempValue1 = 1;
            }
            if (TempValue1 == 0)
            {
                TempValue1 = 1;
            }
            if (TempValue1 > 100)
            {
                TempValue1 = 100 - TempValue1 + 100;
            }
            labelTimeRemaining.Text = uTimeRemaining;
            ProgressValue = TempValue1;

        }

        /// <summary>
        /// The first poll comes after 1320 ms; each tick then switches to a shorter interval.
        /// </summary>
        private void EnableLoadProgress()
        {
            ProgressValue = 0;
            timerLoadProgress.Interval = 2 * 660; // 1320ms.
            timerLoadProgress.Enabled = true;
        }

        private void DisableLoadProgress()
        {
            timerLoadProgress.Enabled = false;
            ProgressValue = 0;
        }

        /// <summary>
        /// Stopping and restarting the timer applies the 680 ms interval. The value from Harmo goes
        /// through ProgressValue's clamp, so out-of-range values only pin the bar at empty or full.
        /// </summary>
        private void timerLoadProgress_Tick(object sender, System.EventArgs e)
        {
            timerLoadProgress.Enabled = false;
            ProgressValue = Harmo.ProgressValue;
            timerLoadProgress.Interval = 680;
            timerLoadProgress.Enabled = true;
        }

        /// <summary>
        /// Keeps the directory and swaps the file name for the next numbered one: 'C:\Music\a -
        /// Optimized 1x.wav' becomes 'C:\Music\a - Optimized 2x.wav'.
        /// </summary>
        private string CreateNewFullName(string FileName)
        {
            string FilePath1 = Path.GetDirectoryName(FileName);
            string TempFileName = CreateNewFileName(FileName);
            return FilePath1 + @"\" + TempFileName;
        }

        /// <summary>
        /// Produces the next optimized name from a path or a plain name. Without the ' - Optimized
        /// ' marker, ' - Optimized 1x' is appended before the extension, so 'song.flac' gives 'song
        /// - Optimized 1x.flac'.
        /// </summary>
        private string CreateNewFileName(string FileName)
        {

            string TempFilename = Path.GetFileNameWithoutExtension(FileName);
            string Ext1 = Path.GetExtension(FileName);
            string NewFilename1 = string.Empty;

            if (TempFilename.Contains(" - Optimized "))
            {
                // The last marker is used, and 13 skips its length. The digits after it are
                // collected and incremented, and whatever follows them is kept, so 'song -
                // Optimized 3x' gives 'song - Optimized 4x'. With no digits the leading '0' makes
                // the count 1, so 'song - Optimized x' gives 'song - Optimized 1x'.
                int Position1 = TempFilename.LastIndexOf(" - Optimized ");
                string TempString1 = TempFilename.Substring(0, Position1);

                string TempString2 = string.Empty;
                int Total1 = 0;
                int i = 0;
                char char1 = '\0';
                string TempString3 = "0";
                i = Position1 + 13;
                while (i < TempFilename.Length && char.IsDigit(TempFilename, i))
                {
                    char1 = TempFilename[i];
                    TempString3 += char1.ToString();
                    i += 1;
                }
                TempString2 = TempFilename.Substring(i);

                Total1 = int.Parse(TempString3);
                Total1 += 1;

                NewFilename1 = TempString1 + " - Optimized " + Total1.ToString() + TempString2 + Ext1;
            }
            else
            {
                NewFilename1 = TempFilename + " - Optimized 1x" + Ext1;
            }

            return NewFilename1;
        }

        /// <summary>
        /// components owns the two timers, so disposing it stops and frees them along with the
        /// form.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer layout. Beyond placement, it enables AllowDrop and wires the Load, FormClosing,
        /// DragEnter and DragDrop handlers and the two timers: 1000 ms for the countdown, and 2000
        /// ms for load progress until EnableLoadProgress resets the interval. progressState sits
        /// one pixel inside progressBar, whose 552-pixel width leaves room for the 550-pixel
        /// maximum fill.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.line1 = new System.Windows.Forms.Label();
            this.buttonHarmonize = new System.Windows.Forms.Button();
            this.labelTitle = new System.Windows.Forms.Label();
            this.textBoxFile = new System.Windows.Forms.TextBox();
            this.labelInfo = new System.Windows.Forms.Label();
            this.line2 = new System.Windows.Forms.Label();
            this.labelOpen = new System.Windows.Forms.Label();
            this.labelTimeRemainingText = new System.Windows.Forms.Label();
            this.buttonSave = new System.Windows.Forms.Button();
            this.labelProgress = new System.Windows.Forms.Label();
            this.timerProgressBar = new System.Windows.Forms.Timer(this.components);
            this.timerLoadProgress = new System.Windows.Forms.Timer(this.components);
            this.BorderLeft = new System.Windows.Forms.Label();
            this.BorderBottom = new System.Windows.Forms.Label();
            this.progressBar = new System.Windows.Forms.Label();
            this.progressState = new System.Windows.Forms.Label();
            this.labelTimeRemaining = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // line1
            // 
            this.line1.BackColor = System.Drawing.Color.FromArgb(160, 160, 160);
            this.line1.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.line1.Location = new System.Drawing.Point(74, 120);
            this.line1.Name = "line1";
            this.line1.Size = new System.Drawing.Size(552, 1);
            this.line1.TabIndex = 2;
            // 
            // buttonHarmonize
            // 
            this.buttonHarmonize.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.buttonHarmonize.Location = new System.Drawing.Point(517, 388);
            this.buttonHarmonize.Name = "buttonHarmonize";
            this.buttonHarmonize.Size = new System.Drawing.Size(109, 31);
            this.buttonHarmonize.TabIndex = 3;
            this.buttonHarmonize.Text = "Op&timize";
            this.buttonHarmonize.UseVisualStyleBackColor = true;
            this.buttonHarmonize.Click += new System.EventHandler(this.buttonHarmonize_Click);
            // 
            // labelTitle
            // 
            this.labelTitle.AutoSize = true;
            this.labelTitle.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.labelTitle.Font = new System.Drawing.Font("Corbel", 24F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelTitle.Location = new System.Drawing.Point(91, 20);
            this.labelTitle.Name = "labelTitle";
            this.labelTitle.Size = new System.Drawing.Size(219, 39);
            this.labelTitle.TabIndex = 4;
            this.labelTitle.Text = "File to optimize";
            // 
            // textBoxFile
            // 
            this.textBoxFile.BackColor = System.Drawing.Color.White;
            this.textBoxFile.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.textBoxFile.Location = new System.Drawing.Point(74, 90);
            this.textBoxFile.Name = "textBoxFile";
            this.textBoxFile.Size = new System.Drawing.Size(552, 20);
            this.textBoxFile.TabIndex = 7;
            this.textBoxFile.TextChanged += new System.EventHandler(this.textBoxFile_TextChanged);
            // 
            // labelInfo
            // 
            this.labelInfo.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.labelInfo.Location = new System.Drawing.Point(94, 137);
            this.labelInfo.Name = "labelInfo";
            this.labelInfo.Size = new System.Drawing.Size(519, 210);
            this.labelInfo.TabIndex = 11;
            // 
            // line2
            // 
            this.line2.BackColor = System.Drawing.Color.FromArgb(160, 160, 160);
            this.line2.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.line2.Location = new System.Drawing.Point(74, 361);
            this.line2.Name = "line2";
            this.line2.Size = new System.Drawing.Size(552, 1);
            this.line2.TabIndex = 12;
            // 
            // labelOpen
            // 
            this.labelOpen.AutoSize = true;
            this.labelOpen.Cursor = System.Windows.Forms.Cursors.Hand;
            this.labelOpen.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.labelOpen.Font = new System.Drawing.Font("Corbel", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelOpen.ForeColor = System.Drawing.SystemColors.HotTrack;
            this.labelOpen.Location = new System.Drawing.Point(94, 62);
            this.labelOpen.Name = "labelOpen";
            this.labelOpen.Size = new System.Drawing.Size(62, 19);
            this.labelOpen.TabIndex = 13;
            this.labelOpen.Text = "Open...";
            this.labelOpen.Click += new System.EventHandler(this.labelOpen_Click);
            // 
            // labelTimeRemainingText
            // 
            this.labelTimeRemainingText.AutoSize = true;
            this.labelTimeRemainingText.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.labelTimeRemainingText.Location = new System.Drawing.Point(78, 407);
            this.labelTimeRemainingText.Name = "labelTimeRemainingText";
            this.labelTimeRemainingText.Size = new System.Drawing.Size(113, 19);
            this.labelTimeRemainingText.TabIndex = 15;
            this.labelTimeRemainingText.Text = "Time remaining";
            // 
            // buttonSave
            // 
            this.buttonSave.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.buttonSave.Location = new System.Drawing.Point(402, 388);
            this.buttonSave.Name = "buttonSave";
            this.buttonSave.Size = new System.Drawing.Size(109, 31);
            this.buttonSave.TabIndex = 17;
            this.buttonSave.Text = "&Save";
            this.buttonSave.UseVisualStyleBackColor = true;
            this.buttonSave.Click += new System.EventHandler(this.buttonSave_Click);
            // 
            // labelProgress
            // 
            this.labelProgress.AutoSize = true;
            this.labelProgress.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.labelProgress.Location = new System.Drawing.Point(77, 384);
            this.labelProgress.Name = "labelProgress";
            this.labelProgress.Size = new System.Drawing.Size(154, 19);
            this.labelProgress.TabIndex = 18;
            this.labelProgress.Text = "Optimization paused.";
            // 
            // timerProgressBar
            // 
            this.timerProgressBar.Interval = 1000;
            this.timerProgressBar.Tick += new System.EventHandler(this.timerProgressBar_Tick);
            // 
            // timerLoadProgress
            // 
            this.timerLoadProgress.Interval = 2000;
            this.timerLoadProgress.Tick += new System.EventHandler(this.timerLoadProgress_Tick);
            // 
            // BorderLeft
            // 
            this.BorderLeft.BackColor = System.Drawing.Color.FromArgb(178, 163, 112);
            this.BorderLeft.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.BorderLeft.Location = new System.Drawing.Point(0, 1);
            this.BorderLeft.Name = "BorderLeft";
            this.BorderLeft.Size = new System.Drawing.Size(47, 434);
            this.BorderLeft.TabIndex = 23;
            // 
            // BorderBottom
            // 
            this.BorderBottom.BackColor = System.Drawing.Color.FromArgb(163, 149, 103);
            this.BorderBottom.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.BorderBottom.Location = new System.Drawing.Point(0, 436);
            this.BorderBottom.Name = "BorderBottom";
            this.BorderBottom.Size = new System.Drawing.Size(658, 60);
            this.BorderBottom.TabIndex = 24;
            // 
            // progressBar
            // 
            this.progressBar.BackColor = System.Drawing.Color.FromArgb(163, 149, 103);
            this.progressBar.Image = Resources.ProgressBackground;
            this.progressBar.Location = new System.Drawing.Point(74, 457);
            this.progressBar.Name = "progressBar";
            this.progressBar.Size = new System.Drawing.Size(552, 20);
            this.progressBar.TabIndex = 25;
            // 
            // progressState
            // 
            this.progressState.Image = Resources.ProgressValue;
            this.progressState.Location = new System.Drawing.Point(75, 458);
            this.progressState.Name = "progressState";
            this.progressState.Size = new System.Drawing.Size(275, 18);
            this.progressState.TabIndex = 26;
            // 
            // labelTimeRemaining
            // 
            this.labelTimeRemaining.AutoSize = true;
            this.labelTimeRemaining.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F);
            this.labelTimeRemaining.Location = new System.Drawing.Point(190, 409);
            this.labelTimeRemaining.Name = "labelTimeRemaining";
            this.labelTimeRemaining.Size = new System.Drawing.Size(32, 16);
            this.labelTimeRemaining.TabIndex = 28;
            this.labelTimeRemaining.Text = "2:00";
            // 
            // form2
            // 
            this.AllowDrop = true;
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.BackColor = System.Drawing.SystemColors.Window;
            this.ClientSize = new System.Drawing.Size(657, 496);
            this.Controls.Add(this.labelTimeRemaining);
            this.Controls.Add(this.progressState);
            this.Controls.Add(this.progressBar);
            this.Controls.Add(this.BorderLeft);
            this.Controls.Add(this.textBoxFile);
            this.Controls.Add(this.labelOpen);
            this.Controls.Add(this.labelProgress);
            this.Controls.Add(this.buttonSave);
            this.Controls.Add(this.labelTimeRemainingText);
            this.Controls.Add(this.line2);
            this.Controls.Add(this.labelTitle);
            this.Controls.Add(this.buttonHarmonize);
            this.Controls.Add(this.line1);
            this.Controls.Add(this.labelInfo);
            this.Controls.Add(this.BorderBottom);
            this.Font = new System.Drawing.Font("Corbel", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Margin = new System.Windows.Forms.Padding(4);
            this.MaximizeBox = false;
            this.Name = "form2";
            this.Text = "Audio file optimizer";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.form2_Unload);
            this.Load += new System.EventHandler(this.form2_Load);
            this.DragDrop += new System.Windows.Forms.DragEventHandler(this.form2_DragDrop);
            this.DragEnter += new System.Windows.Forms.DragEventHandler(this.form2_DragEnter);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

    }

}
