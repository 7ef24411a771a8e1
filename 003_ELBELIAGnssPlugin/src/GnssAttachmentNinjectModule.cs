/*
 * Registers one pre-built GNSS attachment instance in the Ninject kernel, both under its interface
 * and under its concrete type. IGnssPlugin is resolved per request through a factory method. It
 * prefers the attachment when it is enabled, then the first enabled IGnssPlugin among the plugin
 * host's enabled device interfaces. If neither applies, it falls back to the attachment, even when
 * that is disabled or null.
 */
using ELBELIA.Devices;
using ELBELIA.Plugins.Hosting;
using ELBELIA.Alta.Storage;
using Ninject;
using Ninject.Modules;

namespace ELBELIA.Gnss.Plugin
{
	public class GnssAttachmentNinjectModule : NinjectModule
	{
		private readonly GnssAttachment _attachment;
		public GnssAttachmentNinjectModule(GnssAttachment attachment)
		{
			_attachment = attachment;
		}

		#region Overrides of NinjectModule
		public override void Load()
		{

			Bind<IGnssAttachment>().ToConstant(_attachment).InSingletonScope();
			Bind<GnssAttachment>().ToConstant(_attachment).InSingletonScope();

		    // No scope is given, so this lookup reruns on every resolve and can pick a different
		    // plugin as devices are enabled or disabled.
		    Bind<IGnssPlugin>().ToMethod((c) =>
		    {
		        if (_attachment != null && _attachment.IsEnabled)
		        {
		            return _attachment;
		        }

		        var pluginHost = c.Kernel.Get<IPluginHost>();
		        foreach (var device in pluginHost.AllEnabledDeviceInterfaces)
		        {
		            if (device is IGnssPlugin plugin && plugin.IsEnabled)
		            {
		                return plugin;
		            }
		        }

		        return _attachment;
		    });

		}

		#endregion
	}
}
