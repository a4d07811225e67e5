/*
 * Option tab that adds a serial-port drop-down list to the base instrument options and mirrors the
 * list, the selected index and the selected item in fields. Set Ports first, because it clears the
 * selection, then set PortIndex or PortString. The combo box's change handler keeps the copies
 * current when the user picks a port.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using FenveNor.InstrumentModel;


namespace FenveNor.InstrumentModel.ApexModel {
	public class ApexOptionTab : InstrumentOptionTab {
		private GroupBox groupBox1;
		private ComboBox ports;
		/// <summary>
		/// -1 means no port is selected.
		/// </summary>
		private int portIndexCopy = -1;
		private string[] portsCopy;
		private string selectedItemCopy;

		#region Constructors
		public ApexOptionTab() : base() {
			InitializeComponent();
		}
		public ApexOptionTab(Instrument instrumentIn) : this() {
			instrument = instrumentIn;
		}
		#endregion Constructors

		#region Component Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent() {
            this.ports = new System.Windows.Forms.ComboBox();
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.groupBox1.SuspendLayout();
            this.SuspendLayout();
            // 
            // ports
            // 
            this.ports.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.ports.FormattingEnabled = true;
            this.ports.Location = new System.Drawing.Point(6, 19);
            this.ports.Name = "ports";
            this.ports.Size = new System.Drawing.Size(184, 21);
            this.ports.TabIndex = 1;
            this.ports.SelectedIndexChanged += new System.EventHandler(this.ports_SelectedIndexChanged);
            // 
            // groupBox1
            // 
            this.groupBox1.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.groupBox1.Controls.Add(this.ports);
            this.groupBox1.Location = new System.Drawing.Point(3, 55);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(234, 52);
            this.groupBox1.TabIndex = 2;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "Serial port";
            // 
            // ApexOptionTab
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.Controls.Add(this.groupBox1);
            this.Name = "ApexOptionTab";
            this.Controls.SetChildIndex(this.groupBox1, 0);
            this.groupBox1.ResumeLayout(false);
            this.ResumeLayout(false);

        }
		#endregion

		#region Properties
		public string[] Ports {
			get {
				return portsCopy;
			}
			set {
				// Clearing the items resets the selection and its copies, so set PortIndex or
				// PortString after this.
				ports.Items.Clear();
				portIndexCopy = -1;
				selectedItemCopy = null;
				if (value != null) {
					ports.Items.AddRange(value);
				}
				portsCopy = value;
			}
		}
		/// <summary>
		/// An index outside -1 to Items.Count-1 is ignored and leaves both the control and the copy
		/// as they were. An index of -1 clears the selection.
		/// </summary>
		public int PortIndex {
			get {
				return portIndexCopy;
			}
			set {
				if (value >= -1 & value < ports.Items.Count) {
					ports.SelectedIndex = value;
					portIndexCopy = value;
				}
			}
		}
		public string PortString {
			get {
				return selectedItemCopy;
			}
			set {
				// The copy is assigned after the combo box, so PortString reads back the assigned
				// value even when the list has no such item.
				ports.SelectedItem = value;
				selectedItemCopy = value;
			}
		}
		#endregion Properties

		#region Event handling
		private void ports_SelectedIndexChanged(object sender, System.EventArgs e) {
			portIndexCopy = ports.SelectedIndex;
			selectedItemCopy = (string)ports.SelectedItem;
		}
		#endregion Event handling
	}
}
