/*
 * Supplies map buttons for a map project. A top-level map context gets one AB line wizard button,
 * built from the injected project manager, field observer and logger factory. A sub-map context
 * gets no buttons.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using Microsoft.Extensions.Logging;

using ELBELIA.Alta;
using ELBELIA.Alta.Plugins;
using ELBELIA.Alta.Storage;
using ELBELIA.Alta.Storage.Map;

using DorneBex.Wpf.ViewModels;

namespace ELBELIA.Gnss.Plugin
{
	public class GnssNoteTakingMapServices : IMapButtonProvider
	{
		private readonly IMapProjectManager _mapProjectManager;
		private readonly IFieldObserver _fieldObserver;
		private readonly ILoggerFactory _loggerFactory;

		/// <summary>
		/// The constructor rejects each null dependency at once, so a missing one fails at
		/// construction and not when buttons are requested.
		/// </summary>
		public GnssNoteTakingMapServices( IMapProjectManager mapProjectManager, IFieldObserver fieldObserver,
			ILoggerFactory loggerFactory )
		{
			_mapProjectManager = mapProjectManager ?? throw new ArgumentNullException( nameof( mapProjectManager ) );
			_fieldObserver = fieldObserver ?? throw new ArgumentNullException( nameof( fieldObserver ) );
			_loggerFactory = loggerFactory ?? throw new ArgumentNullException( nameof( loggerFactory ) );
		}

		/// <summary>
		/// The list is already complete, so it is returned wrapped in a finished task.
		/// </summary>
		public Task<IReadOnlyList<IconButtonViewModel>> GetButtons( MapProjectContext context )
		{
			// A null SubMapContext is the only case that gets the wizard button, and it receives
			// this context's identifier.
			if( context.SubMapContext == null )
			{
				return Task.FromResult<IReadOnlyList<IconButtonViewModel>>( new List<IconButtonViewModel>()
				{
					new ABLineWizardButton( _mapProjectManager, context.Identifier, _fieldObserver, _loggerFactory )
				} );
			}

			return Task.FromResult<IReadOnlyList<IconButtonViewModel>>( Array.Empty<IconButtonViewModel>() );
		}

		public void Dispose()
		{
		}
	}
}
