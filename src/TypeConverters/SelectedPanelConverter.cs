/*
 * Reference converter that offers only the ManagedPanel components held in the edited
 * PanelManager's ManagedPanels.
 */
using System;
using System.ComponentModel;
using FenveNor.ControlModel;

namespace TypeConverters
{
    public class SelectedPanelConverter : ReferenceConverter
    {
        public SelectedPanelConverter() : base(typeof(ManagedPanel)) { }

        protected override bool IsValueAllowed(ITypeDescriptorContext context, object value)
        {
            if (context != null)
            {
                // The instance is cast directly, so it must be a PanelManager.
                PanelManager PanelManager = (PanelManager)context.Instance;

                return PanelManager.ManagedPanels.Contains((ManagedPanel)value);
            }
            // Without a context, no panel is offered.
            return false;
        }
    }
}
