/*
 * Keeps a scrollable panel filling its parent. Dock is forced to Fill and Anchor to None. Location
 * snaps back to the origin, and size follows the parent's client size. The panel may only be
 * placed inside a PanelManager.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;
using System.Drawing.Design;

using FenveNor.ControlModel.Design;

namespace FenveNor.ControlModel
{
	[ToolboxItem( false )]
	[Designer( typeof( ManagedPanelDesigner ) )]
	public class ManagedPanel : System.Windows.Forms.ScrollableControl
	{
		public ManagedPanel()
		{
			Dock = DockStyle.Fill;
			this.SetStyle(ControlStyles.ResizeRedraw, true);
			this.SetStyle(ControlStyles.SupportsTransparentBackColor, true);
		}

		[EditorBrowsable( EditorBrowsableState.Never ) ]
		[Browsable(false)]
		[DefaultValue(typeof(DockStyle), "Fill")]
		public override DockStyle Dock
		{
			get { return base.Dock; }
			// Any assigned value is ignored, so code and designers cannot undock the panel.
			set { base.Dock = DockStyle.Fill; }
		}

        [EditorBrowsable(EditorBrowsableState.Never)]
        [Browsable(false)]
        [DefaultValue(typeof(AnchorStyles), "None")]
		public override AnchorStyles Anchor
		{
		    get { return System.Windows.Forms.AnchorStyles.None; }
		    set { base.Anchor = AnchorStyles.None; }
		}

		protected override void OnLocationChanged( EventArgs e )
		{
			base.OnLocationChanged (e);
			Location = System.Drawing.Point.Empty;
		}

		protected override void OnSizeChanged( EventArgs e )
		{
			base.OnSizeChanged (e);

			// With no parent the panel collapses to zero size.
			if( Parent == null )
			{
				Size = System.Drawing.Size.Empty;
			}
			else
			{
				Size = Parent.ClientSize;
			}
		}

		protected override void OnParentChanged( EventArgs e )
		{
			// A null parent, as on removal, is allowed; any other non-PanelManager parent throws.
			if( !( Parent is PanelManager ) && Parent != null )
			{
				throw new ArgumentException( "Managed Panels may only be added to a Panel Manager." );
			}
			base.OnParentChanged( e );
		}
	}
}
