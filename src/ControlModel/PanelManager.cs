using System;
using System.ComponentModel;
using System.Drawing.Design;
using System.Windows.Forms;

using Editors;
using TypeConverters;

namespace FenveNor.ControlModel
{
	/// <summary>
	/// Holds a set of ManagedPanels that fill it, and shows only the selected one.
	/// </summary>
	public class PanelManager : System.Windows.Forms.Control
	{
		private ManagedPanel selectedPanel = null;

		public PanelManager()
		{
			this.SetStyle(ControlStyles.SupportsTransparentBackColor, true);
		}

		/// <summary>
		/// The managed panels are the control's own Controls, so a panel added with Controls.Add is
		/// managed at once and clearing either collection clears both.
		/// </summary>
		[Editor( typeof( ManagedPanelCollectionEditor ), typeof( UITypeEditor ) )]
		[DesignerSerializationVisibility( DesignerSerializationVisibility.Content )]
		public ControlCollection ManagedPanels
		{
			get { return Controls; }
		}

		/// <summary>
		/// Index of the selected panel in ManagedPanels; -1 when none is selected.
		/// </summary>
		[Browsable(false)]
		[DesignerSerializationVisibility( DesignerSerializationVisibility.Hidden )]
		public int SelectedIndex
		{
			get { return (selectedPanel == null) ? -1 : Controls.IndexOf(selectedPanel); }
			set { SelectedPanel = (value == -1) ? null : (ManagedPanel)Controls[value]; }
		}

		[TypeConverter( typeof( SelectedPanelConverter ) )]
		public ManagedPanel SelectedPanel
		{
			get { return selectedPanel; }
			set
			{
				selectedPanel = value;
				foreach (Control panel in Controls)
				{
					panel.Visible = (panel == selectedPanel);
				}
			}
		}

		protected override void OnControlAdded( ControlEventArgs e )
		{
			base.OnControlAdded (e);
			// A new panel stays hidden until it is selected.
			e.Control.Visible = (e.Control == selectedPanel);
		}

		protected override void OnControlRemoved( ControlEventArgs e )
		{
			base.OnControlRemoved (e);
			if (e.Control == selectedPanel)
			{
				selectedPanel = null;
			}
		}
	}
}
