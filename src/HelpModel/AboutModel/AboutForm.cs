/*
 * Shows a dialog with a two-column details list of the application name, part number and version,
 * plus an OK button. InitializeComponent builds the controls from resources and hooks Load to
 * AboutForm_Load, which fills the list. The nested list view widens its last column on every paint
 * so the description column reaches the right edge.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using FenveNor.ResourceModel;
using FenveNor.Strings;
using FenveNor.VersionModel;

namespace FenveNor.HelpModel.AboutModel
{
    /// <summary>
    /// Summary description for AboutForm.
    /// </summary>
    public class AboutForm : Form
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components;
        /// <summary>
        /// Set as the form's AcceptButton with DialogResult.OK, so pressing Enter or clicking it
        /// closes the dialog with OK.
        /// </summary>
        private System.Windows.Forms.Button ok;
        private AutoSizeListView infoList;
        private System.Windows.Forms.ColumnHeader itemHeader;
        private System.Windows.Forms.ColumnHeader descriptionHeader;

        public AboutForm()
        {
            //
            // Required for Windows Form Designer support
            //
            InitializeComponent();
        }

        private void AboutForm_Load(object sender, System.EventArgs e)
        {
            // Appends to the caption already applied from resources in InitializeComponent, so a
            // resource caption "X" becomes "X " followed by the product name.
            this.Text = this.Text + " " + Application.ProductName;

            // Build window icon
            Icon applicationIcon = Resource.GetIcon(@"Icons.ApplicationIcon.ico");
            // The designer sets Icon to null, so without the resource icon the form keeps that
            // default.
            if (applicationIcon != null)
            {
                this.Icon = applicationIcon;
            }

            try
            {
                // In a try / finally block to prevent any performance issues 
                // if any of the code throws errors
                infoList.SuspendLayout();

                // Clear existing item if present
                infoList.Items.Clear();

                // Add all the details to the listbox
                ListViewItem item = new ListViewItem(SRGeneral.Application);
                // Each row puts the label in the first column and the value as a subitem, matching
                // the itemHeader then descriptionHeader column order.
                item.SubItems.Add(Application.ProductName);
                infoList.Items.Add(item);

                // Add part number
                item = new ListViewItem(SRGeneral.PartNumber);
                // The part number is the drawing number of VersionClass, not read from assembly
                // attributes.
                item.SubItems.Add(VersionClass.DRAWING_NUMBER);
                infoList.Items.Add(item);

                // Add version
                item = new ListViewItem(SRGeneral.Version);
                item.SubItems.Add(VersionClass.Version);
                infoList.Items.Add(item);
            }
            catch (Exception)
            {
            }
            finally
            {
                // Runs even when an add throws, so the list never stays with layout suspended.
                infoList.ResumeLayout();
            }
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose( bool disposing )
        {
            // Child components are disposed only on an explicit Dispose; the finalizer path skips
            // them.
            if( disposing )
            {
                if ( components != null )
                {
                    components.Dispose();
                }
            }
            base.Dispose( disposing );
        }

        #region Windows Form Designer generated code
        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(AboutForm));
            this.ok = new System.Windows.Forms.Button();
            this.infoList = new FenveNor.HelpModel.AboutModel.AboutForm.AutoSizeListView();
            this.itemHeader = new System.Windows.Forms.ColumnHeader();
            this.descriptionHeader = new System.Windows.Forms.ColumnHeader();
            this.SuspendLayout();
            // 
            // ok
            // 
            this.ok.AccessibleDescription = null;
            this.ok.AccessibleName = null;
            resources.ApplyResources(this.ok, "ok");
            this.ok.BackgroundImage = null;
            this.ok.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.ok.Font = null;
            this.ok.Name = "ok";
            this.ok.UseVisualStyleBackColor = true;
            // 
            // infoList
            // 
            this.infoList.AccessibleDescription = null;
            this.infoList.AccessibleName = null;
            resources.ApplyResources(this.infoList, "infoList");
            this.infoList.BackgroundImage = null;
            this.infoList.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.itemHeader,
            this.descriptionHeader});
            this.infoList.Font = null;
            this.infoList.GridLines = true;
            this.infoList.Name = "infoList";
            this.infoList.UseCompatibleStateImageBehavior = false;
            this.infoList.View = System.Windows.Forms.View.Details;
            // 
            // itemHeader
            // 
            resources.ApplyResources(this.itemHeader, "itemHeader");
            // 
            // descriptionHeader
            // 
            resources.ApplyResources(this.descriptionHeader, "descriptionHeader");
            // 
            // AboutForm
            // 
            this.AcceptButton = this.ok;
            this.AccessibleDescription = null;
            this.AccessibleName = null;
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackgroundImage = null;
            this.Controls.Add(this.infoList);
            this.Controls.Add(this.ok);
            this.Font = null;
            this.Icon = null;
            this.Name = "AboutForm";
            this.Load += new System.EventHandler(this.AboutForm_Load);
            this.ResumeLayout(false);

        }
        #endregion

        /// <summary>
        /// Stretches the last column in Details view to the list's width, repeated on each paint so
        /// it follows resizing.
        /// </summary>
        private class AutoSizeListView : ListView
        {
            protected override void WndProc(ref Message m)
            {
                if (!DesignMode)
                {
                    // The -2 size has been creating a 'handle is not created' exception in design mode...
                    switch (m.Msg)
                    {
                        case 0xf: //WM_PAINT :
                            // The count check keeps Columns[Columns.Count - 1] from indexing -1
                            // when no columns exist.
                            if ((View == View.Details) && (Columns.Count > 0)) 
                            {
                                // A width of -2 makes WinForms size the last column to fill the
                                // remaining client width.
                                Columns[Columns.Count - 1].Width = -2;
                            }
                            break;
                    }
                }
                // Always forwarded, so painting and every other message go through normal ListView
                // handling.
                base.WndProc (ref m);
            }
        }
    }
}
