using System;
using System.IO;
using System.Drawing;
using System.Windows.Forms;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Security;

namespace Project
{
	/// <summary>
	/// Description résumée de formConfig.
	/// </summary>
	public class formConfig : System.Windows.Forms.Form
	{
		#region -> Declarations
		//
		//ntdll.dll
		//

		[DllImport("ntdll.dll")]
		public static extern void RtlInitUnicodeString(out UNICODE_STRING DestinationString, IntPtr SourceString);


		//
		//kernel32.DLL
		//
		[DllImport("kernel32.dll")]
		private static extern uint GetLastError();

		//
		//	Shell32.DLL
		//
		const int BCM_FIRST = 0x1600;
		const int BCM_SETSHIELD = (BCM_FIRST + 0x000C);             //Elevated button

		[SuppressUnmanagedCodeSecurity]
		[DllImport("Shell32.dll", CharSet = CharSet.Unicode)]
		private static extern int ShellExecuteEx(ref SHELLEXECUTEINFO pExecInfo);


		[DllImport("user32", CharSet = CharSet.Unicode)]
		public static extern int SendMessage(IntPtr hWnd, int msg, int wParam, int lParam);

		//
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		private struct SHELLEXECUTEINFO
		{
			/// <summary>
			/// Field order mirrors the native SHELLEXECUTEINFOW layout; string members are raw
			/// pointers filled from UNICODE_STRING buffers instead of marshalled strings.
			/// </summary>
			public int cbSize;
			public uint fMask;
			public IntPtr hwnd;
			public IntPtr lpVerb;
			public IntPtr lpFile;
			public IntPtr lpParameters;
			public IntPtr lpDirectory;
			public uint nShow;
			public IntPtr hInstApp;
			public IntPtr lpIDList;
			public IntPtr lpClass;
			public IntPtr hkeyClass;
			public uint dwHotKey;
			public IntPtr hMonitor;
			public IntPtr hProcess;
		}

		//
		public struct UNICODE_STRING
		{
			public ushort Length;
			public ushort MaximumLength;
			public IntPtr Buffer;
		}


		//	
		public class AudioEngine
		{
			readonly string displayName;		// audio engine display name.
			readonly string engineName;			// unused
			readonly bool enabled;
			readonly uint engineID;

			public AudioEngine(uint EngineID, string DisplayName, bool Enabled)
			{
				engineID = EngineID;
				displayName = DisplayName;
				enabled = Enabled;
			}
			public string DisplayName
			{
				get { return displayName; }
			}

			public bool Enabled
			{
				get { return enabled; }
			}

			public uint EngineID
			{
				get { return engineID; }
			}
			public override string ToString()
			{
				return displayName;
			}
		}
		readonly IntPtr NULL = IntPtr.Zero;
		private static int uLeft = -1;
		private static int uTop = -1;
		#endregion

		#region -> form code
		/// <summary>
		/// Variable nécessaire au concepteur.
		/// </summary>
		private System.ComponentModel.IContainer components = null;
		private System.Windows.Forms.Button btnValider;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.ComboBox comboxAudioEngine;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.ComboBox comboxMaxBitDepth;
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
		private System.Windows.Forms.ComboBox comboAlbum;
		private System.Windows.Forms.Label label4;
		private System.Windows.Forms.ComboBox comboSkin;
		private System.Windows.Forms.Label label5;
		private System.Windows.Forms.Label imageSkinPreview;
		private System.Windows.Forms.Button buttonControlPanel;

		public formConfig()
		{
			InitializeComponent();
		}

