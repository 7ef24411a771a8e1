using System.Diagnostics.CodeAnalysis;
using System.Windows;
using GARRINIX.Geometry;

namespace ELBELIA.Gnss.Plugin.Views;

/// <summary>
/// Performs graphical size and position calculations, in pixel coordinates, for displaying a field on screen.
/// </summary>
public class FieldMapperCalculator
{
    #region Fields

    private const int MaximumPlotPixelWidthOrHeight = 100;
    private const int MinimumLabelPixels = 30;
    private const int MinimumPlotPixelWidthOrHeight = 30;
    private const int XAxisExtentPadding = 35;
    private const int YAxisExtentPadding = 20;

    #endregion Fields

    #region Constructors

    /// <summary>
    /// Initializes a new instance of the <see cref="FieldMapperCalculator" /> class.
    /// </summary>
    /// <param name="resolutionMultiplier">An integer that is applied to DPI-based calculations.</param>
    public FieldMapperCalculator(int resolutionMultiplier)
    {
        ResolutionMultiplier = resolutionMultiplier;
    }

    #endregion Constructors

    #region Properties

    /// <summary>
    /// Gets a value indicating whether [draw label].
    /// </summary>
    /// <value>
    /// <c>true</c> if [draw label]; otherwise, <c>false</c>.
    /// </value>
    public bool DrawLabel => PlotPixelWidth >= MinimumLabelPixels * ResolutionMultiplier &&
                             PlotPixelHeight >= MinimumLabelPixels * ResolutionMultiplier;

    /// <summary>
    /// Gets a value indicating whether [draw plot].
    /// </summary>
    /// <value>
    /// <c>true</c> if [draw plot]; otherwise, <c>false</c>.
    /// </value>
    public bool DrawPlot => PlotPixelHeight >= MinimumPlotPixelWidthOrHeight * ResolutionMultiplier &&
                            PlotPixelWidth >= MinimumPlotPixelWidthOrHeight * ResolutionMultiplier;

    /// <summary>
    /// Gets the height of the field in pixels.
    /// </summary>
    /// <value>
    /// The height of the field in pixels.
    /// </value>
    public double FieldPixelHeight { get; private set; }

    /// <summary>
    /// Gets the width of the field in pixels.
    /// </summary>
    /// <value>
    /// The width of the field in pixels.
    /// </value>
    public double FieldPixelWidth { get; private set; }

    /// <summary>
    /// Gets the coordinates of the maximum plot visible on the screen.
    /// </summary>
    /// <value>
    /// The coordinates of the maximum plot visible on the screen.
    /// </value>
    public Alta.Map.PlotPosition? MaximumPlotVisible { get; private set; }

    /// <summary>
    /// Gets the coordinates of the minimum plot visible on the screen.
    /// </summary>
    /// <value>
    /// The coordinates of the minimum plot visible on the screen.
    /// </value>
    public Alta.Map.PlotPosition? MinimumPlotVisible { get; private set; }

    /// <summary>
    /// Gets the height of a plot in pixels.
    /// </summary>
    /// <value>
    /// The height of a plot in pixels.
    /// </value>
    public double PlotPixelHeight { get; private set; }

    /// <summary>
    /// Gets the plot pixel height and width as a size.
    /// </summary>
    /// <value>
    /// The plot pixel height and width as a size.
    /// </value>
    public Size PlotPixelSize => new Size(PlotPixelWidth, PlotPixelHeight);

    /// <summary>
    /// Gets the width of a plot in pixels.
    /// </summary>
    /// <value>
    /// The width of a plot in pixels.
    /// </value>
    public double PlotPixelWidth { get; private set; }

    /// <summary>
    /// Gets a value used to apply DPI-based calculations.
    /// </summary>
    public int ResolutionMultiplier { get; }

    #endregion Properties

    #region Methods

