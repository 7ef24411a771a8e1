/*
 * Tracks a grid's zoom level and reports each change through a ZoomChanged callback. Zooming in is
 * capped at MaximumZoom unless the view is at extent, and zooming out is refused at extent or
 * below MinimumZoom. Extent mode keeps separate X and Y factors from SetZoomToExtent; normal zoom
 * sets both axes to the same value.
 */
using System;
using Velviza.Frs.FieldLayout;

namespace ELBELIA.Gnss.Plugin.Views
{
  /// <summary>
  /// This Class Zooms in or out  of the Grid.
  /// </summary>
  public class Zoom
  {
    #region Instance Fields

    private double _currentZoom;
    private double _minimumZoom;
    #endregion

    #region Constructors

    public Zoom()
    {
      CurrentZoom = 1;
    }

    #endregion

    #region Instance Properties

    public bool AtExtent { get; private set; }

    /// <summary>
    /// The setter forwards to ZoomIn for a larger value and ZoomOut otherwise, so a refused value
    /// leaves the zoom unchanged. An equal value goes to ZoomOut and is raised again as a zoom-out.
    /// </summary>
    public double CurrentZoom
    {
      get => _currentZoom;
      set
      {
        if (value > _currentZoom)
        {
          ZoomIn(value);
        }
        else
        {
          ZoomOut(value);
        }
      }
    }

    public double MaximumZoom { get; set; }

    /// <summary>
    /// Raising the minimum above the current zoom asks for a zoom-in to the minimum, which ZoomIn
    /// refuses if that reaches MaximumZoom outside extent mode.
    /// </summary>
    public double MinimumZoom
    {
      get => _minimumZoom;
      set
      {
        _minimumZoom = value;
        if (CurrentZoom < _minimumZoom)
        {
          CurrentZoom = MinimumZoom;
        }
      }
    }

    public double XAxisZoom { get; private set; }

    public double YAxisZoom { get; private set; }

    /// <summary>
    /// Event on the change of zoom values.
    /// Subscription required
    /// </summary>
    public EventHandler<ZoomChangedEventArgs> ZoomChanged { get; set; }

    #endregion

    #region Instance Methods

    /// <summary>
    /// The zoom change is asked for while AtExtent still has its old value, so from extent a lower
    /// zoom is refused by ZoomOut. Both axes are set to zoom either way.
    /// </summary>
    public void SetZoom(double zoom)
    {
      CurrentZoom = zoom;
      XAxisZoom = zoom;
      YAxisZoom = zoom;
      AtExtent = false;
    }

    /// <summary>
    /// Does not touch CurrentZoom; the handler is told to draw the whole field.
    /// </summary>
    public void SetZoomToExtent(double zoomValueOfXAxis, double zoomValueOfYAxis)
    {
      XAxisZoom = zoomValueOfXAxis;
      YAxisZoom = zoomValueOfYAxis;
      AtExtent = true;

      // Drawing the entire field Field.
      ZoomChanged?.Invoke(this, new ZoomChangedEventArgs { ToExtent = true, MaxZoom = MaximumZoom });
    }

    /// <summary>
    /// This method Zoom-In
    /// </summary>
    public bool ZoomIn(double newZoom)
    {
      // Outside extent mode a value at or above the maximum is refused; in extent mode any value
      // is accepted and AtExtent stays set.
      if (!AtExtent && newZoom >= MaximumZoom)
      {
        return false;
      }

      // Raising zoom in event
      var args = new ZoomChangedEventArgs { ZoomingIn = true, FromExtent = AtExtent, PreviousZoom = _currentZoom };
      YAxisZoom = XAxisZoom = _currentZoom = newZoom;

      if (ZoomChanged != null)
      {
        args.CurrentZoom = CurrentZoom;
        args.MaxZoom = MaximumZoom;
        ZoomChanged(this, args);
      }

      return true;
    }

    /// <summary>
    /// This Method Zoom-out.
    /// </summary>
    public bool ZoomOut(double newZoom)
    {
      // A zoom of exactly MinimumZoom is still accepted.
      if (AtExtent || newZoom < MinimumZoom)
      {
        return false;
      }

      // Raising zoom out.
      var args = new ZoomChangedEventArgs { ZoomingOut = true, PreviousZoom = _currentZoom };
      YAxisZoom = XAxisZoom = _currentZoom = newZoom;

      if(ZoomChanged!=null)
      {
        args.CurrentZoom = newZoom;
        args.MaxZoom = MaximumZoom;
        ZoomChanged(this, args);
      }
      
      return true;
    }

    /// <summary>
    /// Assigns the maximum directly, skipping ZoomIn's cap check, and always leaves extent mode.
    /// </summary>
    public void ZoomToMax()
    {
      // Values within float.Epsilon of the maximum count as already at it, so no event is raised.
      if (Math.Abs(CurrentZoom - MaximumZoom) > float.Epsilon)
      {
        // Raising zoom to max event.
        var args = new ZoomChangedEventArgs { ZoomingIn = true, FromExtent = AtExtent, PreviousZoom = CurrentZoom };
        YAxisZoom = XAxisZoom = _currentZoom = MaximumZoom;
        AtExtent = false;

        if(ZoomChanged!=null)
        {
          args.CurrentZoom = CurrentZoom;
          args.MaxZoom = MaximumZoom;
          ZoomChanged(this, args);
        }
      }
    }

    #endregion
  }
}