		#region -> Win method
		//
		//	Form Load
		//
		private void frmConfig_Load(object sender, System.EventArgs e)
		{
			string Name;
			//__________________________________________
			Name = this.Font.Name;
			// Corbel is the designer font; if the system substituted another font, Verdana at
			// smaller sizes is used to keep the layout fitting.
			if (Name!= "Corbel")
			{
				Name = "Verdana";
				this.Font = new Font(Name, (float)10);
				labelTitle.Font = new Font(Name, (float)20);
			}
			////__________________________________________
			BorderLeft.BackColor = UserConfig.GetSkinColor(SkinColor.MenuBackground);
			BorderBottom.BackColor = UserConfig.GetSkinColor(SkinColor.BoxColor);
			//__________________________________________
			int index;
			uint result;
			bool enabled;
			bool Selected;
			AudioEngine engine = null;
			//__________________________________________________________
			uint EngineID = 0;
			//____________________________________________________________
			for (int i = 0; (i != (int)6); i++)
			{
				if (i == 0)
					EngineID = (uint)0;
				if (i == 1)
					EngineID = (uint)1;
				if (i == 2)
					EngineID = (uint)2;
				if (i == 3)
					EngineID = (uint)3;
				if (i == 4)
					EngineID = (uint)4;
				if (i == 5)
					EngineID = (uint)5;

				result = UserConfig.GetAudioEngine(EngineID, out enabled, out Selected);
				if (result != (uint)0)
					break;

				if (enabled)
				{
					if (EngineID == (uint)0)
						engine = new AudioEngine(EngineID, "Wasapi", true);
					//
					if (EngineID == (uint)1)
						engine = new AudioEngine(EngineID, "MME", true);
					//
					if (EngineID == (uint)2)
						engine = new AudioEngine(EngineID, "DirectSound", true);
					//
					if (EngineID == (uint)3)
						engine = new AudioEngine(EngineID, "Wasapi shared", true);
					//
					if (EngineID == (uint)4)
						engine = new AudioEngine(EngineID, "Wasapi timer", true);
					//
					if (EngineID == (uint)5)
						engine = new AudioEngine(EngineID, "Wasapi hybrid", true);

					index = comboxAudioEngine.Items.Add(engine);

					// When no engine reports Selected, the combo keeps no selection and Save would
					// read a null SelectedItem.
					if (Selected)
						comboxAudioEngine.SelectedIndex = index;
				}
			}
			//__________________________________________________
			comboxMaxBitDepth.Items.Add("16-bit");
			comboxMaxBitDepth.Items.Add("32-bit");
			//_____________________________________________
			int BitDepth = UserConfig.BitDepth;
			switch(BitDepth)
			{
				// Any stored bit depth other than 16 or 32 leaves the combo unselected, and Save
				// then leaves UserConfig.BitDepth unchanged.
				case (int)16:
					comboxMaxBitDepth.SelectedIndex = 0;
					break;
				case (int)32:
					comboxMaxBitDepth.SelectedIndex = 1;
					break;
			}
			//_____________________________________________
			comboxMaxBitDepth.Enabled = false;
			//
			string	ExecutablePath;
			string	FullPathName;
			string	SkinName;
			string	strName;
			int SkinIndex;

			int Retrogress;
			Retrogress = Mpeg.ffmpeg(out ExecutablePath);
			if (Retrogress == 1)
			{
				comboDSD.Items.Add("To PCM 176.4KHz 16-bit");
			}
			else
			{
				comboDSD.Items.Add("No DSD converter installed");
			}
			comboDSD.SelectedIndex = 0;
			comboDSD.Enabled = false;

			comboAlbum.Items.Add("Same level folders");
			comboAlbum.SelectedIndex = 0;
			comboAlbum.Enabled = false;

			SkinName = UserConfig.SkinName;
			strName = (string)"";
			// Skin numbering starts at 1 and ends at the first empty name, so combo index = skin
			// number - 1, e.g. skin 3 sits at index 2. comboSkin_SelectedIndexChanged relies on
			// this mapping.
			SkinIndex = 1;
			do
			{
				strName = UserConfig.ListSkinName(SkinIndex);
				if (strName == string.Empty)
					break;
				comboSkin.Items.Add(strName);
				if (strName == SkinName)
					comboSkin.SelectedIndex = (SkinIndex-1);
				SkinIndex = SkinIndex + 1;
			} while (true);


			//
			//__________________________________________________________
			if (uLeft != (int)-1)
			{
				this.Left = uLeft;
				this.Top = uTop;
			}
			//
			//	Optimize
			//
			SendMessage(buttonOptimizeInstall.Handle, BCM_SETSHIELD, 0, 1);	//	Elevated button
			
			//___________________
			FullPathName = Application.ExecutablePath;
			FullPathName = System.IO.Path.GetDirectoryName(FullPathName);
			// Load looks next to the application executable, while the click handler asks Win32
			// for the path; both must point to the same folder for the enabled state to match.
			FullPathName = FullPathName + @"\" + "optimize.exe";
			//___________________
			if (!File.Exists(FullPathName))
				buttonOptimizeInstall.Enabled = false;		//	disable button optimize install

			return;
		}
		//
		//
		private void frmConfig_Unload(object sender, System.EventArgs e)
		{
				//
			uLeft = this.Left;
			// Saved on FormClosing, so the next instance of the dialog reopens at the same place.
			uTop = this.Top;
		}
		//
		//	Validate form
		//
		private void btnValider_Click(object sender, System.EventArgs e)
		{
			AudioEngine engine = (AudioEngine)comboxAudioEngine.SelectedItem;
			// SelectedItem is null when the engine list is empty or nothing is selected, and this
			// line would then throw.
			UserConfig.PlayMethod = (UserConfig.AUDIO_METHOD)engine.EngineID;
			int Index;
			//
			Index = this.comboxMaxBitDepth.SelectedIndex;
			switch(Index)
			{
				case (int)0:
					UserConfig.BitDepth = (int)16;
					break;
				case (int)1:
					UserConfig.BitDepth = (int)32;
					break;
			}
			UserConfig.SkinName = (string)comboSkin.SelectedItem;
			return;
		}
		//	
		//	Reset
		//
		private void btnDefault_Click(object sender, System.EventArgs e)
		{
			comboxAudioEngine.SelectedIndex = 0;
			// Index 1 is "32-bit" in the order the items are added in Load.
			comboxMaxBitDepth.SelectedIndex = 1;
			return;
		}
		
