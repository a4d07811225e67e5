/*
 * Instrument display panel that uses InstrumentControl unchanged and adds nothing.
 */
using System.Windows.Forms;
using FenveNor.InstrumentModel;


namespace FenveNor.InstrumentModel.Cel24xModel {
	internal class Cel24XControl : InstrumentControl {
		public Cel24XControl() : base() {
		}
	}
}
