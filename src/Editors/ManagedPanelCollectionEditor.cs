/*
 * Collection editor whose added items are always created as ManagedPanel instances.
 */
using System;
using System.ComponentModel.Design;

using FenveNor.ControlModel;

namespace Editors
{
    public class ManagedPanelCollectionEditor : CollectionEditor
    {
        public ManagedPanelCollectionEditor(Type type) : base(type) { }
        protected override Type CreateCollectionItemType()
        {
            return typeof(ManagedPanel);
        }
    }
}
