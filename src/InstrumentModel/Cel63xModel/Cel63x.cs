using FenveNor.IniFileModel;


namespace FenveNor.InstrumentModel.Cel63xModel {
	/// <summary>
	/// The CEL-63X meter. Its link is not driven yet, so the base search never finds one; it keeps
	/// its name and its search setting.
	/// </summary>
	public class Cel63x : Instrument {
		public Cel63x() : base() {
			instrumentName = Strings.SRCel63x.Cel63x;
			activeInSearch = IniFile.ReadBool(IniFile.CEL_63X, IniFile.ACTIVE_IN_SEARCH, false);
		}

		protected override InstrumentOptionTab OptionTab {
			get {
				return new InstrumentOptionTab(this) {
					ActiveInSearch = this.activeInSearch
				};
			}
			set {
				if (value == null) return;
				this.activeInSearch = value.ActiveInSearch;
				IniFile.WriteBool(IniFile.CEL_63X, IniFile.ACTIVE_IN_SEARCH, this.activeInSearch);
			}
		}
	}
}
