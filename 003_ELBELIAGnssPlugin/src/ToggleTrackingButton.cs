/*
 * A harvest-screen button that starts the attachment's plot position tracker, or stops and resets
 * it when it is already running. Its selected state mirrors whether the tracker is started.
 */
using ELBELIA.Alta.Plugins;
using DorneBex.Wpf;
using Microsoft.Extensions.Logging;
using System;
using System.Threading.Tasks;
using ELBELIA.Alta.Map;

namespace ELBELIA.Gnss.Plugin
{
    internal class ToggleTrackingButton : HarvestButton
    {
        private readonly GnssAttachment _attachment;

        public ToggleTrackingButton(GnssAttachment attachment, ILoggerFactory loggerFactory) : base(loggerFactory)
        {
            _attachment = attachment;
            Icon = ButtonIcons.FlagWhite;
            // Selection follows the tracker's IsStartedChanged event, so starts and stops made
            // elsewhere also update the button.
            _attachment.PlotPositionTracker.IsStartedChanged += WhenIsStartedChanges;
            SortOrder = -100;
        }

        public override bool IsExclusiveSelection => false;

        public override bool IsHarvestScreenRequester => false;

        public override string Name => "ToggleTracking";

        protected override bool CanClick()
        {
            return true;
        }

        protected override Task OnClick()
        {
            if (_attachment.PlotPositionTracker.IsStarted)
            {
                // Stop comes before Reset, so tracking ends before its state is cleared.
                _attachment.PlotPositionTracker.Stop();
                _attachment.PlotPositionTracker.Reset();
            }
            else
            {
                _attachment.PlotPositionTracker.Start();
            }

            return Task.CompletedTask;
        }

        private void WhenIsStartedChanges(object? sender, EventArgs e)
        {
            IsSelected = _attachment.PlotPositionTracker.IsStarted;
        }
    }
}
