using FenveNor.IniFileModel;


namespace FenveNor.InstrumentModel.TuffModel {
	/// <summary>
	/// The TUFF pump. Its link is not driven yet, so the base search never finds one; it keeps
	/// its name and its search setting.
	/// </summary>
	public class Tuff : Instrument {
		public Tuff() : base() {
			instrumentName = Strings.SRTuff.Tuff;
			activeInSearch = IniFile.ReadBool(IniFile.TUFF, IniFile.ACTIVE_IN_SEARCH, false);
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
				IniFile.WriteBool(IniFile.TUFF, IniFile.ACTIVE_IN_SEARCH, this.activeInSearch);
			}
		}
	}
}
