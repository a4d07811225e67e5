/*
 * Shows a drop-down list of serial ports on an instrument option tab and mirrors the list, the
 * selected index and the selected text in private fields, which the public getters return instead
 * of reading the combo box. The selection-changed handler keeps those copies current. Ports should
 * be set before PortIndex or PortString, because both rely on the items already being loaded.
 */
using System;
using System.Windows.Forms;

namespace FenveNor.InstrumentModel.Cel35xModel
{
    public class Cel35xOptionTab : InstrumentOptionTab
    {
        private GroupBox groupBox1;
        private ComboBox ports;

        public Cel35xOptionTab() : base()
        {
            //This call is required by the designer.
            InitializeComponent();
        }

        public Cel35xOptionTab(Instrument instrumentIn) : this()
        {
            instrument = instrumentIn;
        }

        private void InitializeComponent()
        {
            this.ports = new ComboBox();
            this.groupBox1 = new GroupBox();
            this.groupBox1.SuspendLayout();
            SuspendLayout();
            //
            //ports
            //
            this.ports.DropDownStyle = ComboBoxStyle.DropDownList;
            this.ports.FormattingEnabled = true;
            this.ports.Location = new System.Drawing.Point(6, 19);
            this.ports.Name = "ports";
            this.ports.Size = new System.Drawing.Size(184, 21);
            this.ports.TabIndex = 1;
            this.ports.SelectedIndexChanged += this.ports_SelectedIndexChanged;
            //
            //groupBox1
            //
            this.groupBox1.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            this.groupBox1.Controls.Add(this.ports);
            this.groupBox1.Location = new System.Drawing.Point(3, 55);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(234, 52);
            this.groupBox1.TabIndex = 2;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "Serial port";
            //
            //Cel35xOptionTab
            //
            AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.Controls.Add(this.groupBox1);
            this.Name = "Cel35xOptionTab";
            Controls.SetChildIndex(this.groupBox1, 0);
            this.groupBox1.ResumeLayout(false);
            ResumeLayout(false);
        }

        #region "Public members"

        public string[] Ports
        {
            get { return portsCopy; }
            set
            {
                // Clearing the items also clears the selection and its copies.
                this.ports.Items.Clear();
                portIndexCopy = -1;
                selectedItemCopy = null;
                if (value != null)
                {
                    this.ports.Items.AddRange(value);
                }

                portsCopy = value;
            }
        }

        public int PortIndex
        {
            get { return portIndexCopy; }
            set
            {
                // Accepts -1 for no selection up to the last item; with three ports, a value of 3
                // is ignored and the old index is kept.
                if (value >= -1 & value < this.ports.Items.Count)
                {
                    this.ports.SelectedIndex = value;
                    portIndexCopy = value;
                }
            }
        }

        public string PortString
        {
            get { return selectedItemCopy; }
            set
            {
                this.ports.SelectedItem = value;
                // Runs after any selection-changed update, so the copy ends as the given string.
                selectedItemCopy = value;
            }
        }

        #endregion

        #region "Private members"


        private string[] portsCopy;
        private string selectedItemCopy;
        private int portIndexCopy = -1;

        private void ports_SelectedIndexChanged(object sender, EventArgs e)
        {
            portIndexCopy = this.ports.SelectedIndex;
            selectedItemCopy = (string)this.ports.SelectedItem;
        }

        #endregion
    }
}
