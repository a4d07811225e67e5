using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using FenveNor.InstrumentModel;


namespace FenveNor.InstrumentModel.Cel24xModel {
	/// <summary>
	/// Shows only the search checkbox from the base page.
	/// </summary>
	public class Cel24xOptionTab : InstrumentOptionTab {
		public Cel24xOptionTab() : base() {
			InitializeComponent();
		}

		#region Component Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent() {
			this.SuspendLayout();
			// 
			// Cel24xOptionTab
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.Name = "Cel24xOptionTab";
			this.ResumeLayout(false);
		}
		#endregion
    }
}
