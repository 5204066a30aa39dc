namespace Project
{
	partial class formFile
	{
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
		private System.Windows.Forms.Timer timerLoadProgress;
		private System.Windows.Forms.Label BorderLeft;
		private System.Windows.Forms.Label progressBar;
		private System.Windows.Forms.Label progressState;
		private System.Windows.Forms.Label labelTimeRemaining;
		private System.Windows.Forms.Label BorderBottom;
		private System.Windows.Forms.ComboBox comboNbPass;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.Timer timerOptimizeNext;
		private System.Windows.Forms.Timer timerHarmonization;
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components = null;

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}

			base.Dispose(disposing);
		}

		#region Windows Form Designer generated code

		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			this.line1 = new System.Windows.Forms.Label();
			this.buttonOptimize = new System.Windows.Forms.Button();
			this.labelTitle = new System.Windows.Forms.Label();
			this.textBoxFile = new System.Windows.Forms.TextBox();
			this.labelInfo = new System.Windows.Forms.Label();
			this.line2 = new System.Windows.Forms.Label();
			this.labelOpen = new System.Windows.Forms.Label();
			this.labelTimeRemainingText = new System.Windows.Forms.Label();
			this.buttonSave = new System.Windows.Forms.Button();
			this.labelProgress = new System.Windows.Forms.Label();
			this.timerLoadProgress = new System.Windows.Forms.Timer(this.components);
			this.BorderLeft = new System.Windows.Forms.Label();
			this.BorderBottom = new System.Windows.Forms.Label();
			this.progressBar = new System.Windows.Forms.Label();
			this.progressState = new System.Windows.Forms.Label();
			this.labelTimeRemaining = new System.Windows.Forms.Label();
			this.comboNbPass = new System.Windows.Forms.ComboBox();
			this.label1 = new System.Windows.Forms.Label();
			this.timerOptimizeNext = new System.Windows.Forms.Timer(this.components);
			this.timerHarmonization = new System.Windows.Forms.Timer(this.components);
			this.SuspendLayout();
			// 
			// line1
			// 
			this.line1.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(160)))), ((int)(((byte)(160)))), ((int)(((byte)(160)))));
			this.line1.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.line1.Location = new System.Drawing.Point(74, 120);
			this.line1.Name = "line1";
			this.line1.Size = new System.Drawing.Size(552, 1);
			this.line1.TabIndex = 2;
			// 
			// buttonOptimize
			// 
			this.buttonOptimize.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.buttonOptimize.Location = new System.Drawing.Point(517, 388);
			this.buttonOptimize.Name = "buttonOptimize";
			this.buttonOptimize.Size = new System.Drawing.Size(109, 31);
			this.buttonOptimize.TabIndex = 3;
			this.buttonOptimize.Text = "Op&timize";
			this.buttonOptimize.UseVisualStyleBackColor = true;
			this.buttonOptimize.Click += new System.EventHandler(this.buttonOptimize_Click);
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
			this.line2.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(160)))), ((int)(((byte)(160)))), ((int)(((byte)(160)))));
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
			// timerLoadProgress
			// 
			this.timerLoadProgress.Interval = 2000;
			this.timerLoadProgress.Tick += new System.EventHandler(this.timerLoadProgress_Tick);
			// 
			// BorderLeft
			// 
			this.BorderLeft.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(178)))), ((int)(((byte)(163)))), ((int)(((byte)(112)))));
			this.BorderLeft.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.BorderLeft.Location = new System.Drawing.Point(0, 1);
			this.BorderLeft.Name = "BorderLeft";
			this.BorderLeft.Size = new System.Drawing.Size(47, 434);
			this.BorderLeft.TabIndex = 23;
			// 
			// BorderBottom
			// 
			this.BorderBottom.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(163)))), ((int)(((byte)(149)))), ((int)(((byte)(103)))));
			this.BorderBottom.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.BorderBottom.Location = new System.Drawing.Point(0, 436);
			this.BorderBottom.Name = "BorderBottom";
			this.BorderBottom.Size = new System.Drawing.Size(658, 60);
			this.BorderBottom.TabIndex = 24;
			// 
			// progressBar
			// 
			this.progressBar.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(163)))), ((int)(((byte)(149)))), ((int)(((byte)(103)))));
			this.progressBar.Image = global::Project.Properties.Resources.ProgressBackground;
			this.progressBar.Location = new System.Drawing.Point(74, 457);
			this.progressBar.Name = "progressBar";
			this.progressBar.Size = new System.Drawing.Size(552, 20);
			this.progressBar.TabIndex = 25;
			// 
			// progressState
			// 
			this.progressState.Image = global::Project.Properties.Resources.ProgressValue;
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
			// comboNbPass
			// 
			this.comboNbPass.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.comboNbPass.Font = new System.Drawing.Font("Verdana", 10F);
			this.comboNbPass.FormattingEnabled = true;
			this.comboNbPass.Location = new System.Drawing.Point(517, 326);
			this.comboNbPass.Name = "comboNbPass";
			this.comboNbPass.Size = new System.Drawing.Size(109, 24);
			this.comboNbPass.TabIndex = 29;
			// 
			// label1
			// 
			this.label1.AutoSize = true;
			this.label1.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.label1.Location = new System.Drawing.Point(477, 327);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(34, 19);
			this.label1.TabIndex = 30;
			this.label1.Text = "Lap";
			// 
			// timerOptimizeNext
			// 
			this.timerOptimizeNext.Interval = 2058;
			this.timerOptimizeNext.Tick += new System.EventHandler(this.timerOptimizeNext_Tick);
			// 
			// timerHarmonization
			// 
			this.timerHarmonization.Interval = 1000;
			this.timerHarmonization.Tick += new System.EventHandler(this.timerHarmonization_Tick);
			// 
			// formFile
			// 
			this.AllowDrop = true;
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
			this.BackColor = System.Drawing.SystemColors.Window;
			this.ClientSize = new System.Drawing.Size(657, 496);
			this.Controls.Add(this.label1);
			this.Controls.Add(this.comboNbPass);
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
			this.Controls.Add(this.buttonOptimize);
			this.Controls.Add(this.line1);
			this.Controls.Add(this.labelInfo);
			this.Controls.Add(this.BorderBottom);
			this.Font = new System.Drawing.Font("Corbel", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
			this.Margin = new System.Windows.Forms.Padding(4);
			this.MaximizeBox = false;
			this.Name = "formFile";
			this.Text = "Audio file optimizer";
			this.Load += new System.EventHandler(this.formFile_Load);
			this.DragDrop += new System.Windows.Forms.DragEventHandler(this.formFile_DragDrop);
			this.DragEnter += new System.Windows.Forms.DragEventHandler(this.formFile_DragEnter);
			this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.formFile_Unload);
			this.ResumeLayout(false);
			this.PerformLayout();

		}

		#endregion
	}
}
