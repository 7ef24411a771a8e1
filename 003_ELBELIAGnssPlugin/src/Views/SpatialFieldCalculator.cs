/*
 * Converts between geographic field positions and screen pixels for a field laid out by a
 * FieldCreator, with pan and zoom applied. InvalidateScale derives ScaleFactor, the pixels per
 * meter at zoom 1 that fits the whole field in the viewport. Every pixel size is then meters ×
 * ScaleFactor × ZoomValue. XPan and YPan are field-pixel offsets subtracted to get screen
 * coordinates; they are clamped so part of the field stays in view, and zoom changes rescale them.
 * GetScreenFieldCoordinate works in polar form from the bottom-left corner, turned so the AB line
 * runs up the screen, and GetFieldCoordinate inverts it. Assigning a new FieldCreator rescales and
 * recentres, but changing ViewPortWidth or ViewPortHeight does not, so InvalidateScale must be
 * called again after a viewport change.
 */
using System;
using System.Linq;
using GARRINIX.Geometry;
using System.Windows;
using ELBELIA.Alta.Gnss;
using DorneBex.Core;

namespace ELBELIA.Gnss.Plugin.Views
{
   public class SpatialFieldCalculator
   {
      /// <summary>
      /// Null until a creator is assigned. The pixel-size getters return 0 in that state, but the
      /// visible-range, centring and coordinate-conversion members need a creator to be set first.
      /// </summary>
      private FieldCreator _fieldCreator = null;

      public SpatialFieldCalculator()
      {
      }
      /// <summary>
      /// Indexed by range first, then row; both come from visible-range getters that start counting
      /// at 1.
      /// </summary>
      public SpatialPlot BottomLeftVisible { get { return FieldCreator[BottomRangeVisible, LeftRowVisible]; } }

      public int BottomRangeVisible
      {
         get
         {
            double coord = -YPan;
            // A negative YPan means the field starts inside the viewport, so range 1 is visible.
            // Otherwise YPan pixels are scrolled past: with 100 m over 10 ranges, ScaleFactor 2
            // and zoom 1, each range is 20 px, and YPan 45 gives 45 / 20 = 2.25, truncated to 2,
            // plus 1, which is range 3.
            if (coord > 0)
            {
               return 1;
            }
            double rangeCount = -coord / ((FieldCreator.FieldLength.Meters / FieldCreator.MapSize.RangesDeep) * ScaleFactor * ZoomValue);
            return (int)rangeCount + 1;
         }
      }

      public double DefaultZoom { get; set; }
      public FieldCreator FieldCreator
      {
         get
         {
            return _fieldCreator;
         }
         set
         {
            FieldCreator temp = _fieldCreator;
            _fieldCreator = value;
            // Scale and pan are reset only when a different, non-null creator arrives; reassigning
            // the same instance, or null, leaves scale, zoom and pan as they were.
            if (temp != _fieldCreator && _fieldCreator != null)
            {
               InvalidateScale(true);
            }
         }
      }

      public double FieldPixelHeight
      {
         get
         {
            if (FieldCreator == null) return 0;
            return FieldCreator.FieldLength.Meters * ScaleFactor * ZoomValue;
         }
      }

      public double FieldPixelWidth
      {
         get
         {
            if (FieldCreator == null) return 0;
            return FieldCreator.FieldWidth.Meters * ScaleFactor * ZoomValue;
         }
      }

      public int LeftRowVisible
      {
         get
         {
            double coord = -XPan;
            // Same calculation as BottomRangeVisible, but across rows that are each one plot width
            // wide, with no alley.
            if (coord > 0)
            {
               return 1;
            }
            double rowCount = -coord / (FieldCreator.PlotDimensions.Width * ScaleFactor * ZoomValue);
            return (int)rowCount + 1;
         }
      }

