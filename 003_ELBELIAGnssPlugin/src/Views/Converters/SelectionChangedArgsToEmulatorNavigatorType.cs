using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;

namespace ELBELIA.Gnss.Plugin.Views.Converters
{
  /// <summary>
  /// Turns the SelectionChangedEventArgs passed by an event binding into the item now selected in
  /// the Selector that raised the event. Works one way only.
  /// </summary>
  public class SelectionChangedArgsToEmulatorNavigatorType : IValueConverter
  {
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
      if (!(value is SelectionChangedEventArgs selectionChangedEventArgs))
      {
        return null;
      }

      // Reads the selector's SelectedItem rather than the event's added items, so the value is the
      // current selection.
      if (!(selectionChangedEventArgs.OriginalSource is Selector selector))
      {
        return null;
      }

      return selector.SelectedItem;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
      throw new NotSupportedException();
    }
  }
}
