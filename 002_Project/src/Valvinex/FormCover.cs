/*
 * Resizable window showing the current album cover stretched over its client area, kept square
 * while the user drags its edges. WndProc rewrites the proposed rectangle of each WM_SIZING
 * message. Resize events restart a 330 ms timer that then fits the picture box to the client area.
 * Static fields remember position and size across instances, and load clamps them to the primary
 * screen's working area. UpdateCoverPicture can be called again to refresh the image and the album
 * title.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Valvinex
{
	/// <summary>
	/// Description résumée de frmCover.
	/// </summary>
	public class FormCover : Form
	{
		private const Int32 WM_SIZING = 0x214;

		// Param for edge
		private const Int32 WMSZ_LEFT = 1;
		private const Int32 WMSZ_RIGHT = 2;
		private const Int32 WMSZ_TOP = 3;
		private const Int32 WMSZ_BOTTOM = 6;

		/// <summary>
		/// Shared by all instances and saved on closing; -1 in uTop means nothing has been saved,
		/// so the designer size and placement apply.
		/// </summary>
		private static Int32 uLeft = -1;
		private static Int32 uTop = -1;
		private static Int32 uWidth = 429;
		private static Int32 uHeight = 451;

		private Int32 uBorderWidth;
		private Int32 uBorderHeight;

		private struct RECT
		{
			public Int32 Left;
			public Int32 Top;
			public Int32 Right;
			public Int32 Bottom;
		}

		/// <summary>
		/// Variable nécessaire au concepteur.
		/// </summary>
		private System.ComponentModel.IContainer components = null;
		private System.Windows.Forms.PictureBox pBoxCover;

		private System.Windows.Forms.Timer timerResize;

		public FormCover() {
			InitializeComponent();
			// Measured after InitializeComponent, so these are the frame sizes between the outer
			// window and its client area.
			uBorderWidth = Width - ClientSize.Width;
			uBorderHeight = Height - ClientSize.Height;
		}

		protected override void WndProc(ref Message m)
		{
			//
			// Wm_Sizing
			//
			if (m.Msg == WM_SIZING) {
				RECT r = (RECT) Marshal.PtrToStructure(m.LParam, typeof(RECT));  
				// Client width and height of the proposed rectangle. For example, dragging the
				// right edge to an outer width of 500 with a 16-pixel frame gives w = 484, so the
				// bottom is moved to make the client height 484 too.
				Int32 w = r.Right - r.Left - uBorderWidth;
				Int32 h = r.Bottom - r.Top - uBorderHeight;

				UInt32 wParam = (UInt32)((IntPtr)m.WParam);
				switch (wParam) {
					case WMSZ_LEFT:
					case WMSZ_RIGHT:
						// Square base on width
						r.Bottom = r.Top + uBorderHeight + w;
						break;
					case WMSZ_TOP:
					case WMSZ_BOTTOM:
						// Square base on height
						r.Right = r.Left + uBorderWidth + h;
						break;
					// Left-side corners move the left edge to match the height; the top-right
					// corner moves the top edge to match the width.
					case WMSZ_TOP + WMSZ_LEFT:
					case WMSZ_BOTTOM + WMSZ_LEFT:
						// Square base on height
						r.Left = r.Right - uBorderWidth - h;
						break;
					case WMSZ_TOP + WMSZ_RIGHT:
						// Square base on width
						r.Top = r.Bottom - uBorderHeight - w;
						break;
					case WMSZ_BOTTOM + WMSZ_RIGHT:
						// Square base on width
						r.Bottom = r.Top + uBorderHeight + w;
						break;
				}
				// Writes the adjusted rectangle back into the message buffer so Windows uses it.
				Marshal.StructureToPtr(r, m.LParam, true);

			}

			base.WndProc(ref m);
		}

		private void frmCover_Load(System.Object sender, System.EventArgs e) {

			// Resizer
			
			Icon = Valvinex.Properties.Resources.IconApplication;

			// Outer height minus width stays constant for a square client. For example, with 451 -
			// 429 = 22 and a working height of 1040, the maximum size is 1018 by 1040.
			Int32 uCSize = Height - Width;
			Int32 uWork, uBase, uTest;
			uWork = Screen.PrimaryScreen.WorkingArea.Height;
			uBase = uWork - uCSize;
			MaximumSize = new Size(uBase, uWork);
			

			// Screen the form
			if (uTop != -1) {
				uWork = Screen.PrimaryScreen.WorkingArea.Width;
				uTest = Screen.PrimaryScreen.WorkingArea.Height;
				// Pulls the saved window back inside the working area, moving it left or up first,
				// then clamping at 0.
				if (uLeft + uWidth > uWork) {
					uLeft = uWork - uWidth;
				}
				if (uTop + uHeight > uTest) {
					uTop = uTest - uHeight;
				}
				if (uLeft < 0) {
					uLeft = 0;
				}
				if (uTop < 0) {
					uTop = 0;
				}
				Location = new System.Drawing.Point(uLeft, uTop);
				Size = new System.Drawing.Size(uWidth, uHeight);
				pBoxCover.Size = ClientSize;
			}

			// Album cover
			UpdateCoverPicture();

			// Mode window normal
			WindowState = FormWindowState.Normal;
		}
		
		private void frmCover_Unload(System.Object sender, System.EventArgs e) {
						
			uLeft = Left;
			uTop = Top;
			uWidth = Width;
			uHeight = Height;
		}
		
		private void frmCover_Resize(System.Object sender, System.EventArgs e) {
			if (WindowState == FormWindowState.Minimized) {
				// Nothing to do
				// No resizing
				return;
			}
			// Turning the timer off and on restarts its interval, so the picture box is resized
			// only once the resizing has paused for 330 ms.
			timerResize.Enabled = false;
			timerResize.Enabled = true;
		}
		
		private void timerResize_Tick(System.Object sender, System.EventArgs e) {
			
			timerResize.Enabled = false;
			pBoxCover.Size = ClientSize;
		}

		public void UpdateCoverPicture() {

			// With no playlist cover, a built-in image is shown; a null or empty album name
			// becomes "Untitled" in the title bar.
			pBoxCover.Image = Playlist.Cover;
			if (pBoxCover.Image == null) {
				pBoxCover.Image = Valvinex.Properties.Resources.Blanck;
			}
			String s = IDTag.Album;
			if (s == null) {
				s = "Untitled";
			}
			if (s == String.Empty) {
				s = "Untitled";
			}
			Text = s;
		}
		
		/// <summary>
		/// Nettoyage des ressources utilisées.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Code généré par le Concepteur Windows Form
		/// <summary>
		/// Méthode requise pour la prise en charge du concepteur - ne modifiez pas
		/// le contenu de cette méthode avec l'éditeur de code.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			this.pBoxCover = new System.Windows.Forms.PictureBox();
			this.timerResize = new System.Windows.Forms.Timer(this.components);
			((System.ComponentModel.ISupportInitialize)(this.pBoxCover)).BeginInit();
			this.SuspendLayout();
			// 
			// pBoxCover
			// 
			this.pBoxCover.Location = new System.Drawing.Point(0, 0);
			this.pBoxCover.Name = "pBoxCover";
			this.pBoxCover.Size = new System.Drawing.Size(413, 413);
			this.pBoxCover.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
			this.pBoxCover.TabIndex = 0;
			this.pBoxCover.TabStop = false;
			// 
			// timerResize
			// 
			this.timerResize.Interval = 330;
			this.timerResize.Tick += new System.EventHandler(this.timerResize_Tick);
			// 
			// frmCover
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(413, 413);
			this.Controls.Add(this.pBoxCover);
			this.MaximizeBox = false;
			this.MinimumSize = new System.Drawing.Size(192, 214);
			this.Name = "formCover";
			this.Text = "frmCover";
			this.Load += new System.EventHandler(this.frmCover_Load);
			this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.frmCover_Unload);
			this.Resize += new System.EventHandler(this.frmCover_Resize);
			((System.ComponentModel.ISupportInitialize)(this.pBoxCover)).EndInit();
			this.ResumeLayout(false);

		}
		#endregion
	}
}