      /// <summary>
      /// The pan limits keep 20 px of field on screen. At XPan = FieldPixelWidth − 20 the field's
      /// right edge sits at screen x 20, and at MinXPan = −ViewPortWidth + 20 its left edge sits 20
      /// px from the viewport's right side.
      /// </summary>
      public double MaxXPan { get { return FieldPixelWidth - 20; } }

      public double MaxYPan
      {
         get
         {
            if (FieldCreator == null) return 0;
            return FieldPixelHeight - 20;
         }
      }

      private double _maxZoom;
      public double MaxZoom
      {
         get
         {
            return _maxZoom;
         }
         private set
         {
            _maxZoom = value;
            // Lowering the limit pulls the current zoom down through the ZoomValue setter, which
            // also rescales the pan.
            if (ZoomValue > _maxZoom)
            {
               ZoomValue = _maxZoom;
            }
         }
      }

      public int RightRowVisible
      {
         get
         {
            double xOffset = -XPan;
            double cornerAdjustment = 0;
            // A negative XPan puts the field's left edge inside the viewport, so rows start at 0
            // and that gap is removed from the width that can show rows.
            if (xOffset > 0)
            {
               cornerAdjustment = xOffset;
               xOffset = 0;
            }
            double rowStart = -xOffset / (FieldCreator.PlotDimensions.Width * ScaleFactor * ZoomValue);
            // Example: XPan −30, a 300 px viewport, no centring offset and 20 px plots give (300 −
            // 30) / 20 + 1 = 14.5 rows, capped at RowsWide and then truncated to 14.
            double rowCount = ((ViewPortWidth + (XCenterOffset * 2)) - cornerAdjustment) / GetPlotPixelWidth(FieldCreator.BottomLeftRegion) + 1;
            double result = Math.Min(rowStart + rowCount, FieldCreator.MapSize.RowsWide);
            return (int)result;
         }
      }

      /// <summary>
      /// Pixels per meter at zoom 1; written only by InvalidateScale or a subclass.
      /// </summary>
      public double ScaleFactor { get; protected set; }

      public double ViewPortHeight { get; set; } = 100;

      public double ViewPortWidth { get; set; } = 100;

      public int TopRangeVisible
      {
         get
         {
            double yOffset = -YPan;
            double cornerAdjustment = 0;
            if (yOffset > 0)
            {
               cornerAdjustment = yOffset;
               yOffset = 0;
            }
            // The start is counted in plot-plus-alley lengths, and the visible count in field
            // length divided by RangesDeep; the sum is capped at RangesDeep.
            double rangeStart = -yOffset / ((FieldCreator.PlotDimensions.Length + FieldCreator.PlotDimensions.AlleyLength) * ScaleFactor * ZoomValue);
            double rangeCount = (ViewPortHeight - cornerAdjustment) / ((FieldCreator.FieldLength.Meters / FieldCreator.MapSize.RangesDeep) * ScaleFactor * ZoomValue) + 1;
            double result = Math.Min(rangeStart + rangeCount, FieldCreator.MapSize.RangesDeep);
            return (int)result;
         }
      }

      public SpatialPlot TopRightVisible
      {
         get
         {
            return FieldCreator[TopRangeVisible, RightRowVisible];
         }
      }
      public Point Transform
      {
         get
         {
            // Converts the AB line's compass bearing to a math angle and returns the sign pair of
            // its quadrant. Bearing 30 gives 60, so (1, 1); bearing 120 gives −30, wrapped to 330,
            // so (1, −1). An angle of exactly 0 also falls through to the last case.
            double adjustedBearing = 90 - FieldCreator.BottomLeftRegion.ABLine.BottomToTopBearing;
            if (adjustedBearing < 0)
            {
               adjustedBearing += 360;
            }
            if (adjustedBearing > 0 && adjustedBearing <= 90)
            {
               return new Point(1, 1);
            }
            if (adjustedBearing > 90 && adjustedBearing <= 180)
            {
               return new Point(-1, 1);
            }
            if (adjustedBearing > 180 && adjustedBearing <= 270)
            {
               return new Point(-1, -1);
            }
            return new Point(1, -1);
         }
      }

