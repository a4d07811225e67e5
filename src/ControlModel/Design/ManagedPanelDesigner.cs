using System.Windows.Forms.Design;

namespace FenveNor.ControlModel.Design
{
	/// <summary>
	/// A ManagedPanel always fills its PanelManager, so the designer offers no moving or sizing.
	/// </summary>
	public class ManagedPanelDesigner : ScrollableControlDesigner
	{
		public override SelectionRules SelectionRules
		{
			get { return SelectionRules.Visible; }
		}
	}
}
