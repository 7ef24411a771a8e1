/*
 * Feeds a sky plot with the satellites reported by the current GNSS receiver, and raises
 * RequiredDataNotFound when satellite data stops arriving. UpdateReceiver moves the event
 * subscriptions from the old receiver to the new one; it runs at construction, on load and on a
 * device change, while unload detaches them. Satellite info events rebuild Satellites, scaled to
 * the canvas, and restart a stopwatch, which GSV and GSA NMEA sentences also restart. Watchdog
 * timeouts and position updates then read that stopwatch to decide whether data is missing.
 */
using Microsoft.Extensions.Logging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DorneBex.Core;
using GARRINIX.Devices;
using GARRINIX.Nmea;
using GARRINIX.Positioning;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;

namespace ELBELIA.Gnss.Plugin.ViewModels;

[Injectable(InjectAs.Transient)]
public partial class SkyPlotViewModel : LocationItemViewModel
{
    #region - Constants -

    private const double FixedCanvasSize = 600;

    #endregion //Constants

    #region - Member Data -

    /// <summary>
    /// Measures time since the last satellite-related data; it starts at construction, so checks
    /// made before any data arrives measure from creation.
    /// </summary>
    private readonly Stopwatch _msgTimer = Stopwatch.StartNew();
    private readonly ILoggerFactory _loggerFactory;
    private IGnssReceiver? _receiver;

    [ObservableProperty]
    private bool _requiredDataNotFound;

    [ObservableProperty]
    private IList<SatelliteData>? _satellites;

    #endregion // Member Data

    #region - Constructor -

    public SkyPlotViewModel(IGnssReceiverHost receiverHost, ILoggerFactory loggerFactory) :
        base(receiverHost, loggerFactory)
    {
        _loggerFactory = loggerFactory;
        UpdateReceiver(receiverHost.Current);
    }

    #endregion //Constructor

    #region - Properties -

    public double CanvasSize => FixedCanvasSize;
    public double InnerCircleDiameter => 300.0;
    /// <summary>
    /// With the fixed 600-unit canvas, the 300-unit inner circle sits (600 - 300) / 2 = 150 units
    /// in from each edge, while the outer circle fills the canvas at offset 0.
    /// </summary>
    public double InnerCircleOffset => (FixedCanvasSize - InnerCircleDiameter) / 2.0;
    public double OuterCircleDiameter => FixedCanvasSize;
    public double OuterCircleOffset => (FixedCanvasSize - OuterCircleDiameter) / 2.0;

    #endregion // Properties

    #region - Overrides -

    protected override void OnWatchdogTimeout()
    {
        base.OnWatchdogTimeout();
        Satellites = null;
        // Satellites are cleared on every timeout, but the flag is raised only once more than a
        // second has passed since the last satellite data.
        if (_msgTimer.Elapsed.TotalSeconds > 1.0)
            RequiredDataNotFound = true;
    }

    protected override void Update(GnssPosition position)
    {
        // Positions can keep arriving while satellite data does not; more than five seconds
        // without satellite info or a GSV or GSA sentence marks the data missing even though
        // position updates continue.
        if (_msgTimer.Elapsed.TotalSeconds > 5.0)
            RequiredDataNotFound = true;
    }

    protected override void WhenCurrentDeviceChanges(object sender, EventArgs e)
    {
        base.WhenCurrentDeviceChanges(sender, e);
        UpdateReceiver(Receiver);
    }

    #endregion //Overrides

    #region - Event Handlers -

    private void OnNmeaReceived(object sender, NmeaEventArgs e) //NOSONAR - is used
    {
        // Only the message type is compared; a GSV or GSA sentence anywhere in the batch restarts
        // the timer. A null list yields null, which is not true, so nothing happens.
        if (e.NmeaStrings?.Any(msg =>
                NmeaString.GetMessage(msg) is var xx && (xx.SequenceEqual("GSV") || xx.SequenceEqual("GSA"))) is true)
            _msgTimer.Restart();
    }

    [RelayCommand]
    private void OnLoad()
    {
        UpdateReceiver(Receiver);
    }

    [RelayCommand]
    private void OnUnload()
    {
        if (_receiver != null)
        {
            _receiver.GnssSatelliteInfoReceived -= WhenSatelliteInfoReceived;
            _receiver.NmeaReceived -= OnNmeaReceived;
            _receiver = null;
        }
    }

    private void UpdateReceiver(IGnssReceiver? current)
    {
        // Detaching first keeps a receiver from being subscribed twice when the same one is passed
        // again, as OnLoad does after construction.
        if (_receiver != null)
        {
            _receiver.GnssSatelliteInfoReceived -= WhenSatelliteInfoReceived;
            _receiver.NmeaReceived -= OnNmeaReceived;
        }

        _receiver = current;
        if (_receiver != null)
        {
            _receiver.GnssSatelliteInfoReceived += WhenSatelliteInfoReceived;
            _receiver.NmeaReceived += OnNmeaReceived;
        }
        else
            RequiredDataNotFound = true;
    }

    private void WhenSatelliteInfoReceived(object sender, GnssSatelliteInfoReceivedEventArgs e)
    {
        // Events without a satellite list are ignored and leave the timer running.
        if (e.GnssSatelliteInfo?.Satellites == null) return;
        RequiredDataNotFound = false;
        _msgTimer.Restart();

        // Each satellite is positioned against the outer circle diameter and canvas size; Data
        // then shows the satellite count as text.
        Satellites = e.GnssSatelliteInfo.Satellites
            .Select(satellite => new SatelliteData(satellite, OuterCircleDiameter, FixedCanvasSize, _loggerFactory))
            .ToList();
        Data = Satellites.Count.ToString();
    }

    #endregion //Event Handlers
}
