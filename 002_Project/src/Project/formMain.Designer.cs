namespace Project
{
	partial class formMain
	{
		private System.ComponentModel.IContainer components = null;

		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null)) {
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			this.AboutLink = new System.Windows.Forms.Label();
			this.htmlLink = new System.Windows.Forms.Label();
			this.OptimizeFileLink = new System.Windows.Forms.Label();
			this.ConfigLink = new System.Windows.Forms.Label();
			this.txtArtist = new System.Windows.Forms.TextBox();
			this.txtTitle = new System.Windows.Forms.TextBox();
			this.txtAlbum = new System.Windows.Forms.TextBox();
			this.MyMusicLink = new System.Windows.Forms.Label();
			this.checkPlayNext = new System.Windows.Forms.CheckBox();
			this.txtAudio = new System.Windows.Forms.TextBox();
			this.timerNext = new System.Windows.Forms.Timer(this.components);
			this.txtTrack = new System.Windows.Forms.TextBox();
			this.txtComposer = new System.Windows.Forms.TextBox();
			this.statusInfo = new System.Windows.Forms.Label();
			this.pBoxCover = new System.Windows.Forms.PictureBox();
			this.txtFormat = new System.Windows.Forms.TextBox();
			this.timerRemoteControl = new System.Windows.Forms.Timer(this.components);
			this.progressLoadBar = new System.Windows.Forms.ProgressBar();
			this.timerLoadProgress = new System.Windows.Forms.Timer(this.components);
			this.txtDuration = new System.Windows.Forms.TextBox();
			this.labelMusic = new System.Windows.Forms.Label();
			this.labelAudio = new System.Windows.Forms.Label();
			this.labelTrack = new System.Windows.Forms.Label();
			this.labelArtist = new System.Windows.Forms.Label();
			this.labelTitle = new System.Windows.Forms.Label();
			this.labelAlbum = new System.Windows.Forms.Label();
			this.labelComposer = new System.Windows.Forms.Label();
			this.BorderTop = new System.Windows.Forms.Label();
			this.BorderLeft = new System.Windows.Forms.Label();
			this.mask4 = new System.Windows.Forms.Label();
			this.mask3 = new System.Windows.Forms.Label();
			this.mask2 = new System.Windows.Forms.Label();
			this.mask1 = new System.Windows.Forms.Label();
			this.checkRepeat = new System.Windows.Forms.CheckBox();
			this.checkPlayAlbum = new System.Windows.Forms.CheckBox();
			this.ctrlMinimize = new System.Windows.Forms.Label();
			this.ctrlClose = new System.Windows.Forms.Label();
			this.timerMoveWindow = new System.Windows.Forms.Timer(this.components);
			this.BorderTopB = new System.Windows.Forms.Label();
			this.labelInfo = new System.Windows.Forms.Label();
			this.mask6 = new System.Windows.Forms.Label();
			this.mask5 = new System.Windows.Forms.Label();
			this.mask12 = new System.Windows.Forms.Label();
			this.mask11 = new System.Windows.Forms.Label();
			this.mask10 = new System.Windows.Forms.Label();
			this.mask9 = new System.Windows.Forms.Label();
			this.mask8 = new System.Windows.Forms.Label();
			this.mask7 = new System.Windows.Forms.Label();
			this.ctrlPause = new System.Windows.Forms.Label();
			this.ctrlStop = new System.Windows.Forms.Label();
			this.ctrlPlay = new System.Windows.Forms.Label();
			this.ctrlAlbumPrevious = new System.Windows.Forms.Label();
			this.ctrlAlbumNext = new System.Windows.Forms.Label();
			this.ctrlPrevious = new System.Windows.Forms.Label();
			this.ctrlNext = new System.Windows.Forms.Label();
			this.ctrlTrack = new System.Windows.Forms.Label();
			this.ctrlAlbum = new System.Windows.Forms.Label();
			this.lblVersion = new System.Windows.Forms.Label();
			this.line1 = new System.Windows.Forms.TextBox();
			((System.ComponentModel.ISupportInitialize)(this.pBoxCover)).BeginInit();
			this.SuspendLayout();
			// 
			// AboutLink
			// 
			this.AboutLink.AutoSize = true;
			this.AboutLink.BackColor = System.Drawing.Color.FromArgb(178, 163, 112);
			this.AboutLink.Cursor = System.Windows.Forms.Cursors.Hand;
			this.AboutLink.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.AboutLink.Font = new System.Drawing.Font("Verdana", 8.25F);
			this.AboutLink.ForeColor = System.Drawing.SystemColors.ControlLightLight;
			this.AboutLink.Location = new System.Drawing.Point(39, 473);
			this.AboutLink.Name = "AboutLink";
			this.AboutLink.Size = new System.Drawing.Size(52, 13);
			this.AboutLink.TabIndex = 6;
			this.AboutLink.Text = "About...";
			this.AboutLink.Click += new System.EventHandler(this.lblAbout_Click);
			// 
			// htmlLink
			// 
			this.htmlLink.AutoSize = true;
			this.htmlLink.BackColor = System.Drawing.Color.FromArgb(178, 163, 112);
			this.htmlLink.Cursor = System.Windows.Forms.Cursors.Hand;
			this.htmlLink.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.htmlLink.Font = new System.Drawing.Font("Verdana", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.htmlLink.ForeColor = System.Drawing.SystemColors.ControlLightLight;
			this.htmlLink.Location = new System.Drawing.Point(39, 497);
			this.htmlLink.Name = "htmlLink";
			this.htmlLink.Size = new System.Drawing.Size(110, 13);
			this.htmlLink.TabIndex = 16;
			this.htmlLink.Text = "www.norsatra.example";
			this.htmlLink.Click += new System.EventHandler(this.htmlLink_Click);
			// 
			// OptimizeFileLink
			// 
			this.OptimizeFileLink.AutoSize = true;
			this.OptimizeFileLink.BackColor = System.Drawing.Color.FromArgb(178, 163, 112);
			this.OptimizeFileLink.Cursor = System.Windows.Forms.Cursors.Hand;
			this.OptimizeFileLink.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.OptimizeFileLink.Font = new System.Drawing.Font("Verdana", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.OptimizeFileLink.ForeColor = System.Drawing.SystemColors.ControlLightLight;
			this.OptimizeFileLink.Location = new System.Drawing.Point(39, 353);
			this.OptimizeFileLink.Name = "OptimizeFileLink";
			this.OptimizeFileLink.Size = new System.Drawing.Size(113, 13);
			this.OptimizeFileLink.TabIndex = 42;
			this.OptimizeFileLink.Tag = "";
			this.OptimizeFileLink.Text = "Optimize audio file";
			this.OptimizeFileLink.Click += new System.EventHandler(this.OptimizeFileLink_Click);
			// 
			// ConfigLink
			// 
			this.ConfigLink.AutoSize = true;
			this.ConfigLink.BackColor = System.Drawing.Color.FromArgb(178, 163, 112);
			this.ConfigLink.Cursor = System.Windows.Forms.Cursors.Hand;
			this.ConfigLink.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.ConfigLink.Font = new System.Drawing.Font("Verdana", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.ConfigLink.ForeColor = System.Drawing.SystemColors.ControlLightLight;
			this.ConfigLink.Location = new System.Drawing.Point(39, 377);
			this.ConfigLink.Name = "ConfigLink";
			this.ConfigLink.Size = new System.Drawing.Size(96, 13);
			this.ConfigLink.TabIndex = 47;
			this.ConfigLink.Text = "Configuration...";
			this.ConfigLink.Click += new System.EventHandler(this.ConfigLink_Click);
			// 
			// txtArtist
			// 
			this.txtArtist.BackColor = System.Drawing.Color.FromArgb(250, 245, 235);
			this.txtArtist.BorderStyle = System.Windows.Forms.BorderStyle.None;
			this.txtArtist.ForeColor = System.Drawing.Color.Black;
			this.txtArtist.Location = new System.Drawing.Point(311, 153);
			this.txtArtist.Name = "txtArtist";
			this.txtArtist.ReadOnly = true;
			this.txtArtist.Size = new System.Drawing.Size(380, 20);
			this.txtArtist.TabIndex = 10;
			// 
			// txtTitle
			// 
			this.txtTitle.BackColor = System.Drawing.Color.FromArgb(250, 245, 235);
			this.txtTitle.BorderStyle = System.Windows.Forms.BorderStyle.None;
			this.txtTitle.Font = new System.Drawing.Font("Corbel", 14.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.txtTitle.ForeColor = System.Drawing.Color.Black;
			this.txtTitle.Location = new System.Drawing.Point(311, 179);
			this.txtTitle.Name = "txtTitle";
			this.txtTitle.ReadOnly = true;
			this.txtTitle.Size = new System.Drawing.Size(380, 24);
			this.txtTitle.TabIndex = 12;
			// 
			// txtAlbum
			// 
			this.txtAlbum.BackColor = System.Drawing.Color.FromArgb(250, 245, 235);
			this.txtAlbum.BorderStyle = System.Windows.Forms.BorderStyle.None;
			this.txtAlbum.ForeColor = System.Drawing.Color.Black;
			this.txtAlbum.Location = new System.Drawing.Point(311, 217);
			this.txtAlbum.Name = "txtAlbum";
			this.txtAlbum.ReadOnly = true;
			this.txtAlbum.Size = new System.Drawing.Size(380, 20);
			this.txtAlbum.TabIndex = 14;
			// 
			// MyMusicLink
			// 
			this.MyMusicLink.AutoSize = true;
			this.MyMusicLink.BackColor = System.Drawing.Color.FromArgb(178, 163, 112);
			this.MyMusicLink.Cursor = System.Windows.Forms.Cursors.Hand;
			this.MyMusicLink.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.MyMusicLink.Font = new System.Drawing.Font("Verdana", 8.25F);
			this.MyMusicLink.ForeColor = System.Drawing.SystemColors.ControlLightLight;
			this.MyMusicLink.Location = new System.Drawing.Point(39, 329);
			this.MyMusicLink.Name = "MyMusicLink";
			this.MyMusicLink.Size = new System.Drawing.Size(111, 13);
			this.MyMusicLink.TabIndex = 15;
			this.MyMusicLink.Text = "Open music folder";
			this.MyMusicLink.MouseClick += new System.Windows.Forms.MouseEventHandler(this.MyMusicLink_MouseClick);
			// 
			// checkPlayNext
			// 
			this.checkPlayNext.BackColor = System.Drawing.Color.FromArgb(178, 163, 112);
			this.checkPlayNext.CheckAlign = System.Drawing.ContentAlignment.MiddleRight;
			this.checkPlayNext.Cursor = System.Windows.Forms.Cursors.Hand;
			this.checkPlayNext.Font = new System.Drawing.Font("Verdana", 8.25F);
			this.checkPlayNext.ForeColor = System.Drawing.SystemColors.ControlLightLight;
			this.checkPlayNext.ImageAlign = System.Drawing.ContentAlignment.TopLeft;
			this.checkPlayNext.Location = new System.Drawing.Point(55, 401);
			this.checkPlayNext.Name = "checkPlayNext";
			this.checkPlayNext.Size = new System.Drawing.Size(118, 19);
			this.checkPlayNext.TabIndex = 5;
			this.checkPlayNext.TabStop = false;
			this.checkPlayNext.Text = "play next track";
			this.checkPlayNext.TextAlign = System.Drawing.ContentAlignment.TopLeft;
			this.checkPlayNext.UseVisualStyleBackColor = false;
			this.checkPlayNext.CheckedChanged += new System.EventHandler(this.checkPlayNext_CheckedChanged);
			// 
			// txtAudio
			// 
			this.txtAudio.BackColor = System.Drawing.Color.FromArgb(250, 245, 235);
			this.txtAudio.BorderStyle = System.Windows.Forms.BorderStyle.None;
			this.txtAudio.ForeColor = System.Drawing.Color.Black;
			this.txtAudio.Location = new System.Drawing.Point(311, 296);
			this.txtAudio.Name = "txtAudio";
			this.txtAudio.ReadOnly = true;
			this.txtAudio.Size = new System.Drawing.Size(380, 20);
			this.txtAudio.TabIndex = 18;
			// 
			// timerNext
			// 
			this.timerNext.Interval = 5000;
			this.timerNext.Tick += new System.EventHandler(this.timerNext_Tick);
			// 
			// txtTrack
			// 
			this.txtTrack.BackColor = System.Drawing.Color.FromArgb(250, 245, 235);
			this.txtTrack.BorderStyle = System.Windows.Forms.BorderStyle.None;
			this.txtTrack.ForeColor = System.Drawing.Color.Black;
			this.txtTrack.Location = new System.Drawing.Point(311, 325);
			this.txtTrack.Name = "txtTrack";
			this.txtTrack.ReadOnly = true;
			this.txtTrack.Size = new System.Drawing.Size(67, 20);
			this.txtTrack.TabIndex = 20;
			this.txtTrack.TabStop = false;
			// 
			// txtComposer
			// 
			this.txtComposer.BackColor = System.Drawing.Color.FromArgb(250, 245, 235);
			this.txtComposer.BorderStyle = System.Windows.Forms.BorderStyle.None;
			this.txtComposer.ForeColor = System.Drawing.Color.Black;
			this.txtComposer.Location = new System.Drawing.Point(311, 247);
			this.txtComposer.Name = "txtComposer";
			this.txtComposer.ReadOnly = true;
			this.txtComposer.Size = new System.Drawing.Size(380, 20);
			this.txtComposer.TabIndex = 16;
			// 
			// statusInfo
			// 
			this.statusInfo.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			this.statusInfo.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.statusInfo.Font = new System.Drawing.Font("Verdana", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.statusInfo.ForeColor = System.Drawing.Color.FromArgb(77, 77, 77);
			this.statusInfo.Location = new System.Drawing.Point(243, 549);
			this.statusInfo.Name = "statusInfo";
			this.statusInfo.Size = new System.Drawing.Size(478, 18);
			this.statusInfo.TabIndex = 38;
			this.statusInfo.Text = "statusInfo";
			// 
			// pBoxCover
			// 
			this.pBoxCover.BackColor = System.Drawing.Color.FromArgb(163, 149, 103);
			this.pBoxCover.Cursor = System.Windows.Forms.Cursors.Hand;
			this.pBoxCover.Location = new System.Drawing.Point(21, 110);
			this.pBoxCover.Name = "pBoxCover";
			this.pBoxCover.Size = new System.Drawing.Size(176, 176);
			this.pBoxCover.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
			this.pBoxCover.TabIndex = 36;
			this.pBoxCover.TabStop = false;
			this.pBoxCover.Click += new System.EventHandler(this.pBoxCover_Click);
			// 
			// txtFormat
			// 
			this.txtFormat.BackColor = System.Drawing.Color.FromArgb(250, 245, 235);
			this.txtFormat.BorderStyle = System.Windows.Forms.BorderStyle.None;
			this.txtFormat.Location = new System.Drawing.Point(455, 325);
			this.txtFormat.Name = "txtFormat";
			this.txtFormat.ReadOnly = true;
			this.txtFormat.Size = new System.Drawing.Size(236, 20);
			this.txtFormat.TabIndex = 22;
			// 
			// timerRemoteControl
			// 
			this.timerRemoteControl.Interval = 2000;
			this.timerRemoteControl.Tick += new System.EventHandler(this.timerRemoteControl_Tick);
			// 
			// progressLoadBar
			// 
			this.progressLoadBar.Location = new System.Drawing.Point(395, 546);
			this.progressLoadBar.Name = "progressLoadBar";
			this.progressLoadBar.Size = new System.Drawing.Size(132, 18);
			this.progressLoadBar.TabIndex = 41;
			// 
			// timerLoadProgress
			// 
			this.timerLoadProgress.Interval = 2000;
			this.timerLoadProgress.Tick += new System.EventHandler(this.timerLoadProgress_Tick);
			// 
			// txtDuration
			// 
			this.txtDuration.BackColor = System.Drawing.Color.FromArgb(250, 245, 235);
			this.txtDuration.BorderStyle = System.Windows.Forms.BorderStyle.None;
			this.txtDuration.ForeColor = System.Drawing.Color.Black;
			this.txtDuration.Location = new System.Drawing.Point(384, 325);
			this.txtDuration.Name = "txtDuration";
			this.txtDuration.ReadOnly = true;
			this.txtDuration.Size = new System.Drawing.Size(65, 20);
			this.txtDuration.TabIndex = 21;
			this.txtDuration.TabStop = false;
			// 
			// labelMusic
			// 
			this.labelMusic.AutoSize = true;
			this.labelMusic.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.labelMusic.Font = new System.Drawing.Font("Corbel", 18F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.labelMusic.ForeColor = System.Drawing.Color.FromArgb(77, 77, 77);
			this.labelMusic.Location = new System.Drawing.Point(271, 110);
			this.labelMusic.Name = "labelMusic";
			this.labelMusic.Size = new System.Drawing.Size(72, 29);
			this.labelMusic.TabIndex = 50;
			this.labelMusic.Text = "Music";
			// 
			// labelAudio
			// 
			this.labelAudio.AutoSize = true;
			this.labelAudio.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.labelAudio.ForeColor = System.Drawing.Color.FromArgb(77, 77, 77);
			this.labelAudio.Location = new System.Drawing.Point(262, 296);
			this.labelAudio.Name = "labelAudio";
			this.labelAudio.Size = new System.Drawing.Size(47, 19);
			this.labelAudio.TabIndex = 17;
			this.labelAudio.Text = "audio";
			// 
			// labelTrack
			// 
			this.labelTrack.AutoSize = true;
			this.labelTrack.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.labelTrack.ForeColor = System.Drawing.Color.FromArgb(77, 77, 77);
			this.labelTrack.Location = new System.Drawing.Point(266, 325);
			this.labelTrack.Name = "labelTrack";
			this.labelTrack.Size = new System.Drawing.Size(43, 19);
			this.labelTrack.TabIndex = 19;
			this.labelTrack.Text = "track";
			// 
			// labelArtist
			// 
			this.labelArtist.AutoSize = true;
			this.labelArtist.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.labelArtist.ForeColor = System.Drawing.Color.FromArgb(77, 77, 77);
			this.labelArtist.Location = new System.Drawing.Point(265, 153);
			this.labelArtist.Name = "labelArtist";
			this.labelArtist.Size = new System.Drawing.Size(44, 19);
			this.labelArtist.TabIndex = 9;
			this.labelArtist.Text = "artist";
			// 
			// labelTitle
			// 
			this.labelTitle.AutoSize = true;
			this.labelTitle.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.labelTitle.ForeColor = System.Drawing.Color.FromArgb(77, 77, 77);
			this.labelTitle.Location = new System.Drawing.Point(272, 182);
			this.labelTitle.Name = "labelTitle";
			this.labelTitle.Size = new System.Drawing.Size(37, 19);
			this.labelTitle.TabIndex = 11;
			this.labelTitle.Text = "title";
			// 
			// labelAlbum
			// 
			this.labelAlbum.AutoSize = true;
			this.labelAlbum.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.labelAlbum.ForeColor = System.Drawing.Color.FromArgb(77, 77, 77);
			this.labelAlbum.Location = new System.Drawing.Point(258, 217);
			this.labelAlbum.Name = "labelAlbum";
			this.labelAlbum.Size = new System.Drawing.Size(51, 19);
			this.labelAlbum.TabIndex = 13;
			this.labelAlbum.Text = "album";
			// 
			// labelComposer
			// 
			this.labelComposer.AutoSize = true;
			this.labelComposer.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.labelComposer.ForeColor = System.Drawing.Color.FromArgb(77, 77, 77);
			this.labelComposer.Location = new System.Drawing.Point(234, 247);
			this.labelComposer.Name = "labelComposer";
			this.labelComposer.Size = new System.Drawing.Size(75, 19);
			this.labelComposer.TabIndex = 15;
			this.labelComposer.Text = "composer";
			// 
			// BorderTop
			// 
			this.BorderTop.BackColor = System.Drawing.SystemColors.Window;
			this.BorderTop.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.BorderTop.Location = new System.Drawing.Point(218, 1);
			this.BorderTop.Name = "BorderTop";
			this.BorderTop.Size = new System.Drawing.Size(352, 31);
			this.BorderTop.TabIndex = 60;
			this.BorderTop.MouseMove += new System.Windows.Forms.MouseEventHandler(this.BorderTop_MouseMove);
			// 
			// BorderLeft
			// 
			this.BorderLeft.BackColor = System.Drawing.Color.FromArgb(178, 163, 112);
			this.BorderLeft.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.BorderLeft.Location = new System.Drawing.Point(1, 32);
			this.BorderLeft.Name = "BorderLeft";
			this.BorderLeft.Size = new System.Drawing.Size(217, 543);
			this.BorderLeft.TabIndex = 62;
			// 
			// mask4
			// 
			this.mask4.BackColor = System.Drawing.Color.FromArgb(255, 192, 192);
			this.mask4.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.mask4.Location = new System.Drawing.Point(526, 562);
			this.mask4.Name = "mask4";
			this.mask4.Size = new System.Drawing.Size(12, 8);
			this.mask4.TabIndex = 67;
			// 
			// mask3
			// 
			this.mask3.BackColor = System.Drawing.Color.FromArgb(255, 192, 192);
			this.mask3.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.mask3.Location = new System.Drawing.Point(526, 535);
			this.mask3.Name = "mask3";
			this.mask3.Size = new System.Drawing.Size(12, 12);
			this.mask3.TabIndex = 66;
			// 
			// mask2
			// 
			this.mask2.BackColor = System.Drawing.Color.FromArgb(255, 192, 192);
			this.mask2.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.mask2.Location = new System.Drawing.Point(384, 562);
			this.mask2.Name = "mask2";
			this.mask2.Size = new System.Drawing.Size(12, 8);
			this.mask2.TabIndex = 65;
			// 
			// mask1
			// 
			this.mask1.BackColor = System.Drawing.Color.FromArgb(255, 192, 192);
			this.mask1.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.mask1.Location = new System.Drawing.Point(384, 535);
			this.mask1.Name = "mask1";
			this.mask1.Size = new System.Drawing.Size(12, 12);
			this.mask1.TabIndex = 64;
			// 
			// checkRepeat
			// 
			this.checkRepeat.BackColor = System.Drawing.Color.FromArgb(178, 163, 112);
			this.checkRepeat.CheckAlign = System.Drawing.ContentAlignment.MiddleRight;
			this.checkRepeat.Cursor = System.Windows.Forms.Cursors.Hand;
			this.checkRepeat.Font = new System.Drawing.Font("Verdana", 8.25F);
			this.checkRepeat.ForeColor = System.Drawing.SystemColors.ControlLightLight;
			this.checkRepeat.ImageAlign = System.Drawing.ContentAlignment.TopLeft;
			this.checkRepeat.Location = new System.Drawing.Point(55, 449);
			this.checkRepeat.Name = "checkRepeat";
			this.checkRepeat.Size = new System.Drawing.Size(118, 19);
			this.checkRepeat.TabIndex = 112;
			this.checkRepeat.TabStop = false;
			this.checkRepeat.Text = "repeat album";
			this.checkRepeat.TextAlign = System.Drawing.ContentAlignment.TopLeft;
			this.checkRepeat.UseVisualStyleBackColor = false;
			this.checkRepeat.CheckedChanged += new System.EventHandler(this.checkRepeat_CheckedChanged);
			// 
			// checkPlayAlbum
			// 
			this.checkPlayAlbum.BackColor = System.Drawing.Color.FromArgb(178, 163, 112);
			this.checkPlayAlbum.CheckAlign = System.Drawing.ContentAlignment.MiddleRight;
			this.checkPlayAlbum.Cursor = System.Windows.Forms.Cursors.Hand;
			this.checkPlayAlbum.Font = new System.Drawing.Font("Verdana", 8.25F);
			this.checkPlayAlbum.ForeColor = System.Drawing.SystemColors.ControlLightLight;
			this.checkPlayAlbum.ImageAlign = System.Drawing.ContentAlignment.TopLeft;
			this.checkPlayAlbum.Location = new System.Drawing.Point(55, 425);
			this.checkPlayAlbum.Name = "checkPlayAlbum";
			this.checkPlayAlbum.Size = new System.Drawing.Size(118, 19);
			this.checkPlayAlbum.TabIndex = 111;
			this.checkPlayAlbum.TabStop = false;
			this.checkPlayAlbum.Text = "play next album";
			this.checkPlayAlbum.TextAlign = System.Drawing.ContentAlignment.TopLeft;
			this.checkPlayAlbum.UseVisualStyleBackColor = false;
			this.checkPlayAlbum.CheckedChanged += new System.EventHandler(this.checkPlayAlbum_CheckedChanged);
			// 
			// ctrlMinimize
			// 
			this.ctrlMinimize.BackColor = System.Drawing.SystemColors.Window;
			this.ctrlMinimize.Location = new System.Drawing.Point(571, 1);
			this.ctrlMinimize.Name = "ctrlMinimize";
			this.ctrlMinimize.Size = new System.Drawing.Size(80, 31);
			this.ctrlMinimize.TabIndex = 113;
			this.ctrlMinimize.Text = "__";
			this.ctrlMinimize.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			this.ctrlMinimize.MouseLeave += new System.EventHandler(this.ctrlMinimize_MouseLeave);
			this.ctrlMinimize.Click += new System.EventHandler(this.ctrlMinimize_Click);
			this.ctrlMinimize.MouseEnter += new System.EventHandler(this.ctrlMinimize_MouseEnter);
			// 
			// ctrlClose
			// 
			this.ctrlClose.BackColor = System.Drawing.SystemColors.Window;
			this.ctrlClose.Location = new System.Drawing.Point(652, 1);
			this.ctrlClose.Name = "ctrlClose";
			this.ctrlClose.Size = new System.Drawing.Size(80, 31);
			this.ctrlClose.TabIndex = 114;
			this.ctrlClose.Text = "X";
			this.ctrlClose.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			this.ctrlClose.MouseLeave += new System.EventHandler(this.ctrlClose_MouseLeave);
			this.ctrlClose.Click += new System.EventHandler(this.ctrlClose_Click);
			this.ctrlClose.MouseEnter += new System.EventHandler(this.ctrlClose_MouseEnter);
			// 
			// timerMoveWindow
			// 
			this.timerMoveWindow.Interval = 60;
			this.timerMoveWindow.Tick += new System.EventHandler(this.timerMoveWindow_Tick);
			// 
			// BorderTopB
			// 
			this.BorderTopB.BackColor = System.Drawing.Color.FromArgb(178, 163, 112);
			this.BorderTopB.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.BorderTopB.Location = new System.Drawing.Point(1, 1);
			this.BorderTopB.Name = "BorderTopB";
			this.BorderTopB.Size = new System.Drawing.Size(217, 31);
			this.BorderTopB.TabIndex = 115;
			this.BorderTopB.MouseMove += new System.Windows.Forms.MouseEventHandler(this.BorderTopB_MouseMove);
			// 
			// labelInfo
			// 
			this.labelInfo.AutoSize = true;
			this.labelInfo.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.labelInfo.Font = new System.Drawing.Font("Corbel", 12F, System.Drawing.FontStyle.Italic, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.labelInfo.ForeColor = System.Drawing.SystemColors.ControlDark;
			this.labelInfo.Location = new System.Drawing.Point(375, 370);
			this.labelInfo.Name = "labelInfo";
			this.labelInfo.Size = new System.Drawing.Size(168, 19);
			this.labelInfo.TabIndex = 135;
			this.labelInfo.Text = "Drag and drop file to play";
			// 
			// mask6
			// 
			this.mask6.BackColor = System.Drawing.Color.FromArgb(255, 192, 192);
			this.mask6.Location = new System.Drawing.Point(240, 448);
			this.mask6.Name = "mask6";
			this.mask6.Size = new System.Drawing.Size(14, 18);
			this.mask6.TabIndex = 134;
			// 
			// mask5
			// 
			this.mask5.BackColor = System.Drawing.Color.FromArgb(255, 192, 192);
			this.mask5.Location = new System.Drawing.Point(240, 393);
			this.mask5.Name = "mask5";
			this.mask5.Size = new System.Drawing.Size(14, 17);
			this.mask5.TabIndex = 133;
			// 
			// mask12
			// 
			this.mask12.BackColor = System.Drawing.Color.FromArgb(255, 192, 192);
			this.mask12.Location = new System.Drawing.Point(679, 448);
			this.mask12.Name = "mask12";
			this.mask12.Size = new System.Drawing.Size(14, 18);
			this.mask12.TabIndex = 132;
			// 
			// mask11
			// 
			this.mask11.BackColor = System.Drawing.Color.FromArgb(255, 192, 192);
			this.mask11.Location = new System.Drawing.Point(679, 393);
			this.mask11.Name = "mask11";
			this.mask11.Size = new System.Drawing.Size(14, 17);
			this.mask11.TabIndex = 131;
			// 
			// mask10
			// 
			this.mask10.BackColor = System.Drawing.Color.FromArgb(255, 192, 192);
			this.mask10.Location = new System.Drawing.Point(524, 448);
			this.mask10.Name = "mask10";
			this.mask10.Size = new System.Drawing.Size(14, 18);
			this.mask10.TabIndex = 130;
			// 
			// mask9
			// 
			this.mask9.BackColor = System.Drawing.Color.FromArgb(255, 192, 192);
			this.mask9.Location = new System.Drawing.Point(524, 393);
			this.mask9.Name = "mask9";
			this.mask9.Size = new System.Drawing.Size(14, 17);
			this.mask9.TabIndex = 129;
			// 
			// mask8
			// 
			this.mask8.BackColor = System.Drawing.Color.FromArgb(255, 192, 192);
			this.mask8.Location = new System.Drawing.Point(376, 448);
			this.mask8.Name = "mask8";
			this.mask8.Size = new System.Drawing.Size(12, 18);
			this.mask8.TabIndex = 128;
			// 
			// mask7
			// 
			this.mask7.BackColor = System.Drawing.Color.FromArgb(255, 192, 192);
			this.mask7.Location = new System.Drawing.Point(376, 393);
			this.mask7.Name = "mask7";
			this.mask7.Size = new System.Drawing.Size(12, 17);
			this.mask7.TabIndex = 127;
			// 
			// ctrlPause
			// 
			this.ctrlPause.BackColor = System.Drawing.Color.FromArgb(178, 163, 112);
			this.ctrlPause.Cursor = System.Windows.Forms.Cursors.Hand;
			this.ctrlPause.ForeColor = System.Drawing.SystemColors.ControlLightLight;
			this.ctrlPause.Location = new System.Drawing.Point(337, 409);
			this.ctrlPause.Name = "ctrlPause";
			this.ctrlPause.Size = new System.Drawing.Size(40, 40);
			this.ctrlPause.TabIndex = 126;
			this.ctrlPause.Text = "B";
			this.ctrlPause.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			this.ctrlPause.MouseLeave += new System.EventHandler(this.ctrlPause_MouseLeave);
			this.ctrlPause.MouseDown += new System.Windows.Forms.MouseEventHandler(this.ctrlPause_MouseDown);
			this.ctrlPause.MouseUp += new System.Windows.Forms.MouseEventHandler(this.ctrlPause_MouseUp);
			this.ctrlPause.MouseEnter += new System.EventHandler(this.ctrlPause_MouseEnter);
			// 
			// ctrlStop
			// 
			this.ctrlStop.BackColor = System.Drawing.Color.FromArgb(178, 163, 112);
			this.ctrlStop.Cursor = System.Windows.Forms.Cursors.Hand;
			this.ctrlStop.ForeColor = System.Drawing.SystemColors.ControlLightLight;
			this.ctrlStop.Location = new System.Drawing.Point(295, 409);
			this.ctrlStop.Name = "ctrlStop";
			this.ctrlStop.Size = new System.Drawing.Size(40, 40);
			this.ctrlStop.TabIndex = 125;
			this.ctrlStop.Text = "S";
			this.ctrlStop.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			this.ctrlStop.MouseLeave += new System.EventHandler(this.ctrlStop_MouseLeave);
			this.ctrlStop.MouseDown += new System.Windows.Forms.MouseEventHandler(this.ctrlStop_MouseDown);
			this.ctrlStop.MouseUp += new System.Windows.Forms.MouseEventHandler(this.ctrlStop_MouseUp);
			this.ctrlStop.MouseEnter += new System.EventHandler(this.ctrlStop_MouseEnter);
			// 
			// ctrlPlay
			// 
			this.ctrlPlay.BackColor = System.Drawing.Color.FromArgb(178, 163, 112);
			this.ctrlPlay.Cursor = System.Windows.Forms.Cursors.Hand;
			this.ctrlPlay.ForeColor = System.Drawing.SystemColors.ControlLightLight;
			this.ctrlPlay.Location = new System.Drawing.Point(253, 409);
			this.ctrlPlay.Name = "ctrlPlay";
			this.ctrlPlay.Size = new System.Drawing.Size(40, 40);
			this.ctrlPlay.TabIndex = 124;
			this.ctrlPlay.Text = "P";
			this.ctrlPlay.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			this.ctrlPlay.MouseLeave += new System.EventHandler(this.ctrlPlay_MouseLeave);
			this.ctrlPlay.MouseDown += new System.Windows.Forms.MouseEventHandler(this.ctrlPlay_MouseDown);
			this.ctrlPlay.MouseUp += new System.Windows.Forms.MouseEventHandler(this.ctrlPlay_MouseUp);
			this.ctrlPlay.MouseEnter += new System.EventHandler(this.ctrlPlay_MouseEnter);
			// 
			// ctrlAlbumPrevious
			// 
			this.ctrlAlbumPrevious.BackColor = System.Drawing.Color.FromArgb(178, 163, 112);
			this.ctrlAlbumPrevious.Cursor = System.Windows.Forms.Cursors.Hand;
			this.ctrlAlbumPrevious.ForeColor = System.Drawing.SystemColors.ControlLightLight;
			this.ctrlAlbumPrevious.Location = new System.Drawing.Point(537, 409);
			this.ctrlAlbumPrevious.Name = "ctrlAlbumPrevious";
			this.ctrlAlbumPrevious.Size = new System.Drawing.Size(40, 40);
			this.ctrlAlbumPrevious.TabIndex = 123;
			this.ctrlAlbumPrevious.Text = "<<";
			this.ctrlAlbumPrevious.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			this.ctrlAlbumPrevious.MouseLeave += new System.EventHandler(this.ctrlAlbumPrevious_MouseLeave);
			this.ctrlAlbumPrevious.MouseDown += new System.Windows.Forms.MouseEventHandler(this.ctrlAlbumPrevious_MouseDown);
			this.ctrlAlbumPrevious.MouseUp += new System.Windows.Forms.MouseEventHandler(this.ctrlAlbumPrevious_MouseUp);
			this.ctrlAlbumPrevious.MouseEnter += new System.EventHandler(this.ctrlAlbumPrevious_MouseEnter);
			// 
			// ctrlAlbumNext
			// 
			this.ctrlAlbumNext.BackColor = System.Drawing.Color.FromArgb(178, 163, 112);
			this.ctrlAlbumNext.Cursor = System.Windows.Forms.Cursors.Hand;
			this.ctrlAlbumNext.ForeColor = System.Drawing.SystemColors.ControlLightLight;
			this.ctrlAlbumNext.Location = new System.Drawing.Point(640, 409);
			this.ctrlAlbumNext.Name = "ctrlAlbumNext";
			this.ctrlAlbumNext.Size = new System.Drawing.Size(40, 40);
			this.ctrlAlbumNext.TabIndex = 122;
			this.ctrlAlbumNext.Text = ">>";
			this.ctrlAlbumNext.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			this.ctrlAlbumNext.MouseLeave += new System.EventHandler(this.ctrlAlbumNext_MouseLeave);
			this.ctrlAlbumNext.MouseDown += new System.Windows.Forms.MouseEventHandler(this.ctrlAlbumNext_MouseDown);
			this.ctrlAlbumNext.MouseUp += new System.Windows.Forms.MouseEventHandler(this.ctrlAlbumNext_MouseUp);
			this.ctrlAlbumNext.MouseEnter += new System.EventHandler(this.ctrlAlbumNext_MouseEnter);
			// 
			// ctrlPrevious
			// 
			this.ctrlPrevious.BackColor = System.Drawing.Color.FromArgb(178, 163, 112);
			this.ctrlPrevious.Cursor = System.Windows.Forms.Cursors.Hand;
			this.ctrlPrevious.ForeColor = System.Drawing.SystemColors.ControlLightLight;
			this.ctrlPrevious.Location = new System.Drawing.Point(444, 409);
			this.ctrlPrevious.Name = "ctrlPrevious";
			this.ctrlPrevious.Size = new System.Drawing.Size(40, 40);
			this.ctrlPrevious.TabIndex = 121;
			this.ctrlPrevious.Text = "|<";
			this.ctrlPrevious.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			this.ctrlPrevious.MouseLeave += new System.EventHandler(this.ctrlPrevious_MouseLeave);
			this.ctrlPrevious.MouseDown += new System.Windows.Forms.MouseEventHandler(this.ctrlPrevious_MouseDown);
			this.ctrlPrevious.MouseUp += new System.Windows.Forms.MouseEventHandler(this.ctrlPrevious_MouseUp);
			this.ctrlPrevious.MouseEnter += new System.EventHandler(this.ctrlPrevious_MouseEnter);
			// 
			// ctrlNext
			// 
			this.ctrlNext.BackColor = System.Drawing.Color.FromArgb(178, 163, 112);
			this.ctrlNext.Cursor = System.Windows.Forms.Cursors.Hand;
			this.ctrlNext.ForeColor = System.Drawing.SystemColors.ControlLightLight;
			this.ctrlNext.Location = new System.Drawing.Point(485, 409);
			this.ctrlNext.Name = "ctrlNext";
			this.ctrlNext.Size = new System.Drawing.Size(40, 40);
			this.ctrlNext.TabIndex = 120;
			this.ctrlNext.Text = ">|";
			this.ctrlNext.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			this.ctrlNext.MouseLeave += new System.EventHandler(this.ctrlNext_MouseLeave);
			this.ctrlNext.MouseDown += new System.Windows.Forms.MouseEventHandler(this.ctrlNext_MouseDown);
			this.ctrlNext.MouseUp += new System.Windows.Forms.MouseEventHandler(this.ctrlNext_MouseUp);
			this.ctrlNext.MouseEnter += new System.EventHandler(this.ctrlNext_MouseEnter);
			// 
			// ctrlTrack
			// 
			this.ctrlTrack.BackColor = System.Drawing.Color.FromArgb(178, 163, 112);
			this.ctrlTrack.ForeColor = System.Drawing.SystemColors.ControlLightLight;
			this.ctrlTrack.Location = new System.Drawing.Point(387, 409);
			this.ctrlTrack.Name = "ctrlTrack";
			this.ctrlTrack.Size = new System.Drawing.Size(56, 40);
			this.ctrlTrack.TabIndex = 119;
			this.ctrlTrack.Text = "TRACK";
			this.ctrlTrack.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			this.ctrlTrack.MouseLeave += new System.EventHandler(this.ctrlTrack_MouseLeave);
			this.ctrlTrack.MouseDown += new System.Windows.Forms.MouseEventHandler(this.ctrlTrack_MouseDown);
			this.ctrlTrack.MouseUp += new System.Windows.Forms.MouseEventHandler(this.ctrlTrack_MouseUp);
			this.ctrlTrack.MouseEnter += new System.EventHandler(this.ctrlTrack_MouseEnter);
			// 
			// ctrlAlbum
			// 
			this.ctrlAlbum.BackColor = System.Drawing.Color.FromArgb(178, 163, 112);
			this.ctrlAlbum.ForeColor = System.Drawing.SystemColors.ControlLightLight;
			this.ctrlAlbum.Location = new System.Drawing.Point(578, 409);
			this.ctrlAlbum.Name = "ctrlAlbum";
			this.ctrlAlbum.Size = new System.Drawing.Size(61, 40);
			this.ctrlAlbum.TabIndex = 118;
			this.ctrlAlbum.Text = "ALBUM";
			this.ctrlAlbum.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			this.ctrlAlbum.MouseLeave += new System.EventHandler(this.ctrlAlbum_MouseLeave);
			this.ctrlAlbum.MouseDown += new System.Windows.Forms.MouseEventHandler(this.ctrlAlbum_MouseDown);
			this.ctrlAlbum.MouseUp += new System.Windows.Forms.MouseEventHandler(this.ctrlAlbum_MouseUp);
			this.ctrlAlbum.MouseEnter += new System.EventHandler(this.ctrlAlbum_MouseEnter);
			// 
			// lblVersion
			// 
			this.lblVersion.AutoSize = true;
			this.lblVersion.BackColor = System.Drawing.Color.FromArgb(178, 163, 112);
			this.lblVersion.Cursor = System.Windows.Forms.Cursors.Default;
			this.lblVersion.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.lblVersion.Font = new System.Drawing.Font("Verdana", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.lblVersion.ForeColor = System.Drawing.SystemColors.ControlLightLight;
			this.lblVersion.Location = new System.Drawing.Point(39, 549);
			this.lblVersion.Name = "lblVersion";
			this.lblVersion.Size = new System.Drawing.Size(47, 13);
			this.lblVersion.TabIndex = 136;
			this.lblVersion.Text = "1.0.0.0";
			// 
			// line1
			// 
			this.line1.BackColor = System.Drawing.Color.FromArgb(160, 160, 160);
			this.line1.BorderStyle = System.Windows.Forms.BorderStyle.None;
			this.line1.Cursor = System.Windows.Forms.Cursors.Arrow;
			this.line1.Location = new System.Drawing.Point(263, 285);
			this.line1.Multiline = true;
			this.line1.Name = "line1";
			this.line1.ReadOnly = true;
			this.line1.Size = new System.Drawing.Size(429, 1);
			this.line1.TabIndex = 0;
			// 
			// formMain
			// 
			this.AllowDrop = true;
			this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
			this.BackColor = System.Drawing.Color.FromArgb(250, 245, 235);
			this.ClientSize = new System.Drawing.Size(733, 576);
			this.Controls.Add(this.pBoxCover);
			this.Controls.Add(this.line1);
			this.Controls.Add(this.lblVersion);
			this.Controls.Add(this.labelInfo);
			this.Controls.Add(this.mask6);
			this.Controls.Add(this.mask5);
			this.Controls.Add(this.mask12);
			this.Controls.Add(this.mask11);
			this.Controls.Add(this.mask10);
			this.Controls.Add(this.mask9);
			this.Controls.Add(this.mask8);
			this.Controls.Add(this.mask7);
			this.Controls.Add(this.ctrlPause);
			this.Controls.Add(this.ctrlStop);
			this.Controls.Add(this.ctrlPlay);
			this.Controls.Add(this.ctrlAlbumPrevious);
			this.Controls.Add(this.ctrlAlbumNext);
			this.Controls.Add(this.ctrlPrevious);
			this.Controls.Add(this.ctrlNext);
			this.Controls.Add(this.ctrlTrack);
			this.Controls.Add(this.ctrlAlbum);
			this.Controls.Add(this.BorderTopB);
			this.Controls.Add(this.ctrlClose);
			this.Controls.Add(this.ctrlMinimize);
			this.Controls.Add(this.htmlLink);
			this.Controls.Add(this.AboutLink);
			this.Controls.Add(this.checkRepeat);
			this.Controls.Add(this.checkPlayAlbum);
			this.Controls.Add(this.ConfigLink);
			this.Controls.Add(this.MyMusicLink);
			this.Controls.Add(this.OptimizeFileLink);
			this.Controls.Add(this.checkPlayNext);
			this.Controls.Add(this.mask4);
			this.Controls.Add(this.mask3);
			this.Controls.Add(this.mask2);
			this.Controls.Add(this.mask1);
			this.Controls.Add(this.progressLoadBar);
			this.Controls.Add(this.statusInfo);
			this.Controls.Add(this.BorderLeft);
			this.Controls.Add(this.labelMusic);
			this.Controls.Add(this.txtComposer);
			this.Controls.Add(this.labelAlbum);
			this.Controls.Add(this.labelTitle);
			this.Controls.Add(this.labelArtist);
			this.Controls.Add(this.labelTrack);
			this.Controls.Add(this.labelAudio);
			this.Controls.Add(this.txtDuration);
			this.Controls.Add(this.txtFormat);
			this.Controls.Add(this.txtTrack);
			this.Controls.Add(this.txtAudio);
			this.Controls.Add(this.txtAlbum);
			this.Controls.Add(this.txtTitle);
			this.Controls.Add(this.txtArtist);
			this.Controls.Add(this.labelComposer);
			this.Controls.Add(this.BorderTop);
			this.Font = new System.Drawing.Font("Corbel", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
			this.KeyPreview = true;
			this.Name = "formMain";
			this.Load += new System.EventHandler(this.formMain_Load);
			this.DragDrop += new System.Windows.Forms.DragEventHandler(this.formMain_DragDrop);
			this.DragEnter += new System.Windows.Forms.DragEventHandler(this.formMain_DragEnter);
			this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.formMain_Unload);
			this.KeyDown += new System.Windows.Forms.KeyEventHandler(this.formMain_KeyDown);
			((System.ComponentModel.ISupportInitialize)(this.pBoxCover)).EndInit();
			this.ResumeLayout(false);
			this.PerformLayout();
		}

		private System.Windows.Forms.Label htmlLink;
		private System.Windows.Forms.TextBox txtArtist;
		private System.Windows.Forms.TextBox txtTitle;
		private System.Windows.Forms.TextBox txtAlbum;
		private System.Windows.Forms.Label MyMusicLink;
		private System.Windows.Forms.CheckBox checkPlayNext;
		private System.Windows.Forms.TextBox txtAudio;
		private System.Windows.Forms.Timer timerNext;
		private System.Windows.Forms.TextBox txtTrack;
		private System.Windows.Forms.TextBox txtComposer;
		private System.Windows.Forms.PictureBox pBoxCover;
		private System.Windows.Forms.Label AboutLink;
		private System.Windows.Forms.Label statusInfo;
		private System.Windows.Forms.TextBox txtFormat;
		private System.Windows.Forms.Timer timerRemoteControl;
		private System.Windows.Forms.ProgressBar progressLoadBar;
		private System.Windows.Forms.Timer timerLoadProgress;
		private System.Windows.Forms.Label OptimizeFileLink;
		private System.Windows.Forms.TextBox txtDuration;
		private System.Windows.Forms.Label ConfigLink;
		private System.Windows.Forms.Label labelMusic;
		private System.Windows.Forms.Label labelAudio;
		private System.Windows.Forms.Label labelTrack;
		private System.Windows.Forms.Label labelArtist;
		private System.Windows.Forms.Label labelTitle;
		private System.Windows.Forms.Label labelAlbum;
		private System.Windows.Forms.Label labelComposer;
		private System.Windows.Forms.Label BorderTop;
		private System.Windows.Forms.Label BorderLeft;
		private System.Windows.Forms.Label mask4;
		private System.Windows.Forms.Label mask3;
		private System.Windows.Forms.Label mask2;
		private System.Windows.Forms.Label mask1;
		private System.Windows.Forms.CheckBox checkRepeat;
		private System.Windows.Forms.CheckBox checkPlayAlbum;
		private System.Windows.Forms.Label ctrlMinimize;
		private System.Windows.Forms.Label ctrlClose;
		private System.Windows.Forms.Timer timerMoveWindow;
		private System.Windows.Forms.Label BorderTopB;
		private System.Windows.Forms.Label labelInfo;
		private System.Windows.Forms.Label mask6;
		private System.Windows.Forms.Label mask5;
		private System.Windows.Forms.Label mask12;
		private System.Windows.Forms.Label mask11;
		private System.Windows.Forms.Label mask10;
		private System.Windows.Forms.Label mask9;
		private System.Windows.Forms.Label mask8;
		private System.Windows.Forms.Label mask7;
		private System.Windows.Forms.Label ctrlPause;
		private System.Windows.Forms.Label ctrlStop;
		private System.Windows.Forms.Label ctrlPlay;
		private System.Windows.Forms.Label ctrlAlbumPrevious;
		private System.Windows.Forms.Label ctrlAlbumNext;
		private System.Windows.Forms.Label ctrlPrevious;
		private System.Windows.Forms.Label ctrlNext;
		private System.Windows.Forms.Label ctrlTrack;
		private System.Windows.Forms.Label ctrlAlbum;
		private System.Windows.Forms.Label lblVersion;
		private System.Windows.Forms.TextBox line1;
	}
}
