/*
 * Contract for a view model exposing accuracy and speed detail text, captions and WPF brushes,
 * plus its GnssDevice typed as IGnssPlugin.
 */
using System.Windows.Media;

namespace ELBELIA.Gnss.Plugin.ViewModels
{
    public interface IAccuracySpeedDetail
    {
        string AccuracyDetail { get; set; }

        Brush AccuracyDetailBorderBrush { get; set; }

        Brush AccuracyDetailBrush { get; set; }

        string AccuracyDetailCaption { get; set; }

        IGnssPlugin GnssDevice { get; }

        string SpeedDetail { get; set; }

        Brush SpeedDetailBrush { get; set; }

        string SpeedDetailCaption { get; set; }
    }
}