		unsafe uint win32Execute(string FileName, string CommandLine, bool RunAsAdministrator)
		{
			SHELLEXECUTEINFO info = new SHELLEXECUTEINFO();
			//
			info.cbSize = sizeof(SHELLEXECUTEINFO);

			UNICODE_STRING DestinationString;
			// RtlInitUnicodeString does not copy the text: Buffer points at an unmanaged copy of
			// each string, which stays in place until it is freed after the ShellExecuteEx call.
			RtlInitUnicodeString(out DestinationString, Marshal.StringToHGlobalUni(FileName));
			info.lpFile = DestinationString.Buffer;
			//
			//	CommandLine
			//
			UNICODE_STRING DestinationCommandLine;
			RtlInitUnicodeString(out DestinationCommandLine, Marshal.StringToHGlobalUni(CommandLine));
			info.lpParameters = DestinationCommandLine.Buffer;

			if (RunAsAdministrator)
			{
				UNICODE_STRING DestinationRunas;
				RtlInitUnicodeString(out DestinationRunas, Marshal.StringToHGlobalUni("runas"));
				// With "runas" the shell asks for elevation through the consent prompt; when the
				// verb stays zero the default verb of the file is used.
				info.lpVerb = DestinationRunas.Buffer;	// Provides Run As Administrator
			}

			info.nShow = 1; // SW_SHOWNORMAL
			info.fMask = 0x00000400 | 0x00800000;       // SEE_MASK_FLAG_NO_UI | SEE_MASK_NOZONECHECKS

			int ReturnValue = ShellExecuteEx(ref info);
			UInt32 LastError = GetLastError();
			Marshal.FreeHGlobal(info.lpFile);
			Marshal.FreeHGlobal(info.lpParameters);
			Marshal.FreeHGlobal(info.lpVerb);
			//
			if (ReturnValue == 0)
			{
				//
				//
				// A failure is returned as an error code with the two top bits set, so any nonzero
				// value means failure and callers only test against zero. Example:
				// ERROR_FILE_NOT_FOUND (2) gives 52 | 0xC0000000 = 0xC0000034.
				UInt32 Win32Result = (UInt32)(1) | 0xC0000000;  //  other errors

				if (LastError == (UInt32)2)
					Win32Result = (UInt32)(52) | 0xC0000000;	// ERROR_FILE_NOT_FOUND
				if (LastError == (UInt32)8)
					Win32Result = (UInt32)(23) | 0xC0000000;	// ERROR_NOT_ENOUGH_MEMORY	
				if (LastError == (UInt32)1223)
					Win32Result = (UInt32)(576) | 0xC0000000;	// ERROR_CANCELLED

				return Win32Result;

			}
			return (UInt32)0;
		}