    /// <summary>
    /// Calculates the current position of the GPS.
    /// </summary>
    /// <param name="leftBaseCoordinate">Field Coordinates.</param>
    /// <param name="currentLocationCoordinate">Current Location Coordinates.</param>
    /// <param name="leftBaseScreenPoint">The left base screen coordinate.</param>
    /// <param name="rotation">Rotation value from GpsData</param>
    /// <param name="xAxisZoom">The X-Axis zoom.</param>
    /// <param name="yAxisZoom">The Y-Axis zoom.</param>
    /// <returns>Screen coordinates for the current location.</returns>
    public static Point GetCurrentPositionScreenCoordinate(Point2D leftBaseCoordinate,
        Point2D currentLocationCoordinate, Point leftBaseScreenPoint, double rotation, double xAxisZoom, double yAxisZoom)
    {
        // Bearing and distance are taken from the left base corner of the field, so the result is
        // an offset from leftBaseScreenPoint rather than an absolute screen position.
        var bearing = GeoMath.GetBearing(leftBaseCoordinate, currentLocationCoordinate);
        var distance = GeoMath.GetDistance(leftBaseCoordinate, currentLocationCoordinate).Meters;
        // Adding the rotation turns a compass bearing into an angle relative to the drawn field,
        // so the marker follows the field's orientation on screen.
        var angle = bearing + rotation;

        // Only one turn is added back, so this assumes bearing plus rotation never falls below
        // -360; angles above 360 are left as they are because sine and cosine give the same
        // result.
        if (angle < 0)
        {
            angle += 360;
        }

        var angleRad = angle.ToRadians();

        // Sine of the bearing gives the east component and cosine the north component. The +0.5
        // before the int cast rounds to the nearest pixel for positive values only; for example
        // 12.3 becomes 12 and 12.6 becomes 13.
        var xOffset = (int)(xAxisZoom * distance * Math.Sin(angleRad) + 0.5);
        // Screen Y grows downward, so the northward offset is negated; 40 m north at zoom 2 moves
        // the point up 80 pixels.
        var yOffset = -(int)(yAxisZoom * distance * Math.Cos(angleRad) + 0.5);

        var point = new Point(leftBaseScreenPoint.X + xOffset, leftBaseScreenPoint.Y + yOffset);

        return point;
    }

    /// <summary>
    /// Gets the current position screen coordinate.
    /// </summary>
    /// <param name="leftBaseScreenPoint">The left base screen point.</param>
    /// <param name="basePointPadding">The base point padding.</param>
    /// <param name="basePointDistance">The base point distance.</param>
    /// <param name="mapWidth">Width of the map.</param>
    /// <returns>
    /// A point containing the origin of the current position
    /// in screen coordinates.
    /// </returns>
    [SuppressMessage("Performance", "CA1806:Do not ignore method results", Justification = "Method does not return a result.")]
    public static Point GetCurrentPositionScreenCoordinate(Point leftBaseScreenPoint, int basePointPadding, double basePointDistance, int mapWidth)
    {
        // The new X is clamped so the point stays basePointPadding pixels inside the right edge.
        // For example, mapWidth 500 and padding 20 cap X at 480.
        if ((int)(leftBaseScreenPoint.X + basePointDistance) > (mapWidth - basePointPadding))
        {
            // Point is a struct, so this copy can be modified without changing the caller's value.
            var point = leftBaseScreenPoint;

            point.X = mapWidth - basePointPadding;

            return point;
        }
        else
        {
            var point = leftBaseScreenPoint;

            point.X = (int)(leftBaseScreenPoint.X + basePointDistance);

            return point;
        }
    }

    /// <summary>
    /// Gets the current position screen coordinate.
    /// </summary>
    /// <param name="basePointPadding">The base point padding.</param>
    /// <param name="mapHeight">Height of the map.</param>
    /// <returns>
    /// A point containing the origin of the current position
    /// in screen coordinates.
    /// </returns>
    public static Point GetCurrentPositionScreenCoordinate(int basePointPadding, int mapHeight)
    {
        // The origin is placed padding pixels in from the left edge and padding pixels up from the
        // bottom edge.
        return new Point(basePointPadding, mapHeight - basePointPadding);
    }

