/*
 * Static helpers for walking WPF element trees. FindVisualChildren yields descendants of one type.
 * FindParentScrollViewer and FindTopParent climb upward through parents.
 */
#nullable enable

using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ELBELIA.Gnss.Plugin.Views
{
    public static class VisualChildHelper
    {
        public static IEnumerable<T> FindVisualChildren<T>(DependencyObject? depObj) where T : DependencyObject
        {
            if (depObj != null)
            {
                // Depth-first pre-order: each child is yielded before its own descendants. A null
                // root yields nothing.
                for (var i = 0; i < VisualTreeHelper.GetChildrenCount(depObj); i++)
                {
                    var child = VisualTreeHelper.GetChild(depObj, i);

                    if (child is T dependencyObject)
                    {
                        yield return dependencyObject;
                    }

                    foreach (var childOfChild in FindVisualChildren<T>(child))
                    {
                        yield return childOfChild;
                    }
                }
            }
        }

#nullable disable

        public static ScrollViewer FindParentScrollViewer(FrameworkElement view)
        {
            while (true)
            {
                // The search starts with the element itself, so a ScrollViewer passed in is
                // returned as is. When the chain ends, the result is null.
                if (view == null) return null;

                if (view is ScrollViewer viewer) return viewer;

                // TemplatedParent is used only when there is no logical Parent, so an element
                // inside a control template can climb out to the control that owns the template.
                if (view.Parent == null && view.TemplatedParent is FrameworkElement templatedParent) view = templatedParent;
                else view = view.Parent as FrameworkElement;
            }
        }

        public static FrameworkElement FindTopParent(FrameworkElement frameworkElement)
        {
            if (frameworkElement == null) return null;

            // If a Parent is not a FrameworkElement, the recursive call receives null and the
            // whole result is null.
            return frameworkElement.Parent is null
                ? frameworkElement
                : FindTopParent(frameworkElement.Parent as FrameworkElement);
        }
    }
}
