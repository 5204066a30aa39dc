/*
 * Configuration dialog where the user picks an audio engine and a skin, and launches a sound card
 * test, the Sound control panel and an installation optimizer. On load, the engine list is filled
 * by querying engine ids 0 to 5 through UserConfig, and the skin list by asking for skin names
 * from id 1 upward. The optimizer and sound test buttons are enabled only when their executables
 * are found. Save writes the chosen engine id and skin name back to UserConfig. A static position
 * saved on closing puts the next instance where the last one was.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using NTapi;

namespace Valvinex
{
	public class FormConfig : Form
	{
		private readonly IntPtr NULL = IntPtr.Zero;

		private const UInt32 STATUS_SUCCESS = 0;
		
		private const Int32 BCM_FIRST = 0x1600;

		/// <summary>
		/// BCM_FIRST plus 0x000C gives 0x160C; it is sent with lParam 1 to the optimizer button at
		/// load, and only when Optimize.exe is found.
		/// </summary>
		private const Int32 BCM_SETSHIELD = (BCM_FIRST + 0x000C); // Elevated button

		[System.Runtime.InteropServices.DllImport("user32", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
		public static extern int SendMessage(IntPtr hWnd, Int32 msg, Int32 wParam, Int32 lParam);

		/// <summary>
		/// Read-only item stored directly in the engine combo box, so the selected item carries its
		/// engine id to Save; ToString supplies the text the combo box shows.
		/// </summary>
		public class AudioEngine
		{
			private readonly String displayName;

			private readonly Boolean enabled;

			private readonly UInt32 engineID;

			public AudioEngine(UInt32 EngineID, String DisplayName, Boolean Enabled)
			{
				engineID = EngineID;
				displayName = DisplayName;
				enabled = Enabled;
			}

			public String DisplayName { get { return displayName;} }

			public Boolean Enabled { get { return enabled;} }

			public UInt32 EngineID { get { return engineID;} }

			public override String ToString()
			{
				return displayName;
			}
		}

		/// <summary>
		/// Shared by every instance of the dialog: saved when the form closes and restored on the
		/// next load, with -1 meaning no dialog has been closed yet.
		/// </summary>
		private static Int32 uLeft = -1;

		private static Int32 uTop = -1;

		/// <summary> 
		/// Variable nécessaire au concepteur.
		/// </summary>
		private System.ComponentModel.IContainer components = null;

		private System.Windows.Forms.Button btnValider;

		private System.Windows.Forms.Label label1;

		private System.Windows.Forms.ComboBox comboxAudioEngine;

		private System.Windows.Forms.Label label3;

		private System.Windows.Forms.ComboBox comboDSD;

		private System.Windows.Forms.Button btnDefault;

		private System.Windows.Forms.Button buttonOptimizeInstall;

		private System.Windows.Forms.Label line2;

		private System.Windows.Forms.Button buttonClose;

		private System.Windows.Forms.Label line1;

		private System.Windows.Forms.Label labelTitle;

		private System.Windows.Forms.Label BorderLeft;

		private System.Windows.Forms.Label BorderBottom;

		private System.Windows.Forms.ComboBox comboSkin;

		private System.Windows.Forms.Label label5;

		private System.Windows.Forms.Label imageSkinPreview;

		private System.Windows.Forms.Button buttonControlPanel;

		private System.Windows.Forms.Button buttonSoundCard;

		public FormConfig()
		{
			InitializeComponent();
		}

		/// <summary> 
		/// Nettoyage des ressources utilisées.
		/// </summary>
		protected override void Dispose(Boolean disposing)
		{
			if (disposing && (components != null))
				components.Dispose();
			base.Dispose(disposing);
		}

		#region Code généré par le Concepteur Windows Form

		/// <summary> 
		/// Méthode requise pour la prise en charge du concepteur - ne modifiez pas
		/// le contenu de cette méthode avec l'éditeur de code.
		/// </summary>
		private void InitializeComponent() {
			this.btnValider = new System.Windows.Forms.Button();
			this.label1 = new System.Windows.Forms.Label();
			this.comboxAudioEngine = new System.Windows.Forms.ComboBox();
			this.label3 = new System.Windows.Forms.Label();
			this.comboDSD = new System.Windows.Forms.ComboBox();
			this.btnDefault = new System.Windows.Forms.Button();
			this.buttonOptimizeInstall = new System.Windows.Forms.Button();
			this.line2 = new System.Windows.Forms.Label();
			this.buttonClose = new System.Windows.Forms.Button();
			this.line1 = new System.Windows.Forms.Label();
			this.labelTitle = new System.Windows.Forms.Label();
			this.BorderLeft = new System.Windows.Forms.Label();
			this.BorderBottom = new System.Windows.Forms.Label();
			this.comboSkin = new System.Windows.Forms.ComboBox();
			this.label5 = new System.Windows.Forms.Label();
			this.imageSkinPreview = new System.Windows.Forms.Label();
			this.buttonControlPanel = new System.Windows.Forms.Button();
			this.buttonSoundCard = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// btnValider
			// 
			this.btnValider.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.btnValider.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.btnValider.Location = new System.Drawing.Point(401, 388);
			this.btnValider.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
			this.btnValider.Name = "btnValider";
			this.btnValider.Size = new System.Drawing.Size(109, 31);
			this.btnValider.TabIndex = 0;
			this.btnValider.Text = "&Save";
			this.btnValider.UseVisualStyleBackColor = true;
			this.btnValider.Click += new System.EventHandler(this.btnValider_Click);
			// 
			// label1
			// 
			this.label1.AutoSize = true;
			this.label1.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.label1.Location = new System.Drawing.Point(94, 89);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(101, 19);
			this.label1.TabIndex = 2;
			this.label1.Text = "&Audio engine:";
			// 
			// comboxAudioEngine
			// 
			this.comboxAudioEngine.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.comboxAudioEngine.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.comboxAudioEngine.FormattingEnabled = true;
			this.comboxAudioEngine.Location = new System.Drawing.Point(93, 110);
			this.comboxAudioEngine.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
			this.comboxAudioEngine.Name = "comboxAudioEngine";
			this.comboxAudioEngine.Size = new System.Drawing.Size(220, 27);
			this.comboxAudioEngine.TabIndex = 3;
			// 
			// label3
			// 
			this.label3.AutoSize = true;
			this.label3.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.label3.Location = new System.Drawing.Point(94, 145);
			this.label3.Name = "label3";
			this.label3.Size = new System.Drawing.Size(39, 19);
			this.label3.TabIndex = 6;
			this.label3.Text = "&Dsd:";
			// 
			// comboDSD
			// 
			this.comboDSD.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.comboDSD.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.comboDSD.FormattingEnabled = true;
			this.comboDSD.Location = new System.Drawing.Point(93, 168);
			this.comboDSD.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
			this.comboDSD.Name = "comboDSD";
			this.comboDSD.Size = new System.Drawing.Size(220, 27);
			this.comboDSD.TabIndex = 7;
			// 
			// btnDefault
			// 
			this.btnDefault.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.btnDefault.Location = new System.Drawing.Point(112, 389);
			this.btnDefault.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
			this.btnDefault.Name = "btnDefault";
			this.btnDefault.Size = new System.Drawing.Size(109, 31);
			this.btnDefault.TabIndex = 13;
			this.btnDefault.Text = "Defaul&t";
			this.btnDefault.UseVisualStyleBackColor = true;
			this.btnDefault.Click += new System.EventHandler(this.btnDefault_Click);
			// 
			// buttonOptimizeInstall
			// 
			this.buttonOptimizeInstall.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.buttonOptimizeInstall.Location = new System.Drawing.Point(374, 226);
			this.buttonOptimizeInstall.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
			this.buttonOptimizeInstall.Name = "buttonOptimizeInstall";
			this.buttonOptimizeInstall.Size = new System.Drawing.Size(220, 29);
			this.buttonOptimizeInstall.TabIndex = 10;
			this.buttonOptimizeInstall.Text = "&Optimize installation...";
			this.buttonOptimizeInstall.UseVisualStyleBackColor = true;
			this.buttonOptimizeInstall.Click += new System.EventHandler(this.ButtonOptimizeInstall_Click);
			// 
			// line2
			// 
			this.line2.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(160)))), ((int)(((byte)(160)))), ((int)(((byte)(160)))));
			this.line2.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.line2.Location = new System.Drawing.Point(73, 361);
			this.line2.Name = "line2";
			this.line2.Size = new System.Drawing.Size(552, 1);
			this.line2.TabIndex = 31;
			// 
			// buttonClose
			// 
			this.buttonClose.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.buttonClose.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.buttonClose.Location = new System.Drawing.Point(516, 388);
			this.buttonClose.Name = "buttonClose";
			this.buttonClose.Size = new System.Drawing.Size(109, 31);
			this.buttonClose.TabIndex = 1;
			this.buttonClose.Text = "&Close";
			this.buttonClose.UseVisualStyleBackColor = true;
			// 
			// line1
			// 
			this.line1.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(160)))), ((int)(((byte)(160)))), ((int)(((byte)(160)))));
			this.line1.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.line1.Location = new System.Drawing.Point(73, 74);
			this.line1.Name = "line1";
			this.line1.Size = new System.Drawing.Size(552, 1);
			this.line1.TabIndex = 33;
			// 
			// labelTitle
			// 
			this.labelTitle.AutoSize = true;
			this.labelTitle.BackColor = System.Drawing.SystemColors.Window;
			this.labelTitle.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.labelTitle.Font = new System.Drawing.Font("Corbel", 24F);
			this.labelTitle.Location = new System.Drawing.Point(91, 20);
			this.labelTitle.Name = "labelTitle";
			this.labelTitle.Size = new System.Drawing.Size(200, 39);
			this.labelTitle.TabIndex = 0;
			this.labelTitle.Text = "Configuration";
			// 
			// BorderLeft
			// 
			this.BorderLeft.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(178)))), ((int)(((byte)(163)))), ((int)(((byte)(112)))));
			this.BorderLeft.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.BorderLeft.Location = new System.Drawing.Point(0, 1);
			this.BorderLeft.Name = "BorderLeft";
			this.BorderLeft.Size = new System.Drawing.Size(47, 434);
			this.BorderLeft.TabIndex = 64;
			// 
			// BorderBottom
			// 
			this.BorderBottom.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(163)))), ((int)(((byte)(149)))), ((int)(((byte)(103)))));
			this.BorderBottom.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.BorderBottom.Location = new System.Drawing.Point(0, 436);
			this.BorderBottom.Name = "BorderBottom";
			this.BorderBottom.Size = new System.Drawing.Size(656, 57);
			this.BorderBottom.TabIndex = 65;
			// 
			// comboSkin
			// 
			this.comboSkin.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.comboSkin.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.comboSkin.FormattingEnabled = true;
			this.comboSkin.Location = new System.Drawing.Point(93, 226);
			this.comboSkin.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
			this.comboSkin.Name = "comboSkin";
			this.comboSkin.Size = new System.Drawing.Size(220, 27);
			this.comboSkin.TabIndex = 69;
			this.comboSkin.SelectedIndexChanged += new System.EventHandler(this.comboSkin_SelectedIndexChanged);
			// 
			// label5
			// 
			this.label5.AutoSize = true;
			this.label5.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.label5.Location = new System.Drawing.Point(96, 205);
			this.label5.Name = "label5";
			this.label5.Size = new System.Drawing.Size(42, 19);
			this.label5.TabIndex = 68;
			this.label5.Text = "&Skin:";
			// 
			// imageSkinPreview
			// 
			this.imageSkinPreview.BackColor = System.Drawing.SystemColors.Window;
			this.imageSkinPreview.Image = global::Valvinex.Properties.Resources.SkinSable;
			this.imageSkinPreview.Location = new System.Drawing.Point(144, 267);
			this.imageSkinPreview.Name = "imageSkinPreview";
			this.imageSkinPreview.Size = new System.Drawing.Size(109, 75);
			this.imageSkinPreview.TabIndex = 70;
			// 
			// buttonControlPanel
			// 
			this.buttonControlPanel.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.buttonControlPanel.Location = new System.Drawing.Point(374, 168);
			this.buttonControlPanel.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
			this.buttonControlPanel.Name = "buttonControlPanel";
			this.buttonControlPanel.Size = new System.Drawing.Size(220, 29);
			this.buttonControlPanel.TabIndex = 71;
			this.buttonControlPanel.Text = "Control panel Sound...";
			this.buttonControlPanel.UseVisualStyleBackColor = true;
			this.buttonControlPanel.Click += new System.EventHandler(this.buttonControlPanel_Click);
			// 
			// buttonSoundCard
			// 
			this.buttonSoundCard.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.buttonSoundCard.Location = new System.Drawing.Point(374, 110);
			this.buttonSoundCard.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
			this.buttonSoundCard.Name = "buttonSoundCard";
			this.buttonSoundCard.Size = new System.Drawing.Size(220, 29);
			this.buttonSoundCard.TabIndex = 72;
			this.buttonSoundCard.Text = "Sound card test...";
			this.buttonSoundCard.UseVisualStyleBackColor = true;
			this.buttonSoundCard.Click += new System.EventHandler(this.buttonSoundCard_Click);
			// 
			// FormConfig
			// 
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
			this.BackColor = System.Drawing.SystemColors.Window;
			this.ClientSize = new System.Drawing.Size(657, 493);
			this.Controls.Add(this.buttonSoundCard);
			this.Controls.Add(this.buttonControlPanel);
			this.Controls.Add(this.imageSkinPreview);
			this.Controls.Add(this.comboSkin);
			this.Controls.Add(this.label5);
			this.Controls.Add(this.BorderLeft);
			this.Controls.Add(this.BorderBottom);
			this.Controls.Add(this.line1);
			this.Controls.Add(this.labelTitle);
			this.Controls.Add(this.line2);
			this.Controls.Add(this.buttonClose);
			this.Controls.Add(this.buttonOptimizeInstall);
			this.Controls.Add(this.btnDefault);
			this.Controls.Add(this.comboDSD);
			this.Controls.Add(this.label3);
			this.Controls.Add(this.btnValider);
			this.Controls.Add(this.comboxAudioEngine);
			this.Controls.Add(this.label1);
			this.Font = new System.Drawing.Font("Corbel", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "formConfig";
			this.ShowIcon = false;
			this.ShowInTaskbar = false;
			this.Text = "Configuration...";
			this.Load += new System.EventHandler(this.frmConfig_Load);
			this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.frmConfig_Unload);
			this.ResumeLayout(false);
			this.PerformLayout();

		}
		#endregion

		private void frmConfig_Load(System.Object sender, System.EventArgs e) {
			// If Corbel is not installed, the font that was actually created reports another name,
			// so the form and title switch to Verdana at smaller sizes.
			if (this.Font.Name!="Corbel") {
				String fontName = "Verdana";
				
				this.Font = new System.Drawing.Font(fontName, 10F);
				this.labelTitle.Font = new System.Drawing.Font(fontName, 20F);
			}

			// Not mixable
			BorderLeft.BackColor = UserConfig.GetSkinColor(SkinColor.MenuBackground);
			BorderBottom.BackColor = UserConfig.GetSkinColor(SkinColor.BoxColor);

			//
			// Retreive engine from user config
			//
			Int32 i;
			UInt32 uRet;
			Boolean DeviceEnabled, DeviceIsDefault;
			AudioEngine audioEngine = null;

			UInt32 uEngineId = (UInt32) 0;
			
			// The chain of Id tests maps each Id to the same engine id. The first nonzero status
			// from GetAudioEngine stops the loop, so no higher id is queried after it.
			for (Int32 Id=0;Id!=6; Id++) {
			
				if (Id==0) {
					uEngineId = (UInt32) 0;
				}
				if (Id==1) {
					uEngineId = (UInt32) 1;
				}
				if (Id==2) {
					uEngineId = (UInt32) 2;
				}
				if (Id==3) {
					uEngineId = (UInt32) 3;
				}
				if (Id==4) {
					uEngineId = (UInt32) 4;
				}
				if (Id==5) {
					uEngineId = (UInt32) 5;
				}

				uRet = UserConfig.GetAudioEngine(uEngineId, out DeviceEnabled, out DeviceIsDefault);

				if (uRet != (UInt32)0) {
					break;
				}
				
				// Disabled engines are skipped, so combo indices do not match engine ids. For
				// example, if engine 1 is disabled, DirectSound (id 2) sits at index 1. The index
				// returned by Add is therefore used for selection.
				if (DeviceEnabled) {
					
					if (uEngineId == (UInt32) 0) {					
						audioEngine = new AudioEngine(uEngineId,"Wasapi", true);
					}
					if (uEngineId == (UInt32) 1) {					
						audioEngine = new AudioEngine(uEngineId,"MME", true);
					}
					if (uEngineId == (UInt32) 2) {					
						audioEngine = new AudioEngine(uEngineId,"DirectSound", true);
					}
					if (uEngineId == (UInt32) 3) {					
						audioEngine = new AudioEngine(uEngineId,"Wasapi shared", true);
					}
					if (uEngineId == (UInt32) 4) {					
						audioEngine = new AudioEngine(uEngineId,"Wasapi timer", true);
					}
					if (uEngineId == (UInt32) 5) {					
						audioEngine = new AudioEngine(uEngineId,"Wasapi hybrid", true);
					}
					i = comboxAudioEngine.Items.Add(audioEngine);
					
					// If several engines report being the default, the last one wins; if none
					// does, nothing is selected and Save leaves PlayMethod unchanged.
					if (DeviceIsDefault) {
						comboxAudioEngine.SelectedIndex = i;
					}
				}
				
			}
			
			// The DSD list always holds this single fixed entry and stays disabled.
			comboDSD.Items.Add("No DSD converter installed");
			comboDSD.SelectedIndex = 0;
			comboDSD.Enabled = false;

			//
			// Skin list
			//
			String CurrentSkin = UserConfig.SkinName;
			String SkinItemName = String.Empty;
			// Skin ids start at 1 and each id adds exactly one item, so SkinId - 1 is that item's
			// index. An empty name ends the list; if the current skin is not listed, nothing is
			// selected.
			Int32 SkinId = 1; // Sable
			while (true) {
				SkinItemName = UserConfig.ListSkinName(SkinId);
				if (SkinItemName == String.Empty) {
					// Not found, end of list
					break;
				}
				comboSkin.Items.Add(SkinItemName);
				if (SkinItemName == CurrentSkin) {
					// Member of list
					comboSkin.SelectedIndex = (SkinId - 1);
				}
				SkinId++;
			}

			// Security and Optimize.exe catch
			String OptCommandLine = PEB.ProcessFolderNT + "\\Optimize.exe";
			// The check uses the NT form of the program folder. Status 0 enables the button and
			// adds the shield; any other status disables it.
			UInt32 Status = WinNT.Exists(OptCommandLine);
			if (Status == 0) {
				// NTFS optimizer
				SendMessage(buttonOptimizeInstall.Handle, BCM_SETSHIELD, 0, 1);
				buttonOptimizeInstall.Enabled = true;
			} else {
				buttonOptimizeInstall.Enabled = false;
			}

			// Silence test if possiibility of WasaDiag execution
			if (WasaDiag() == 0) {
				buttonSoundCard.Enabled = true;
			} else {
				buttonSoundCard.Enabled = false;
			}

			if (uLeft!=-1) {
				Left = uLeft;
				Top = uTop;
			}
		}
		
		/// <summary>
		/// Runs on FormClosing, so the position is kept whether the dialog closes by Save, Close or
		/// Abort.
		/// </summary>
		private void frmConfig_Unload(System.Object sender, System.EventArgs e) {	
			uLeft = Left;
			uTop = Top;
		}
		
		/// <summary>
		/// The button's DialogResult is OK, so the dialog closes after this handler. With no skin
		/// selected, SelectedItem is null and null is written to SkinName.
		/// </summary>
		private void btnValider_Click(System.Object sender, System.EventArgs e) {
			AudioEngine audioEngine = (AudioEngine) comboxAudioEngine.SelectedItem;
			if (audioEngine != null) {
				UserConfig.PlayMethod = audioEngine.EngineID;
			}
			UserConfig.SkinName = (String) comboSkin.SelectedItem;
		}
		
		private void btnDefault_Click(System.Object sender, System.EventArgs e) {
			// Selects the first listed engine, which is not necessarily engine id 0. On an empty
			// list, setting index 0 throws ArgumentOutOfRangeException.
			comboxAudioEngine.SelectedIndex = 0;
		}
		
		//
		// Call Control Panel Sound
		//
		private void buttonControlPanel_Click(System.Object sender, System.EventArgs e) {
			// Opens mmsys.cpl through control.exe, started from the System32 folder.
			Kernel.Win32CreateProcess("control.exe", PEB.System32, "mmsys.cpl");
		}

		//
		// Install optimizer
		//
		private void ButtonOptimizeInstall_Click(System.Object sender, System.EventArgs e) {
			// Existence is checked again here using the DOS form of the path. A WriteAccessAllowed
			// status of 0 starts Optimize.exe /install through Win32CreateProcess; otherwise
			// Win32Execute is called with true. A launch status of 0 closes the dialog with Abort.
			String CommandLine = PEB.ProcessFolderDOS + "\\Optimize.exe";
			Boolean Existname = Win32api.Win32.Exists(CommandLine);
			if (Existname == false) {
				return;
			}
			UInt32 Status = Harmonizer.WriteAccessAllowed();
			if (Status == 0) {
				Status = Kernel.Win32CreateProcess("Optimize.exe", PEB.ProcessFolderDOS, "/install");
				if (Status == 0) {
					// Error, or user abort
					DialogResult = System.Windows.Forms.DialogResult.Abort;
					Close();
					return;
				}
			} else {
				Status =  Kernel.Win32Execute(CommandLine, "/install", true);
				if (Status == 0) {
					// Error, or user abort
					DialogResult = System.Windows.Forms.DialogResult.Abort;
					Close();
				}
			}
		}

		//
		// Install optimizer
		//
		private void ButtonOptimizeInstall_ClickA03(System.Object sender, System.EventArgs e) {
			
			String CommandLine = PEB.ProcessFolderDOS + "\\Optimize.exe";
			Boolean Existname = Win32api.Win32.Exists(CommandLine);
			if (Existname == false) {
				return;
			}
			UInt32 Status = Harmonizer.WriteAccessAllowed();
			if (Status == 0) {
				Status = Kernel.Win32Execute(CommandLine, "/install", false);
				if (Status == 0) {
					// Error, or user abort
					DialogResult = System.Windows.Forms.DialogResult.Abort;
					Close();
					return;
				}
			} else {
				Status = Kernel.Win32Execute(CommandLine, "/install", true);
				if (Status == 0) {
					// Error, or user abort
					DialogResult = System.Windows.Forms.DialogResult.Abort;
					Close();
				}
			}
		}

		//
		// Wasa Diag, for test sound card only
		//
		private UInt32 WasaDiag() {

			UInt32 Status;
			String ExeName, NtFolderPath, DosFolderPath;

			Status = RemoteWasadiag(out ExeName, out NtFolderPath, out DosFolderPath);
			
			// The status from RemoteWasadiag is replaced by the existence check; only the NT path
			// is tested.
			String WasaPath = NtFolderPath + "\\" + ExeName;
			Status = WinNT.Exists(WasaPath);
			if (Status != 0) {
				return Status;
			}

			return 0;
		}

		// User wants WasaDiag (test sound card)
		private static UInt32 RemoteWasadiag(out String ExeName, out String NtFolderPath, out String DosFolderPath) {

			String FolderArch;

			// IntPtr.Size is 8 in a 64-bit process, so a 64-bit host looks in its x64 subfolder
			// and a 32-bit host in x86. Always returns 0.
			if (IntPtr.Size==8) {
				FolderArch = "\\x64";
			} else {
				FolderArch = "\\x86";
			}

			String HostDosDir = PEB.ProcessFolderDOS + FolderArch;
			String HostNtDir = PEB.ProcessFolderNT + FolderArch;

			ExeName = "wasadiag.exe";
			DosFolderPath = HostDosDir;
			NtFolderPath =  HostNtDir;

			return 0;
		}
		
		private void buttonSoundCard_Click(System.Object sender, System.EventArgs e) {
			String ExeName, NtFolderPath, DosFolderPath;
			RemoteWasadiag(out ExeName, out NtFolderPath, out DosFolderPath);
			// Starts wasadiag.exe from the DOS path of the architecture folder, with no arguments.
			Kernel.Win32CreateProcess(ExeName, DosFolderPath, (String) null);
		}

		private void cboMaxBitDepth_SelectedIndexChanged(System.Object sender, System.EventArgs e)
		{
			//no operation
		}
		
		private void comboSkin_SelectedIndexChanged(System.Object sender, System.EventArgs e)
		{
			// Maps the combo index back to the 1-based skin id; index 1 asks for skin 2. With no
			// selection the index is -1, giving id 0. The preview is replaced only when the status
			// is nonzero.
			Int32 id = comboSkin.SelectedIndex + 1; // minimum 1
			Image imagePreview;
			Int32 Status = UserConfig.GetSkinPreview(id, out imagePreview);
			if (Status == 0) {
				// Unused
				return;
			}
			imageSkinPreview.Image = imagePreview;
		}
	}
}
