using System;
using System.Drawing;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using Project.Properties;

namespace Project {
    public class formCover : Form {
        /// <summary>
        /// A uTop of -1 means no cover window has closed yet, so Load keeps the designer placement.
        /// These statics outlive each form.
        /// </summary>
        private static int uLeft = -1;
        private static int uTop = -1;
        private static int uWidth = 429;
        private static int uHeight = 451;
        private const int WM_SIZING = 0x0214;
        private const int WMSZ_LEFT = 1;
        private const int WMSZ_RIGHT = 2;
        private const int WMSZ_TOP = 3;
        private const int WMSZ_BOTTOM = 6;

        [StructLayout(LayoutKind.Sequential)]
        private struct RECT {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }

        private System.ComponentModel.IContainer components;
        private PictureBox pBoxCover;
        private Timer timerResize;
        private int uBorderWidth;
        private int uBorderHeight;

        protected override void Dispose(bool disposing) {
            if(disposing && components != null) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent() {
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
            // formCover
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

        public formCover() {
            InitializeComponent();
            // Frame sizes are measured once here. WM_SIZING uses them to turn window rectangles
            // into client sizes.
            this.uBorderWidth = this.Width - ClientSize.Width;
            this.uBorderHeight = this.Height - ClientSize.Height;
        }

        protected override void WndProc(ref Message m) {
            // WM_SIZING passes the drag rectangle in lParam; rewriting it before base handling
            // keeps the client area square. The edge being dragged decides which side moves.
            // Dragging the right edge to a client width of 500 sets Bottom so the client height is
            // also 500.
            if(m.Msg == WM_SIZING) {
                RECT rc = (RECT)Marshal.PtrToStructure(m.LParam, typeof(RECT));
                int w = rc.Right - rc.Left - uBorderWidth;
                int h = rc.Bottom - rc.Top - uBorderHeight;
                uint lwParam = (uint)(int)m.WParam;
                switch(lwParam) {
                    case WMSZ_LEFT:
                    case WMSZ_RIGHT:
                        rc.Bottom = rc.Top + uBorderHeight + w;
                        break;
                    case WMSZ_TOP:
                    case WMSZ_BOTTOM:
                        rc.Right = rc.Left + uBorderWidth + h;
                        break;
                    case (WMSZ_LEFT + WMSZ_TOP):
                    case (WMSZ_LEFT + WMSZ_BOTTOM):
                        rc.Left = rc.Right - uBorderWidth - h;
                        break;
                    case (WMSZ_RIGHT + WMSZ_TOP):
                        rc.Top = rc.Bottom - uBorderHeight - w;
                        break;
                    case (WMSZ_RIGHT + WMSZ_BOTTOM):
                        rc.Bottom = rc.Top + uBorderHeight + w;
                        break;
                }
                Marshal.StructureToPtr(rc, m.LParam, true);
            }
            base.WndProc(ref m);
        }

        private void frmCover_Load(object sender, EventArgs e) {
            Icon = Resources.IconApplication;

            // d is frame height minus frame width. Capping the width at working-area height minus
            // d keeps a square window within the screen height.
            int d = this.Height - this.Width;
            int h, w_min, w_max;
            h = Screen.PrimaryScreen.WorkingArea.Height;
            w_min = h - d;
            this.MaximumSize = new System.Drawing.Size(w_min, h);

            if(uTop != -1) {
                w_max = Screen.PrimaryScreen.WorkingArea.Width;
                h = Screen.PrimaryScreen.WorkingArea.Height;
                // Right and bottom overflow are clamped before left and top, so a window larger
                // than the working area still starts at 0.
                if(uLeft + uWidth > w_max) {
                    uLeft = w_max - uWidth;
                }
                if(uTop + uHeight > h) {
                    uTop = h - uHeight;
                }
                if(uLeft < 0) {
                    uLeft = 0;
                }
                if(uTop < 0) {
                    uTop = 0;
                }

                Location = new System.Drawing.Point(uLeft, uTop);
                Size = new Size(uWidth, uHeight);
                // The picture box is set here at once, since the debounced Resize would leave the
                // old size showing briefly.
                pBoxCover.Size = ClientSize;
            }
            UpdateCoverPicture();
            WindowState = FormWindowState.Normal;
        }

        private void frmCover_Unload(object sender, EventArgs e) {
            uLeft = this.Left;
            uTop = this.Top;
            uWidth = this.Width;
            uHeight = this.Height;
        }

        private void frmCover_Resize(object sender, EventArgs e) {
            if(WindowState == FormWindowState.Minimized) {
                return;
            }
            // Restarting the timer debounces resizing: the picture box follows only 330 ms after
            // the last Resize. Minimized windows are skipped so their tiny client size is never
            // applied.
            timerResize.Enabled = false;
            timerResize.Enabled = true;
        }

        private void timerResize_Tick(object sender, EventArgs e) {
            timerResize.Enabled = false;
            pBoxCover.Size = ClientSize;
        }

        public void UpdateCoverPicture() {
            pBoxCover.Image = Playlist.Cover;
            if(pBoxCover.Image == null) {
                pBoxCover.Image = Resources.Blanck;
            }
            string album = IDTag.Album;
            // Null and empty album names both show as "Untitled".
            if(album == null) {
                album = "Untitled";
            }
            if(album == string.Empty) {
                album = "Untitled";
            }
            this.Text = album;
        }
    }
}
