/*
 * Instrument display panel that uses InstrumentControl unchanged and adds no members.
 */
using System.Windows.Forms;
using FenveNor.InstrumentModel;


namespace FenveNor.InstrumentModel.ApexModel {
	internal class ApexControl : InstrumentControl {
		public ApexControl() : base() {
		}
	}
}