      private double _xPan;
      public double XPan
      {
         get
         {
            return _xPan;
         }
         set
         {
            // Incoming values are clamped between MinXPan and MaxXPan, and the upper limit is
            // tested first.
            if (value > MaxXPan)
            {
               value = MaxXPan;
            }
            else if (value < MinXPan)
            {
               value = MinXPan;
            }
            _xPan = value;
         }
      }

      private double _yPan;
      public double YPan
      {
         get
         {
            return _yPan;
         }
         set
         {
            if (value > MaxYPan)
            {
               value = MaxYPan;
            }
            else if (value < MinYPan)
            {
               value = MinYPan;
            }
            _yPan = value;
         }
      }

      protected double MinXPan { get { return -ViewPortWidth + 20; } }

      protected double MinYPan { get { return -ViewPortHeight + 20; } }

      private double _zoomValue;
      public double ZoomValue
      {
         get
         {
            // A stored zoom below 1, including the initial 0, is raised to 1 and saved when it is
            // read.
            if (_zoomValue < 1)
            {
               _zoomValue = 1;
            }
            return _zoomValue;
         }
         set
         {
            // Reading through the getter makes current at least 1, so the ratio below never
            // divides by zero.
            double current = ZoomValue;
            if (value <1)
            {
               value = 1;
            }
            // The new zoom is stored before the pan is scaled, so the XPan and YPan setters clamp
            // against limits computed for the new zoom.
            _zoomValue = value > MaxZoom ? MaxZoom : value;

            if (Math.Abs(current - _zoomValue) > double.Epsilon)
            {
               // The pan is scaled by the ratio of the new zoom to the old one.
               // For example, going from 2 to 3 multiplies the pan by 1.5. Zoom instead scales about
               // a point using the ratio.
               double panValue = _zoomValue / current;
               XPan *= panValue;
               YPan *= panValue;
            }
         }
      }

      protected double XCenterOffset
      {
         get
         {
            // Half the spare width when the zoomed field is narrower than the viewport; for
            // example, a 300 px field in a 400 px viewport is offset by 50 px. Wider fields get 0.
            double actualFieldWidth = ScaleFactor * FieldCreator.FieldWidth.Meters * ZoomValue;
            if (actualFieldWidth < ViewPortWidth)
            {
               return (ViewPortWidth - actualFieldWidth) / 2;
            }
            return 0;

         }
      }

      protected double XScaleFactor
      {
         get
         {
            if (FieldCreator == null) return 0;
            // Pixels per meter that would fit the field's width into the viewport at zoom 1.
            return ViewPortWidth / (FieldCreator.FieldWidth.Meters);
         }
      }

      protected double YCenterOffset
      {
         get
         {
            double actualFieldHeight = ScaleFactor * FieldCreator.FieldLength.Meters * ZoomValue;
            if (actualFieldHeight < ViewPortHeight)
            {
               return (ViewPortHeight - actualFieldHeight) / 2;
            }
            return 0;
         }
      }

      protected double YScaleFactor
      {
         get
         {
            if (FieldCreator == null) return 0;
            return ViewPortHeight / FieldCreator.FieldLength.Meters ;
         }
      }

      public double GetAlleyPixelHeight(FieldRegion region)
      {
         if (FieldCreator == null) return 0;
         return region.PlotDimensions.AlleyLength * ScaleFactor * ZoomValue;
      }

      public double GetAveragePlotPixelWidth()
      {
         // Returns 0 when there is no creator or no Regions; an empty Regions collection makes
         // Average throw InvalidOperationException.
         if (FieldCreator?.Regions == null) return 0;
         return FieldCreator.Regions.Average(n => GetPlotPixelWidth(n));
      }

