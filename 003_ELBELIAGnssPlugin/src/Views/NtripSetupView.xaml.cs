using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Security;
using System.Windows;
using System.Windows.Controls;
using ELBELIA.Gnss.Plugin.ViewModels;
using DorneBex.Core;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;
using DorneBex.Wpf;
using DorneBex.Settings;

namespace ELBELIA.Gnss.Plugin.Views;

/// <summary>
///     Interaction logic for NtripSetupView.
/// </summary>
[AutoView(typeof(NtripSetupViewModel))]
public partial class NtripSetupView : IView<NtripSetupViewModel>
{
    /// <summary>
    ///     Lock to prevent circular references when updating SecureString and view.
    /// </summary>
    private bool _passwordChangingFromView;

    /// <summary>
    ///     Constructs the view to display the NTRIP settings.
    /// </summary>
    public NtripSetupView()
    {
        InitializeComponent();
        NtripPasswordBox.PasswordChanged += NtripPasswordBoxOnPasswordChanged;
        // Only a setup view model is handled; the handler is attached to each one assigned and
        // never removed from the previous.
        DataContextChanged += (_, args) =>
        {
            if (args.NewValue is not NtripSetupViewModel vm)
            {
                return;
            }

            // Setting Password here raises PasswordChanged, which pushes the same value back into
            // the model.
            NtripPasswordBox.Password = vm.Password.ToInsecureString();
            vm.PropertyChanged += ViewModelOnPropertyChanged;
        };
    }

    /// <summary>
    ///     Updates the secure string when the password box updates.
    /// </summary>
    /// <param name="sender">The component that triggered the event.</param>
    /// <param name="routedEventArgs">Event Args</param>
    private void NtripPasswordBoxOnPasswordChanged(object sender, RoutedEventArgs routedEventArgs)
    {
        // The flag stops the model's resulting Password notification from writing the same value
        // back into the box.
        _passwordChangingFromView = true;
        ViewModel.Password = NtripPasswordBox.SecurePassword;
    }


    /// <summary>
    ///     Updates the password box when the view model's password updates.
    /// </summary>
    /// <param name="sender">The component that triggered the event.</param>
    /// <param name="propertyChangedEventArgs">Event Args</param>
    [SuppressMessage("ReSharper", "RedundantBoolCompare")]
    private void ViewModelOnPropertyChanged(object sender, PropertyChangedEventArgs propertyChangedEventArgs)
    {
        if (propertyChangedEventArgs.PropertyName == "Password" && !_passwordChangingFromView)
        {
            // A null or empty secure string yields an empty box instead of converting it.
            NtripPasswordBox.Password = ViewModel.Password is { Length: > 0 }
                ? ViewModel.Password.ToInsecureString()
                : string.Empty;
        }

        // Reset on every notification, so the flag covers only the first change notification after
        // a view edit.
        _passwordChangingFromView = false;
    }

    #region IView Implementation

    private NtripSetupViewModel? _boundViewModel;

    /// <summary>
    ///     Gets a strongly-typed instance of the view model currently
    ///     assigned to this view.
    /// </summary>
    public NtripSetupViewModel ViewModel => _boundViewModel ?? SafeCastDataContext();

    /// <summary>
    ///     Gets an instance of the strongly-typed view model that
    ///     is assigned to this view.
    /// </summary>
    IViewModel IView.ViewModel => ViewModel;

    /// <summary>
    ///     Binds a specific instance of a view model to this view.
    /// </summary>
    /// <param name="viewModel">The view model to bind.</param>
    public void BindViewModel(NtripSetupViewModel viewModel)
    {
        if (ViewModel != null)
        {
            ViewModel.Disposed -= WhenViewModelDisposed;
        }

        if (Dispatcher.CheckAccess())
        {
            _boundViewModel = viewModel;
            DataContext = viewModel;

            if (viewModel != null)
            {
                viewModel.Disposed += WhenViewModelDisposed;
            }
        }
        else
        {
            Dispatcher.Invoke(() =>
            {
                _boundViewModel = viewModel;
                DataContext = viewModel;

                if (viewModel != null)
                {
                    viewModel.Disposed += WhenViewModelDisposed;
                }
            });
        }
    }

    /// <summary>
    ///     Safely casts the <code>DataContext</code> property of this view to
    ///     the strongly-typed view model associated with this view.
    /// </summary>
    private NtripSetupViewModel SafeCastDataContext()
    {
        if (Dispatcher.CheckAccess())
        {
            return DataContext as NtripSetupViewModel;
        }

        return Dispatcher.Invoke(() => DataContext as NtripSetupViewModel);
    }

    void IView.BindViewModel(IViewModel viewModel)
    {
        BindViewModel((NtripSetupViewModel) viewModel);
    }

    /// <summary>
    ///     When the view model is disposed, unsubscribe this view from its events.
    /// </summary>
    private void WhenViewModelDisposed(object sender, System.EventArgs e)
    {
        if (sender is not NtripSetupViewModel viewModel)
        {
            return;
        }

        viewModel.Disposed -= WhenViewModelDisposed;
    }

    #endregion
}
