/*
 * Shows one signal-strength bar per satellite in a grid, and rebuilds those columns each time the
 * Satellites dependency property changes. That property is bound to the DataContext's Satellites.
 * Its change callback posts a rebuild to the dispatcher, which clears the grid, sorts a copy of
 * the list and adds a column for each satellite with positive strength. Bar views taken out of the
 * grid are kept in a queue and reused on the next rebuild. View-model binding prefers an
 * explicitly bound model, falls back to the DataContext, and moves the Disposed and
 * PropertyChanged subscriptions when the model changes.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using ELBELIA.Gnss.Plugin.ViewModels;
using DorneBex.Core;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;
using DorneBex.Wpf;
using DispatcherExtensions = DorneBex.Wpf.DispatcherExtensions;

namespace ELBELIA.Gnss.Plugin.Views;

[AutoView(typeof(SkyPlotViewModel))]
public partial class SkyPlotView : UserControl, IView<SkyPlotViewModel>, IWinView<SkyPlotViewModel>
{
    public static readonly DependencyProperty SatellitesProperty = DependencyProperty.Register(
        nameof(Satellites),
        typeof(IList<SatelliteData>),
        typeof(SkyPlotView),
        new PropertyMetadata(null, OnDependencyPropertyChanged));

    /// <summary>
    /// Any change to FixedHeight re-runs the height logic, which does nothing until the control has
    /// a layout height.
    /// </summary>
    public static readonly DependencyProperty FixedHeightProperty = DependencyProperty.Register(
        nameof(FixedHeight),
        typeof(bool),
        typeof(SkyPlotView),
        new PropertyMetadata(false, (d, _) => (d as SkyPlotView)?.UpdateHeight()));

    /// <summary>
    /// Pool of bar views removed from the grid, handed out first-in first-out so a rebuild reuses
    /// views instead of allocating one per satellite.
    /// </summary>
    private readonly Queue<SateliteSignalStrengthView> _recycleBin = [];

    public SkyPlotView()
    {
        // A binding with only a path and no source resolves against the DataContext, so whatever
        // model is set as DataContext supplies the Satellites list.
        SetBinding(SatellitesProperty, new Binding(nameof(Satellites)));

        InitializeComponent();

        Loaded += OnLoad;
    }

    public bool FixedHeight
    {
        get => (bool)GetValue(FixedHeightProperty);
        set => SetValue(FixedHeightProperty, value);
    }

    public IList<SatelliteData>? Satellites
    {
        get => (IList<SatelliteData>?)GetValue(SatellitesProperty);
        set => SetValue(SatellitesProperty, value);
    }


    private static void OnDependencyPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {

        var view = (SkyPlotView)d;

        if (e.Property.Equals(SatellitesProperty))
        {
            // The rebuild goes through the dispatcher's SafeBeginInvoke extension rather than
            // running inside the property callback, because it changes grid children; the returned
            // value is discarded.
            _ = view.Dispatcher.SafeBeginInvoke(() => view.UpdateSignalStrengthView((IList<SatelliteData>?)e.NewValue));
        }
    }
    private void ClearChildren()
    {
        // Only bar views go into the pool; any other child is simply dropped by the Clear below.
        foreach (var child in SignalStrengthGrid.Children)
        {
            if (child is SateliteSignalStrengthView view)
                _recycleBin.Enqueue(view);
        }

        SignalStrengthGrid.Children.Clear();
    }

    private UIElement GetSateliteStrengthView(SatelliteData satelliteData)
    {
        SateliteSignalStrengthView view;

        if (_recycleBin.Count > 0)
            view = _recycleBin.Dequeue();
        else
            view = new SateliteSignalStrengthView();

        // Rebinding a pooled view to the new satellite replaces whatever it showed before.
        view.BindViewModel(satelliteData);
        return view;
    }

    private void OnLoad(object sender, RoutedEventArgs e)
    {
        // ActualHeight is still 0 before the first layout, so the height check is repeated once
        // the control has loaded.
        UpdateHeight();
    }

    private void UpdateHeight()
    {
        if (!FixedHeight || ActualHeight <= 0)
            return;

        // Inside a ScrollViewer the vertical scroll bar is turned off and Height is left alone;
        // otherwise Height is pinned to the current layout height.
        if (VisualChildHelper.FindParentScrollViewer(this) is { } scrollViewer)
        {
            scrollViewer.VerticalScrollBarVisibility = ScrollBarVisibility.Disabled;
            return;
        }

        Height = ActualHeight;
    }

    private void UpdateSignalStrengthView(IList<SatelliteData>? satellites)
    {
        // Columns and children are both removed before the empty check, so a null or empty list
        // leaves an empty grid.
        SignalStrengthGrid.ColumnDefinitions.Clear();

        ClearChildren();

        if (satellites == null || satellites.Count == 0)
            return;

        // Sorting a copy leaves the caller's bound list in its original order.
        var sortedSatellites = new List<SatelliteData>(satellites);
        sortedSatellites.Sort(
            (s1, s2) =>
            {
                // Ids are ordered as integers when both convert, so 2 comes before 10; if either
                // conversion throws, that pair falls back to comparing the Ids directly.
                try
                {
                    var result = Convert.ToInt32(s1.Id).CompareTo(Convert.ToInt32(s2.Id));
                    return result;
                }
                catch
                {
                    return s1.Id.CompareTo(s2.Id);
                }
            });

        var columnIndex = 0;

        for (var i = 0; i < sortedSatellites.Count; i++)
        {
            // Satellites with zero or negative strength get no column, and columnIndex advances
            // only for added views, so strengths 40, 0, 70 give two contiguous columns, 0 and 1.
            if (sortedSatellites[i].SignalStrengthPercentage <= 0)
                continue;

            SignalStrengthGrid.ColumnDefinitions.Add(new());
            var view = GetSateliteStrengthView(sortedSatellites[i]);
            SignalStrengthGrid.Children.Add(view);

            Grid.SetColumn(view, columnIndex);
            columnIndex++;
        }
    }

    #region IView members
    /// <summary>
    /// An explicitly bound model takes precedence; otherwise the DataContext is used if it is a
    /// SkyPlotViewModel, else the result is null.
    /// </summary>
    public SkyPlotViewModel? ViewModel => _boundViewModel ?? SafeCastDataContext();

    IViewModel? IView.ViewModel => ViewModel;
    #region IView Binding Logic members

    private SkyPlotViewModel? _boundViewModel;

    public void BindViewModel(SkyPlotViewModel? viewModel)
    {
        // Handlers are detached from the current model, which may be the DataContext fallback,
        // before attaching the new one, so rebinding the same model does not double its
        // subscriptions.
        if (ViewModel is { } oldViewModel)
        {
            oldViewModel.Disposed -= WhenViewModelDisposed;
            oldViewModel.PropertyChanged -= WhenViewModelPropertyChanged;
        }

        // DataContext is set on the UI thread, so callers on other threads block on
        // Dispatcher.Invoke until the bind is done.
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.Invoke(DoBind);
            return;
        }

        DoBind();
        return;

        void DoBind()
        {
            _boundViewModel = viewModel;

            DataContext = viewModel;

            // A null model clears the DataContext and attaches nothing.
            if (viewModel is { })
            {
                viewModel.Disposed += WhenViewModelDisposed;
                viewModel.PropertyChanged += WhenViewModelPropertyChanged;
            }
        }
    }

    private SkyPlotViewModel? SafeCastDataContext()
    {
        // DataContext is read on the dispatcher thread, synchronously when called from another
        // thread.
        if (Dispatcher.CheckAccess()) return DataContext as SkyPlotViewModel;

        return Dispatcher.Invoke(() => DataContext as SkyPlotViewModel);
    }

    void IView.BindViewModel(IViewModel? viewModel)
    {
        // The explicit cast throws InvalidCastException for any non-null model of another type.
        BindViewModel((SkyPlotViewModel?)viewModel);
    }

    #endregion
    #region ViewModel Event Handlers

    private void WhenViewModelDisposed(object? sender, EventArgs e)
    {
        if (sender is not SkyPlotViewModel viewModel)
            return;

        // Once the model reports disposal, the view stops listening for that event.
        viewModel.Disposed -= WhenViewModelDisposed;
    }

    private void WhenViewModelPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (sender is not SkyPlotViewModel viewModel)
            return;
    }

    #endregion

    #endregion
}
