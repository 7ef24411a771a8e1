/*
 * Describes one drawable geometry with WPF fill and stroke brushes, opacity, label, alignment and
 * z-order. It raises both property and geometry change notifications.
 */
using System;
using System.ComponentModel;
using System.Windows.Media;
using GARRINIX.Geometry;

namespace ELBELIA.Gnss.Plugin.Views
{
    public interface IScreenGeometry : INotifyPropertyChanged
    {
        Brush Fill { get; }

        IGeometry Geometry { get; }

        GeometryDisplayType GeometryDisplayType { get; }

        GeometryType GeometryType { get; }

        string Label { get; }

        Alignment LabelAlignment { get; }

        /// <summary>
        /// Exposes an object for callers to lock on.
        /// </summary>
        object Lock { get; }

        double Opacity { get; }

        Brush Stroke { get; }

        double StrokeThickness { get; }

        int ZIndex { get; }

        event EventHandler GeometryChanged;
    }
}
