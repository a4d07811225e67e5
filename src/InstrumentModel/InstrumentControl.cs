/*
 * Panel that shows an instrument's icon, status text and progress bar, filling its container. Each
 * write-only property updates one child control and redraws it at once.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;


namespace FenveNor.InstrumentModel {
	public class InstrumentControl : UserControl {
		#region Data members
        private System.ComponentModel.IContainer components = null;
        protected System.Windows.Forms.PictureBox icon;
        protected System.Windows.Forms.Label text;
        protected System.Windows.Forms.ProgressBar progress;
		#endregion Data members

		#region Constructors
		/// <summary>
		/// Docks to fill the parent and allows a transparent back color.
		/// </summary>
		public InstrumentControl() : base() {
			this.InitializeComponent();
			this.Dock = System.Windows.Forms.DockStyle.Fill;
			this.SetStyle(ControlStyles.SupportsTransparentBackColor, true);
		}
		#endregion Constructors

		protected override void Dispose(bool disposing) {
			if (disposing && (components != null)) {
				components.Dispose();
			}
			base.Dispose(disposing);
        }

		/// <summary>
		/// The progress bar starts hidden when the panel loads, and ProgressVisible shows it.
		/// </summary>
		private void InstrumentPanel_Load(object sender, EventArgs e) {
			progress.Visible = false;
		}

		#region Properties
		/// <summary>
		/// Refresh repaints the child immediately rather than waiting for the next queued paint.
		/// </summary>
		public Bitmap Image {
			set {
				icon.Image = value;
				icon.Refresh();
			}
		}
		public string BodyText {
			set {
				text.Text = value;
				text.Refresh();
			}
		}
		public int ProgressMinimum {
			set {
				progress.Minimum = value;
				progress.Refresh();
			}
		}
		public int ProgressMaximum {
			set {
				progress.Maximum = value;
				progress.Refresh();
			}
		}
		/// <summary>
		/// ProgressBar throws ArgumentOutOfRangeException for a value outside Minimum to Maximum,
		/// so set the range before the value.
		/// </summary>
		public int ProgressValue {
			set {
				progress.Value = value;
				progress.Refresh();
			}
		}
		public bool ProgressVisible {
			set {
				progress.Visible = value;
				progress.Refresh();
			}
		}
		#endregion Properties


		#region Component Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
        private void InitializeComponent()
        {
            this.icon = new System.Windows.Forms.PictureBox();
            this.text = new System.Windows.Forms.Label();
            this.progress = new System.Windows.Forms.ProgressBar();
            ((System.ComponentModel.ISupportInitialize)(this.icon)).BeginInit();
            this.SuspendLayout();
            // 
            // icon
            // 
            this.icon.Location = new System.Drawing.Point(3, 3);
            this.icon.Name = "icon";
            this.icon.Size = new System.Drawing.Size(32, 32);
            this.icon.TabIndex = 0;
            this.icon.TabStop = false;
            // 
            // text
            // 
            this.text.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                        | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.text.Location = new System.Drawing.Point(41, 10);
            this.text.Name = "text";
            this.text.Size = new System.Drawing.Size(189, 60);
            this.text.TabIndex = 1;
            // 
            // progress
            // 
            this.progress.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.progress.Location = new System.Drawing.Point(3, 77);
            this.progress.Name = "progress";
            this.progress.Size = new System.Drawing.Size(227, 23);
            this.progress.TabIndex = 2;
            // 
            // InstrumentPanel
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.progress);
            this.Controls.Add(this.text);
            this.Controls.Add(this.icon);
            this.Name = "InstrumentPanel";
            this.Size = new System.Drawing.Size(233, 103);
            this.Load += new System.EventHandler(this.InstrumentPanel_Load);
            ((System.ComponentModel.ISupportInitialize)(this.icon)).EndInit();
            this.ResumeLayout(false);

        }
		#endregion Generated code
	}
}
