using System.Windows.Forms;
using FenveNor.InstrumentModel;


namespace FenveNor.InstrumentModel.TuffModel {
	/// <summary>
	/// Uses the base status panel unchanged.
	/// </summary>
	internal class TuffControl : InstrumentControl {
		public TuffControl() : base() {
		}
	}
}