      public Point2D GetFieldCoordinate(Point screenPoint, double viewportRotation = 0)
      {
         // Adding the pan back gives a field-pixel vector. Its bearing from the origin is taken,
         // and the distance in meters is recovered from the x part alone by dividing by
         // ScaleFactor × cos(angle) × zoom.
         Point2D rotatedVector = new Point2D(screenPoint.X + XPan, screenPoint.Y + YPan);
         double bearing = CartesianLine.GetBearing(new Point2D(0, 0), rotatedVector);
         double onScreenBearing = 90 - bearing;
         double onScreenBearingRad = MathExtensions.ToRadians(onScreenBearing);

         double rotatedMagnitude = rotatedVector.X / (ScaleFactor * Math.Cos(onScreenBearingRad) * ZoomValue);
         // Double.Equals, unlike ==, treats NaN as equal to NaN, so a 0/0 result at the origin is
         // caught here and becomes a distance of 0.
         if (rotatedMagnitude.Equals(double.NaN))
         {
            rotatedMagnitude = 0;
         }

         return GeoMath.GetDestinationCoordinate(FieldCreator.BottomLeftRegion.BottomLeft, bearing + FieldCreator.FieldABLines.First().BottomToTopBearing, rotatedMagnitude);
      }

      public Point GetOnScreenCoordinate(Point2D point)
      {
         // With no creator or no point, this returns (0, 0), whereas GetScreenFieldCoordinate
         // returns a NaN point.
         if (FieldCreator == null || point == null) return new Point();

         Point screenFieldCoord = GetScreenFieldCoordinate(point);

         return new Point(screenFieldCoord.X - this.XPan, screenFieldCoord.Y - this.YPan);
      }

      public double GetPlotPixelHeight(FieldRegion region)
      {
         if (FieldCreator == null) return 0;
         return region.PlotDimensions.Length * ScaleFactor * ZoomValue;
      }

      public double GetPlotPixelWidth(FieldRegion region)
      {
         if (FieldCreator == null) return 0;
         return region.PlotDimensions.Width * ScaleFactor * ZoomValue;
      }

      public double GetRegionHeight(FieldRegion region)
      {
         return region.Height * ScaleFactor * ZoomValue;
      }

      public Rect GetRegionRectangle(FieldRegion region)
      {
         Point bottomLeft = GetOnScreenCoordinate(region.BottomLeft);
         Point topRight = GetOnScreenCoordinate(region.TopRight);
         // WPF's Rect built from two points normalises the corners, so width and height are
         // non-negative however the field is turned on screen.
         Rect result = new Rect(new Point(bottomLeft.X, bottomLeft.Y), new Point(topRight.X, topRight.Y));
         return result;
      }

      public double GetRegionWidth(FieldRegion region)
      {
         return region.Width * ScaleFactor * ZoomValue;
      }

      public Point GetScreenFieldCoordinate(Point2D position)
      {
         return GetScreenFieldCoordinate(position, 0);
      }

      public Point GetScreenFieldCoordinate(Point2D position, double viewportRotation)
      {
         if (position == null || FieldCreator == null)
         {
            return new Point(Double.NaN, Double.NaN);
         }

         // Polar coordinates are measured from the bottom-left corner of the bottom-left region.
         double realBearing = GeoMath.GetBearing(FieldCreator.BottomLeftRegion.BottomLeft, position);

         double realDistance = GeoMath.GetDistance(FieldCreator.BottomLeftRegion.BottomLeft, position).Meters;

         // Subtracting the AB line bearing turns that line to math angle 90, so field "up" maps to
         // +y. With AB bearing 0, ScaleFactor 2 and zoom 1, a point 10 m due north gives (0, 20)
         // and one 10 m due east gives (20, 0). viewportRotation adds a further turn.
         double onScreenBearing = 90 - (realBearing - FieldCreator.BottomLeftRegion.ABLine.BottomToTopBearing) + viewportRotation;
         double onScreenBearingRad = MathExtensions.ToRadians(onScreenBearing);
         double x = ScaleFactor * realDistance * Math.Cos(onScreenBearingRad) * ZoomValue;
         double y = ScaleFactor * realDistance * Math.Sin(onScreenBearingRad) * ZoomValue;
         Point result = new Point(x, y);
         return result;
      }