		//
		//
		//
		private void buttonOptimizeInstall_Click(object sender, System.EventArgs e)
		{
			string ExecutablePath;
			string FullPathName;
			//
			ExecutablePath = Win32.ExecutablePath();
			//
			FullPathName = ExecutablePath + @"\" + "optimize.exe";
			//__________________
			Boolean bRetVal;
			//
			//	FileExist
			//
			bRetVal = Win32.Exists(FullPathName);
			if (!bRetVal)
				return;

			UInt32 Retrogress;
			// A nonzero result means the current process cannot write where the installer works,
			// so the installer is started with "runas" to get elevation.
			Retrogress = IxraRia.Optimize.WriteAccessAllowed();
			//	=0		Delete write access authorized
			//	!=0		Delete write access NO AUTHORIZED

			if (Retrogress == 0)	//	Delete write access authorized
			{
				Retrogress = win32Execute(FullPathName, "/install", false);
				// 
				if (Retrogress == 0)
				{
					// Abort tells the caller the installer was launched, as opposed to OK from
					// Save or Cancel from Close.
					DialogResult = DialogResult.Abort;
					Close();
				}
			}
			else	//	Delete write access NO AUTHORIZED
			{
				Retrogress = win32Execute(FullPathName, "/install", true);
				//
				if (Retrogress == 0)
				{
					DialogResult = DialogResult.Abort;
					Close();
				}
			}


		}
		//
		//
		private void buttonControlPanel_Click(object sender, System.EventArgs e)
		{
			//_____________________________
			string	FullPathName;
			string	Arg;

			//_____________________________
			//
			FullPathName = @"control.exe";

			//
			ProcessStartInfo processInfo = new ProcessStartInfo();
			processInfo.FileName = FullPathName;
			Arg = @"mmsys.cpl";
			processInfo.Arguments = Arg;
			processInfo.CreateNoWindow = false;
			//
			try 
			{
				// Errors starting control.exe are ignored, so the button silently does nothing on
				// failure.
				Process.Start(processInfo);
			}
			catch
			{
			}
		}
		//
		//
		private void cboMaxBitDepth_SelectedIndexChanged(object sender, System.EventArgs e)
		{
		}
		//
		//
		private void comboSkin_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			int Index;

			Index = comboSkin.SelectedIndex;
			// Converts the zero-based combo index back to the one-based skin number used by
			// UserConfig.
			Index = Index + 1;
			//
			Image Image;
			int Retrogress;
			Retrogress = UserConfig.GetSkinPreview(Index,out Image);
			// A zero result leaves the previous preview image in place.
			if (Retrogress == 0)
				return;
			//
			imageSkinPreview.Image = Image;
			return;
		}
		#endregion
		/// <summary>
		/// Nettoyage des ressources utilisées.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}

