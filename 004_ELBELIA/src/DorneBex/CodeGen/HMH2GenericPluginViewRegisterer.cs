/*
 * Maps view model types to delegates that build their WPF views, so an IViewFactory can create the
 * matching view for a given view model.
 */
using DorneBex.Mvvm;
using ELBELIA.Devices.Plugin.H2;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Windows;
using ELBELIA.Devices.Plugin.H2.Generic.ViewModels;
using ELBELIA.Devices.Plugin.H2.Generic.Views;
using System.ComponentModel.DataAnnotations;
using ELBELIA.Devices.Plugin.H2.Generic.Attachment;
using System.Collections.Immutable;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using DorneBex.Core;

namespace DorneBex.CodeGen
{
	public sealed class HMH2GenericPluginViewRegisterer : IViewRegisterer
	{
        public void RegisterViews(IViewFactory factory)
		{
            // Each call pairs a view model type with a delegate, and every call of that delegate
            // returns a new view instance rather than a shared one.
            factory.Register<ELBELIA.Devices.ActuatorControlsViewModel, ActuatorControlsView>(() => new ActuatorControlsView());
            factory.Register<DebugStreamingDiagnosticViewModel, DebugStreamingDiagnosticView>(() => new DebugStreamingDiagnosticView());
        }
	}
}
