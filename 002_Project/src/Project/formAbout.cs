using System;
using System.Drawing;
using System.Windows.Forms;
using Project.Properties;

namespace Project {
    /// <summary>
    /// About dialog: the product name and version the main window shows, with the logo.
    /// </summary>
    public class formAbout : Form {
        private PictureBox pBoxLogo;
        private Label labelProduct;
        private Label labelVersion;
        private Button btnOK;

        public formAbout() {
            InitializeComponent();
        }

        private void InitializeComponent() {
            this.pBoxLogo = new System.Windows.Forms.PictureBox();
            this.labelProduct = new System.Windows.Forms.Label();
            this.labelVersion = new System.Windows.Forms.Label();
            this.btnOK = new System.Windows.Forms.Button();
            this.pBoxLogo.Location = new System.Drawing.Point(16, 16);
            this.pBoxLogo.Size = new System.Drawing.Size(64, 64);
            this.labelProduct.Location = new System.Drawing.Point(96, 20);
            this.labelProduct.Size = new System.Drawing.Size(240, 24);
            this.labelVersion.Location = new System.Drawing.Point(96, 48);
            this.labelVersion.Size = new System.Drawing.Size(240, 20);
            this.btnOK.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.btnOK.Location = new System.Drawing.Point(256, 88);
            this.btnOK.Size = new System.Drawing.Size(80, 28);
            this.btnOK.Text = "&OK";
            this.AcceptButton = this.btnOK;
            this.ClientSize = new System.Drawing.Size(352, 128);
            this.Controls.AddRange(new Control[] { this.pBoxLogo, this.labelProduct, this.labelVersion, this.btnOK });
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Load += new System.EventHandler(this.frmAbout_Load);
        }

        private void frmAbout_Load(object sender, EventArgs e) {
            Icon = Resources.IconApplication;
            pBoxLogo.Image = Resources.logo64x64;
            Text = "About " + ProductName;
            labelProduct.Text = ProductName;
            labelVersion.Text = "Version " + ProductVersion;
        }
    }
}
