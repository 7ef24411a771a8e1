using ELBELIA.Alta;
using Microsoft.Extensions.Logging;

namespace ELBELIA.Devices.Plugin.H2.Generic.Attachment
{
    public partial class H2GenericAttachmentDeviceCreator
    {
        /// <summary>The text this creator added to the host's title bar, removed again before it is replaced.</summary>
        private string? _appendedTitle;

        /// <summary>
        /// Shows the attachment's grain gauge type in the host's title bar while the device is enabled, and takes it
        /// away once it is disabled or gone. A call made while one is running (an event raised by the update) is skipped.
        /// </summary>
        private Task InvalidateGrainGageTypeForTitlebar()
        {
            if (_invalidating)
            {
                return Task.CompletedTask;
            }

            _invalidating = true;
            try
            {
                if (_appendedGGName && _appendedTitle is not null)
                {
                    TitleBar.Remove(_appendedTitle);
                    _appendedGGName = false;
                    _appendedTitle = null;
                }

                if (_device is { IsEnabled: true } device)
                {
                    _appendedTitle = $"{device.DisplayName}: {device.GrainGageType}";
                    TitleBar.Append(_appendedTitle);
                    _appendedGGName = true;
                    _logger?.LogDebug("Title bar shows {Title}", _appendedTitle);
                }
            }
            finally
            {
                _invalidating = false;
            }

            return Task.CompletedTask;
        }
    }
}
