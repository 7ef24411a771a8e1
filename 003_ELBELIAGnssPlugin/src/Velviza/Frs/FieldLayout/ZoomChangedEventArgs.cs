/*
 * Event data for a zoom change. It holds the previous, current and maximum zoom plus direction and
 * extent flags, all freely settable and with no logic.
 */
using System;

namespace Velviza.Frs.FieldLayout;

public class ZoomChangedEventArgs : EventArgs
{
    #region Properties

    public double CurrentZoom { get; set; }
    public bool FromExtent { get; set; }
    public double MaxZoom { get; set; }
    public double PreviousZoom { get; set; }
    public bool ToExtent { get; set; }
    public bool ZoomingIn { get; set; }
    public bool ZoomingOut { get; set; }

    #endregion Properties
}