    /// <summary>
    /// Gets the map maximum zoom value.
    /// </summary>
    /// <param name="plotDepth">The plot depth.</param>
    /// <param name="plotWidth">Width of the plot.</param>
    /// <returns>A double containing the maximum zoom value of the map.</returns>
    public static double GetMapMaximumZoomValue(double plotDepth, double plotWidth)
    {
        // The divisor is the smaller plot side, so zooming in stops when that side reaches 100
        // pixels. For example, a plot 2 m wide and 5 m deep gives a maximum zoom of 50 pixels per
        // metre.
        if (plotDepth > plotWidth)
        {
            return MaximumPlotPixelWidthOrHeight / plotWidth;
        }
        else
        {
            return MaximumPlotPixelWidthOrHeight / plotDepth;
        }
    }

    /// <summary>
    /// Gets the map minimum zoom value.
    /// </summary>
    /// <param name="plotDepth">The plot depth.</param>
    /// <param name="plotWidth">Width of the plot.</param>
    /// <returns>A double containing the minimum zoom value of the map.</returns>
    public static double GetMapMinimumZoomValue(double plotDepth, double plotWidth)
    {
        // The divisor is the smaller plot side, so zooming out stops when that side shrinks to the
        // 30-pixel draw threshold. A zero side divides to infinity.
        if (plotDepth > plotWidth)
        {
            return MinimumPlotPixelWidthOrHeight / plotWidth;
        }
        else
        {
            return MinimumPlotPixelWidthOrHeight / plotDepth;
        }
    }

    /// <summary>
    /// Gets the extent field pixel height.
    /// </summary>
    /// <param name="mapHeight">Height of the map.</param>
    /// <returns></returns>
    public int GetExtentFieldPixelHeight(int mapHeight)
    {
        // This subtracts padding from both the top and the bottom; with multiplier 2 that is 80
        // pixels taken off the height.
        return mapHeight - YAxisExtentPadding * 2 * ResolutionMultiplier;
    }

    /// <summary>
    /// Gets the extent field pixel width.
    /// </summary>
    /// <param name="mapWidth">Width of the map.</param>
    /// <returns></returns>
    public int GetExtentFieldPixelWidth(int mapWidth)
    {
        return mapWidth - XAxisExtentPadding * 2 * ResolutionMultiplier;
    }

    /// <summary>
    /// Gets the extent zoom value.
    /// </summary>
    /// <param name="mapWidth">Width of the map.</param>
    /// <param name="mapHeight">Height of the map.</param>
    /// <param name="fieldDepth">The field depth.</param>
    /// <param name="fieldWidth">Width of the field.</param>
    /// <returns></returns>
    public double GetExtentZoomValue(int mapWidth, int mapHeight, double fieldDepth, double fieldWidth)
    {
        // This uses the X padding, applied once, for the height as well. It differs from
        // GetYAxisExtentZoomValue, which subtracts the Y padding twice, so the two can give
        // different results.
        var yAxisExtentMapHeight = mapHeight - XAxisExtentPadding * ResolutionMultiplier;
        var xAxisExtentMapWidth = mapWidth - XAxisExtentPadding * ResolutionMultiplier;
        var yAxisZoom = yAxisExtentMapHeight / fieldDepth;
        var xAxisZoom = xAxisExtentMapWidth / fieldWidth;

        // The smaller of the two zooms is returned so the whole field fits on both axes. For
        // example, 300/60 = 5 and 400/40 = 10 give 5.
        if (yAxisZoom < xAxisZoom)
        {
            return yAxisZoom;
        }
        else
        {
            return xAxisZoom;
        }
    }

    /// <summary>
    /// Gets the screen coordinate for the center of the plot.
    /// </summary>
    /// <param name="leftBaseScreenCoordinate">The left base screen coordinate.</param>
    /// <param name="range">The range.</param>
    /// <param name="row">The row.</param>
    /// <returns>The screen coordinate for the center of the plot.</returns>
    public Point GetScreenCoordinateForCenterOfPlot(Point leftBaseScreenCoordinate, int range, int row)
    {
        var topLeftScreenCoordinate = GetTopLeftScreenCoordinateForPlot(leftBaseScreenCoordinate, range, row);

        // The half-plot offsets are added before rounding, so the centre lands on the nearest
        // whole pixel.
        return new Point(
            (int)(topLeftScreenCoordinate.X + (PlotPixelWidth / 2) + 0.5),
            (int)(topLeftScreenCoordinate.Y + (PlotPixelHeight / 2) + 0.5));
    }

