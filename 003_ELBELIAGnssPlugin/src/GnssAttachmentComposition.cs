/*
 * Registers IGnssPlugin as transient, so it is resolved on every request. The resolution picks the
 * GNSS attachment if it is enabled. Otherwise it picks the first enabled device interface that
 * implements IGnssPlugin. If neither applies, it returns the attachment anyway.
 */
using ELBELIA.Alta.Plugins;
using ELBELIA.Devices;
using DorneBex.Core;
using Microsoft.Extensions.DependencyInjection;

namespace ELBELIA.Gnss.Plugin;

[InjectableCompositionAttribute]
internal static class GnssAttachmentComposition
{
	public static void Compose(IServiceCollection collection)
	{
		collection.AddTransient<IGnssPlugin>(s =>
		{
			var gnssAttachment = s.GetRequiredService<IGnssAttachment>();
			if (gnssAttachment?.IsEnabled == true)
			{
				return gnssAttachment;
			}
			var accessor = s.GetRequiredService<IPluginAccessor>();
			foreach (IDevice device in accessor.AllEnabledDeviceInterfaces)
			{
				var gnssDevice = device as IGnssPlugin;
				// The device must be enabled as well as being listed among the enabled interfaces.
				if (gnssDevice is not null && device.IsEnabled)
				{
					return gnssDevice;
				}
			}
			return gnssAttachment;
		});
	}
}
