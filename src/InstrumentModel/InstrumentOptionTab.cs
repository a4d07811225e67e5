/*
 * Base options tab with a check box that turns searching on or off, its state mirrored in
 * activeInSearchCopy. ApexOptionTab adds its port list beside this group.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;


namespace FenveNor.InstrumentModel {
	public class InstrumentOptionTab : UserControl {
		#region Data members
		private System.ComponentModel.IContainer components = null;
		private GroupBox groupBox1;
		private CheckBox activeInSearch;

		/// <summary>
		/// Set only by the constructor that takes an instrument, and null otherwise.
		/// </summary>
		protected Instrument instrument = null;
		protected bool activeInSearchCopy;
		#endregion Data members

		#region Constructors
		public InstrumentOptionTab() : base() {
			InitializeComponent();
		}
		public InstrumentOptionTab(Instrument instrumentIn) : this() {
			this.instrument = instrumentIn;
		}
		#endregion Constructors

		#region Properties
		public virtual bool ActiveInSearch {
			get {
				return this.activeInSearchCopy;
			}
			// Setting Checked raises the change handler when the value differs, and the copy is
			// then set directly either way.
			set {
				this.activeInSearch.Checked = value;
				this.activeInSearchCopy = value;
			}
		}
		#endregion Properties

		#region Event handling
		/// <summary>
		/// Keeps the copy in step when the user clicks the box.
		/// </summary>
		private void activeInSearch_CheckedChanged(object sender, EventArgs e) {
			this.activeInSearchCopy = this.activeInSearch.Checked;
		}
		#endregion Event handling

		protected override void Dispose(bool disposing) {
			if (disposing && (components != null)) {
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		#region Component Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent() {
			this.groupBox1 = new System.Windows.Forms.GroupBox();
			this.activeInSearch = new System.Windows.Forms.CheckBox();
			this.groupBox1.SuspendLayout();
			this.SuspendLayout();
			// 
			// groupBox1
			// 
			this.groupBox1.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
			this.groupBox1.Controls.Add(this.activeInSearch);
			this.groupBox1.Location = new System.Drawing.Point(3, 3);
			this.groupBox1.Name = "groupBox1";
			this.groupBox1.Size = new System.Drawing.Size(234, 46);
			this.groupBox1.TabIndex = 0;
			this.groupBox1.TabStop = false;
			this.groupBox1.Text = "Instrument";
			// 
			// activeInSearch
			// 
			this.activeInSearch.AutoSize = true;
			this.activeInSearch.Location = new System.Drawing.Point(6, 19);
			this.activeInSearch.Name = "activeInSearch";
			this.activeInSearch.Size = new System.Drawing.Size(131, 17);
			this.activeInSearch.TabIndex = 0;
			this.activeInSearch.Text = "Search for instruments";
			this.activeInSearch.UseVisualStyleBackColor = true;
			this.activeInSearch.CheckedChanged += new System.EventHandler(this.activeInSearch_CheckedChanged);
			// 
			// InstrumentOptionTab
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.Controls.Add(this.groupBox1);
			this.Name = "InstrumentOptionTab";
			this.Size = new System.Drawing.Size(240, 150);
			this.groupBox1.ResumeLayout(false);
			this.groupBox1.PerformLayout();
			this.ResumeLayout(false);

		}

		#endregion
	}
}