    /// <summary>
    /// Gets the top left screen coordinate for plot.
    /// </summary>
    /// <param name="leftBaseScreenCoordinate">The left base screen coordinate.</param>
    /// <param name="range">The range.</param>
    /// <param name="row">The row.</param>
    /// <returns>The screen coordinate of the top left corner of a plot.</returns>
    /// <exception cref="System.ArgumentException"></exception>
    public Point GetTopLeftScreenCoordinateForPlot(Point leftBaseScreenCoordinate, int range, int row)
    {
        // This check rejects only int.MinValue, where row - 1 would overflow. Zero and negative
        // rows still produce positions to the left of the base.
        if (row == int.MinValue)
        {
            throw new ArgumentException(
                string.Format(System.Globalization.CultureInfo.InvariantCulture,
                    Properties.Resources.The_row_must_be_greater_than__0_, int.MinValue), Properties.Resources.row);
        }

        // Rows are 1-based, so row 1 starts exactly at the base X.
        var left = leftBaseScreenCoordinate.X + (PlotPixelWidth * (row - 1));

        // The range is not decremented, so range 1 has its top one plot height above the base Y,
        // which makes the base the field's bottom edge.
        var top = leftBaseScreenCoordinate.Y - (PlotPixelHeight * (range));

        return new Point(left, top);
    }

    /// <summary>
    /// Gets the X-Axis extent zoom value.
    /// </summary>
    /// <param name="mapWidth">Width of the map.</param>
    /// <param name="fieldWidth">Width of the field.</param>
    /// <returns></returns>
    public double GetXAxisExtentZoomValue(int mapWidth, double fieldWidth)
    {
        // Padding is taken from both sides. With mapWidth 800, multiplier 1 and a 100 m field,
        // this gives 730/100 = 7.3 pixels per metre.
        var xAxisExtentMapWidth = mapWidth - 2 * XAxisExtentPadding * ResolutionMultiplier;

        return xAxisExtentMapWidth / fieldWidth;
    }

    /// <summary>
    /// Gets the Y-Axis extent zoom value.
    /// </summary>
    /// <param name="mapHeight">Height of the map.</param>
    /// <param name="fieldDepth">The field depth.</param>
    /// <returns></returns>
    public double GetYAxisExtentZoomValue(int mapHeight, double fieldDepth)
    {
        var yAxisExtentMapHeight = mapHeight - 2 * YAxisExtentPadding * ResolutionMultiplier;

        return yAxisExtentMapHeight / fieldDepth;
    }

    /// <summary>
    /// Updates the height of the field pixel.
    /// </summary>
    /// <param name="pixels">The pixels.</param>
    public void UpdateFieldPixelHeight(int pixels)
    {
        FieldPixelHeight = pixels;
    }

    /// <summary>
    /// Updates the width of the field pixel.
    /// </summary>
    /// <param name="pixels">The pixels.</param>
    public void UpdateFieldPixelWidth(int pixels)
    {
        FieldPixelWidth = pixels;
    }