      public double GetStackedAlleyPixelHeight()
      {
         if (FieldCreator == null)
         {
            return 0;
         }
         return 0 * ScaleFactor * ZoomValue;
      }

      public void InvalidateScale(bool scaleToFit)
      {
         if (this.FieldCreator == null)
         {
            return;
         }

         // Scaling is done off the shortest dimension of the screen
         // This allows us to let the field always fit.
         double xCandidate = this.XScaleFactor;
         double yCandidate = this.YScaleFactor;

         // Example: a 200 × 100 m field in a 400 × 400 px viewport gives candidates of 2 and 4
         // px/m, so ScaleFactor becomes 2.
         if (xCandidate > yCandidate)
         {
            ScaleFactor = yCandidate;
         }
         else
         {
            ScaleFactor = xCandidate;
         }

         double rangeLength = this.FieldCreator.PlotDimensions.Length + this.FieldCreator.PlotDimensions.AlleyLength;

         // Scale up to 3 times then max
         if (this.FieldCreator.MapSize.RangesDeep == 1 && this.FieldCreator.MapSize.RowsWide == 1)
         {
            // A single-plot field may zoom until one meter spans half the larger viewport side;
            // for a 400 × 300 viewport with ScaleFactor 2, that is 200 / 2 = 100.
            MaxZoom = Math.Max(this.ViewPortWidth / 2, this.ViewPortHeight / 2) / this.ScaleFactor;
         }
         else
         {
            // Otherwise the limit is the zoom at which three plots fill the width or three ranges,
            // each plot plus alley, fill the height, whichever is larger.
            MaxZoom = Math.Max(this.ViewPortWidth / (this.FieldCreator.PlotDimensions.Width*3), this.ViewPortHeight / (rangeLength*3)) / this.ScaleFactor;
         }

         // Fit 13 plots wide, or 7 ranges tall
         DefaultZoom = Math.Max(this.ViewPortWidth / (this.FieldCreator.PlotDimensions.Width*13), this.ViewPortHeight / (rangeLength*7)) / this.ScaleFactor;

         // DefaultZoom is only computed above and is not applied here. MaxZoom is set first, so
         // the zoom reset is clamped against the new limit. The pans are assigned after the zoom,
         // so the zoom's pan rescale cannot alter them, and the field ends up centred by the
         // centre offsets.
         if (scaleToFit)
         {
            ZoomValue = 1;
            XPan = -this.XCenterOffset;
            YPan = -this.YCenterOffset;
         }
      }

      public Point Zoom(Point point, double zoomValue)
      {
         // Writes _zoomValue directly, skipping the setter's pan rescale, so that the pan can
         // instead be shifted to keep the given point fixed.
         double current = _zoomValue;
         if (zoomValue > MaxZoom)
         {
            _zoomValue = MaxZoom;
         }
         else if (zoomValue < 1)
         {
            _zoomValue = 1;
         }
         else
         {
            _zoomValue = zoomValue;
         }

         if (Math.Abs(current - _zoomValue) > double.Epsilon)
         {
            // Example: going from zoom 2 to 3 gives ratio 1.5, so point (100, 50) moves to (150,
            // 75) and the pan grows by (50, 25) through the clamping setters. The scaled point is
            // returned, or the input point when the clamped zoom is unchanged.
            double adjustment = _zoomValue / current;
            Point newPoint = new Point(point.X * adjustment, point.Y * adjustment);
            double xDif = newPoint.X - point.X;
            double yDif = newPoint.Y - point.Y;
            XPan += xDif;
            YPan += yDif;
            return newPoint;
         }

         return point;
      }
   }
}