			base.Dispose(disposing);
		}


		#region -> Code généré par le Concepteur Windows Form
		/// <summary>
		/// Méthode requise pour la prise en charge du concepteur - ne modifiez pas
		/// le contenu de cette méthode avec l'éditeur de code.
		/// </summary>
		private void InitializeComponent()
		{
			this.btnValider = new System.Windows.Forms.Button();
			this.label1 = new System.Windows.Forms.Label();
			this.comboxAudioEngine = new System.Windows.Forms.ComboBox();
			this.label2 = new System.Windows.Forms.Label();
			this.comboxMaxBitDepth = new System.Windows.Forms.ComboBox();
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
			this.comboAlbum = new System.Windows.Forms.ComboBox();
			this.label4 = new System.Windows.Forms.Label();
			this.comboSkin = new System.Windows.Forms.ComboBox();
			this.label5 = new System.Windows.Forms.Label();
			this.imageSkinPreview = new System.Windows.Forms.Label();
			this.buttonControlPanel = new System.Windows.Forms.Button();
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
			// label2
			// 
			this.label2.AutoSize = true;
			this.label2.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.label2.Location = new System.Drawing.Point(94, 147);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(145, 19);
			this.label2.TabIndex = 4;
			this.label2.Text = "Maximum &bit depth:";
			// 
			// comboxMaxBitDepth
			// 
			this.comboxMaxBitDepth.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.comboxMaxBitDepth.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.comboxMaxBitDepth.FormattingEnabled = true;
			this.comboxMaxBitDepth.Location = new System.Drawing.Point(93, 168);
			this.comboxMaxBitDepth.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
			this.comboxMaxBitDepth.Name = "comboxMaxBitDepth";
			this.comboxMaxBitDepth.Size = new System.Drawing.Size(220, 27);
			this.comboxMaxBitDepth.TabIndex = 5;
			this.comboxMaxBitDepth.SelectedIndexChanged += new System.EventHandler(this.cboMaxBitDepth_SelectedIndexChanged);
			// 
			// label3
			// 
			this.label3.AutoSize = true;
			this.label3.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.label3.Location = new System.Drawing.Point(94, 205);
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
			this.comboDSD.Location = new System.Drawing.Point(93, 226);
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
			this.buttonOptimizeInstall.Location = new System.Drawing.Point(374, 109);
			this.buttonOptimizeInstall.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
			this.buttonOptimizeInstall.Name = "buttonOptimizeInstall";
			this.buttonOptimizeInstall.Size = new System.Drawing.Size(220, 29);
			this.buttonOptimizeInstall.TabIndex = 10;
			this.buttonOptimizeInstall.Text = "&Optimize installation...";
			this.buttonOptimizeInstall.UseVisualStyleBackColor = true;
			this.buttonOptimizeInstall.Click += new System.EventHandler(this.buttonOptimizeInstall_Click);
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
			this.BorderBottom.Size = new System.Drawing.Size(656, 60);
			this.BorderBottom.TabIndex = 65;
			// 
			// comboAlbum
			// 
			this.comboAlbum.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.comboAlbum.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.comboAlbum.FormattingEnabled = true;
			this.comboAlbum.Location = new System.Drawing.Point(374, 168);
			this.comboAlbum.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
			this.comboAlbum.Name = "comboAlbum";
			this.comboAlbum.Size = new System.Drawing.Size(220, 27);
			this.comboAlbum.TabIndex = 67;
			// 
			// label4
			// 
			this.label4.AutoSize = true;
			this.label4.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.label4.Location = new System.Drawing.Point(377, 147);
			this.label4.Name = "label4";
			this.label4.Size = new System.Drawing.Size(145, 19);
			this.label4.TabIndex = 66;
			this.label4.Text = "&Album organization:";
			// 
			// comboSkin
			// 
			this.comboSkin.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.comboSkin.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.comboSkin.FormattingEnabled = true;
			this.comboSkin.Location = new System.Drawing.Point(374, 226);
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
			this.label5.Location = new System.Drawing.Point(377, 205);
			this.label5.Name = "label5";
			this.label5.Size = new System.Drawing.Size(42, 19);
			this.label5.TabIndex = 68;
			this.label5.Text = "&Skin:";
			// 
			// imageSkinPreview
			// 
			this.imageSkinPreview.BackColor = System.Drawing.SystemColors.Window;
			this.imageSkinPreview.Image = global::Project.Properties.Resources.SkinSable;
			this.imageSkinPreview.Location = new System.Drawing.Point(425, 267);
			this.imageSkinPreview.Name = "imageSkinPreview";
			this.imageSkinPreview.Size = new System.Drawing.Size(109, 75);
			this.imageSkinPreview.TabIndex = 70;
			// 
			// buttonControlPanel
			// 
			this.buttonControlPanel.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.buttonControlPanel.Location = new System.Drawing.Point(93, 284);
			this.buttonControlPanel.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
			this.buttonControlPanel.Name = "buttonControlPanel";
			this.buttonControlPanel.Size = new System.Drawing.Size(220, 29);
			this.buttonControlPanel.TabIndex = 71;
			this.buttonControlPanel.Text = "Control panel Sound...";
			this.buttonControlPanel.UseVisualStyleBackColor = true;
			this.buttonControlPanel.Click += new System.EventHandler(this.buttonControlPanel_Click);
			// 
			// formConfig
			// 
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
			this.BackColor = System.Drawing.SystemColors.Window;
			this.ClientSize = new System.Drawing.Size(657, 496);
			this.Controls.Add(this.buttonControlPanel);
			this.Controls.Add(this.imageSkinPreview);
			this.Controls.Add(this.comboSkin);
			this.Controls.Add(this.label5);
			this.Controls.Add(this.comboAlbum);
			this.Controls.Add(this.label4);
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
			this.Controls.Add(this.comboxMaxBitDepth);
			this.Controls.Add(this.label2);
			this.Controls.Add(this.btnValider);
			this.Controls.Add(this.comboxAudioEngine);
			this.Controls.Add(this.label1);
			this.Font = new System.Drawing.Font("Corbel", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
			this.MaximizeBox = false;
			this.Name = "formConfig";
			this.ShowInTaskbar = false;
			this.Text = "Configuration...";
			this.Load += new System.EventHandler(this.frmConfig_Load);
			this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.frmConfig_Unload);
			this.ResumeLayout(false);
			this.PerformLayout();

		}
		#endregion
		#endregion
	}
}