    /// <summary>
    /// Updates the maximum plot visible.
    /// </summary>
    /// <param name="leftBaseScreenCoordinate">The left base screen coordinate.</param>
    /// <param name="mapWidth">Width of the map.</param>
    /// <param name="rangesDeep">The ranges deep.</param>
    /// <param name="rowsWide">The rows wide.</param>
    public void UpdateMaximumPlotVisible(Point leftBaseScreenCoordinate, int mapWidth, int rangesDeep, int rowsWide)
    {
        // When the field starts past the right edge, no plot is visible, so the result is cleared
        // to null.
        if (leftBaseScreenCoordinate.X > mapWidth)
        {
            MaximumPlotVisible = null;

            return;
        }

        var topYScreenCoordinate = leftBaseScreenCoordinate.Y;
        var rightXScreenCoordinate = mapWidth - leftBaseScreenCoordinate.X;
        // Rounding up counts a partly visible plot as visible. For example, 250 pixels above the
        // bottom with 100-pixel plots gives range 3.
        var maxRangeVisible = (int)Math.Ceiling(topYScreenCoordinate / PlotPixelHeight);
        var maxRowVisible = (int)Math.Ceiling(rightXScreenCoordinate / PlotPixelWidth);

        // Boundaries
        if (maxRangeVisible > rangesDeep)
        {
            maxRangeVisible = rangesDeep;
        }
        else if (maxRangeVisible < 1)
        {
            maxRangeVisible = 1;
        }

        if (maxRowVisible > rowsWide)
        {
            maxRowVisible = rowsWide;
        }
        else if (maxRowVisible < 1)
        {
            maxRowVisible = 1;
        }

        MaximumPlotVisible = new Alta.Map.PlotPosition(maxRangeVisible, maxRowVisible);
    }

    /// <summary>
    /// Updates the minimum plot visible.
    /// </summary>
    /// <param name="leftBaseScreenCoordinate">The left base screen coordinate.</param>
    /// <param name="mapHeight">Height of the map.</param>
    public void UpdateMinimumPlotVisible(Point leftBaseScreenCoordinate, int mapHeight)
    {
        // When the base is above the top of the screen, the whole field is off screen and the
        // result is cleared to null.
        if (leftBaseScreenCoordinate.Y < 0)
        {
            MinimumPlotVisible = null;

            return;
        }

        // This is how far the field's bottom edge sits below the map's bottom edge, in pixels.
        // Positive means some ranges are hidden below the screen.
        var bottomScreenCoordinate = leftBaseScreenCoordinate.Y - mapHeight;
        var leftScreenCoordinate = 0 - leftBaseScreenCoordinate.X;
        var minRangeVisible = (int)Math.Ceiling(bottomScreenCoordinate / PlotPixelHeight);

        // When the bottom edge is on screen, range 1 is the first visible range. The ceiling above
        // is only used when ranges are cut off.
        if (bottomScreenCoordinate < 1)
        {
            minRangeVisible = 1;
        }

        // This counts the rows hidden off the left edge, rounded up; the result is not clamped to
        // the row count.
        var minRowVisible = (int)Math.Ceiling(leftScreenCoordinate / PlotPixelWidth);

        if (leftScreenCoordinate < 1)
        {
            minRowVisible = 1;
        }

        MinimumPlotVisible = new Alta.Map.PlotPosition(minRangeVisible, minRowVisible);
    }

    /// <summary>
    /// Updates the plot pixel height by zoom.
    /// </summary>
    /// <param name="zoomValue">The zoom value.</param>
    /// <param name="plotDepth">The plot depth.</param>
    /// <param name="rangesDeep">The ranges deep.</param>
    public void UpdatePlotPixelHeightByZoom(double zoomValue, double plotDepth, int rangesDeep)
    {
        // Multiplying and then dividing by rangesDeep cancels out except for floating-point error.
        // The cast truncates, so 2.5 m at zoom 11.9 gives 29 pixels, not 30. A rangesDeep of 0
        // gives NaN, and casting NaN to int gives an undefined value.
        PlotPixelHeight = (int)(zoomValue * plotDepth * rangesDeep / rangesDeep);
        // The field height is rebuilt from the truncated plot height, so it always equals a whole
        // number of plots.
        FieldPixelHeight = PlotPixelHeight * rangesDeep;
    }

    /// <summary>
    /// Updates the plot pixel width by zoom.
    /// </summary>
    /// <param name="zoomValue">The zoom value.</param>
    /// <param name="plotWidth">Width of the plot.</param>
    /// <param name="rowsWide">The rows wide.</param>
    public void UpdatePlotPixelWidthByZoom(double zoomValue, double plotWidth, int rowsWide)
    {
        // As with the height, the cast truncates, and the field width stays an exact multiple of
        // the plot width.
        PlotPixelWidth = (int)(zoomValue * plotWidth * rowsWide / rowsWide);
        FieldPixelWidth = PlotPixelWidth * rowsWide;
    }

    #endregion Methods
}
