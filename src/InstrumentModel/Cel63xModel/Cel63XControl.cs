using System.Windows.Forms;
using FenveNor.InstrumentModel;


namespace FenveNor.InstrumentModel.Cel63xModel {
	/// <summary>
	/// Uses the base status panel unchanged.
	/// </summary>
	internal class Cel63XControl : InstrumentControl {
		public Cel63XControl() : base() {
		}
	}
}
