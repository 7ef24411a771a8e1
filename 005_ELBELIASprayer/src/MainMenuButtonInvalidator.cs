/*
 * Refreshes the main menu's buttons whenever the injected device is enabled or disabled. The
 * constructor subscribes one handler to both events, and Dispose removes it from both. On each
 * event the handler uses reflection: it finds the view model locator's private dictionary of view
 * models, then the main menu view model in it, then that view model's private button-loading
 * method. It wraps that method in an Action and runs it. The lookup is repeated on every event, so
 * a main menu created after this object still gets refreshed.
 */
using System;
using System.Collections;
using System.Linq;
using System.Reflection;
using DorneBex.Core;
using ELBELIA.Alta.Plugins;
using ELBELIA.Devices;
using DorneBex.Mvvm;
using Microsoft.Extensions.Logging;

namespace ELBELIA.Sprayer;

/// <summary>
/// Each resolution creates a separate instance with its own event subscriptions, so each instance
/// needs its own Dispose call to unsubscribe.
/// </summary>
[Injectable(InjectAs.Transient)]
public sealed class MainMenuButtonInvalidator : IDisposable
{
    private readonly IEnableable _device;

    private readonly ILogger _logger;
    private readonly IPluginAccessor _pluginAccessor;
    private readonly IViewModelLocator _viewModelLocator;

    public MainMenuButtonInvalidator(IEnableable device,
                                     IViewModelLocator viewModelLocator,
                                     IPluginAccessor pluginAccessor,
                                     ILogger<MainMenuButtonInvalidator> logger)
    {
        _device = device;
        _viewModelLocator = viewModelLocator;
        _pluginAccessor = pluginAccessor;
        _logger = logger;

        // One handler serves both events, so both subscriptions must be removed together in
        // Dispose.
        _device.Enabled += DeviceOnEnabledOrDisabled;
        _device.Disabled += DeviceOnEnabledOrDisabled;
    }

    public void Dispose()
    {
        _device.Enabled -= DeviceOnEnabledOrDisabled;
        _device.Disabled -= DeviceOnEnabledOrDisabled;
    }

    private void DeviceOnEnabledOrDisabled(object? sender, EventArgs e)
    {
        // Null means that no matching field, view model or method was found, and the event then
        // does nothing.
        var invalidateMainMenu = FindMainMenuInvalidationMethod();
        if (invalidateMainMenu != null)
        {
            invalidateMainMenu();
        }
    }

    public Action? FindMainMenuInvalidationMethod()
    {
        var vlFields = _viewModelLocator.GetType().GetFields(BindingFlags.Instance | BindingFlags.NonPublic);
        foreach (var field in vlFields)
        {
            // Fields are matched by substring, so a field whose name contains "viewModels"
            // anywhere also qualifies.
            if (!field.Name.Contains("viewModels"))
            {
                continue;
            }

            // Requires the field's value to be a non-null IDictionary; the cast and the Values
            // access sit outside the lambda's try.
            IDictionary viewModels = (IDictionary)field.GetValue(_viewModelLocator)!;
            foreach (var viewModel in viewModels.Values)
            {
                // Matching uses the simple type name only, so the namespace is ignored.
                if (viewModel.GetType().Name == "MainMenuViewModel")
                {
                    var mainMenuViewModelMethods = viewModel.GetType().GetMethods(BindingFlags.Instance | BindingFlags.NonPublic);

                    foreach (var method in mainMenuViewModelMethods)
                    {
                        // The first non-public method whose name contains "LoadButtons" wins; it
                        // is invoked with no arguments, so it must take no parameters.
                        if (method.Name.Contains("LoadButtons"))
                        {
                            Action invalidationMethod = () =>
                            {
                                try
                                {
                                    // Checked each time the Action runs, not when it is built, so
                                    // a null button-services collection at run time skips the
                                    // reload.
                                    if (_pluginAccessor.Plugins.MainMenuButtonServices == null)
                                    {
                                        return;
                                    }
                                    method.Invoke(viewModel, null);
                                }
                                catch (Exception ex)
                                {
                                    // A failure is logged as a warning and not rethrown to the
                                    // code that raised the device event.
                                    _logger.LogWarning(ex);
                                }
                            };

                            return invalidationMethod;
                        }
                    }
                }
            }
        }

        return null;
    }
}
