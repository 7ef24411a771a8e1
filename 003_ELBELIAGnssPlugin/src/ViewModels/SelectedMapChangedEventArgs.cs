/*
 * Carries the previous and the new selected map for SelectedItemChanged. Changed is true only when
 * the two items differ, and both properties can be reassigned after construction.
 */
using System;
using ELBELIA.Alta.ViewModels.Maps;

namespace ELBELIA.Gnss.Plugin.ViewModels
{
    public class SelectedMapChangedEventArgs : EventArgs
    {
        public SelectedMapChangedEventArgs(MapInfoViewModel oldSelectedItem, MapInfoViewModel selectedItem)
        {
            NewSelectedItem = selectedItem;
            OldSelectedItem = oldSelectedItem;
        }

        public bool Changed => NewSelectedItem != OldSelectedItem;

        public MapInfoViewModel NewSelectedItem { get; set; }
        public MapInfoViewModel OldSelectedItem { get; set; }
    }
}
