/*
 * Adds a Spot Spray entry to the main menu. Its visibility follows the sprayer device's
 * ShowSpotSprayButton property, and clicking it opens a spot spray lightbox. Its icon is a custom
 * enum value, so the button handles the static ButtonIconConverter.FindCustomIcon event and
 * supplies an image loaded from the plugin's Resources folder. Cleanup detaches the
 * device-property handler.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using GalaSoft.MvvmLight.Command;
using ELBELIA.Alta.Navigation;
using ELBELIA.Alta.Views;
using ELBELIA.Alta.Views.Converters;
using ELBELIA.Devices.DeviceProperties;
using ELBELIA.Plugins.Services;
using ELBELIA.Sprayer.Device;
using ELBELIA.Sprayer.ViewModels;
using Mvvm.Overlay.Lightboxes;

namespace ELBELIA.Sprayer.Buttons
{
  public class SpotSprayButton : MainMenuButton
  {
    /// <summary>
    /// OnFindCustomIcon compares against this value to recognise requests for this button's icon.
    /// </summary>
    public const ButtonIcons SpotSprayButtonIcon = (ButtonIcons) 4608;
    private const string SpotSprayIconFileName = "SpotSpray.png";
    private readonly INavigatorManager _navigatorManager;
    private readonly SprayerDevice _sprayerDevice;

    public SpotSprayButton(SprayerDevice sprayerDevice, INavigatorManager navigatorManager)
      : base("SpotSpray")
    {
      _sprayerDevice = sprayerDevice;
      _navigatorManager = navigatorManager;

      Command = new RelayCommand(ShowSpotSprayMenu);
      Icon = SpotSprayButtonIcon;
      DisplayName = Properties.Resources.SpotSpray;
      // Visibility is read once here. Later changes arrive through the ValueReceived handler
      // subscribed below.
      IsVisible = _sprayerDevice.ShowSpotSprayButton;

      _sprayerDevice.ShowSpotSprayButtonProperty.ValueReceived += ShowSpotSprayButtonPropertyOnValueReceived;

      ButtonIconConverter.FindCustomIcon += OnFindCustomIcon;
    }

    public override void Cleanup()
    {
      base.Cleanup();
      _sprayerDevice.ShowSpotSprayButtonProperty.ValueReceived -= ShowSpotSprayButtonPropertyOnValueReceived;
    }

    private void OnFindCustomIcon(object sender, CustomButtonIconEventArgs e)
    {
      if (e.Icon == SpotSprayButtonIcon)
      {    
            // Resolves to PluginRoot\Resources\SpotSpray.png, so the file has to sit in the
            // plugin's Resources folder. Requests for any other icon value are left untouched.
            var spotSprayIcon = Path.Combine(_sprayerDevice.Configuration.PluginRoot, "Resources", SpotSprayIconFileName);

        e.IconView = new Image
                     {
                       Source = new BitmapImage(new Uri(spotSprayIcon)),
                       Stretch = Stretch.Uniform
                     };
       
      }
    }

    private void ShowSpotSprayButtonPropertyOnValueReceived(object sender, DevicePropertyValueReceivedEventArgs e)
    {
      // Re-reads the device's ShowSpotSprayButton rather than using the event args, so visibility
      // matches the device's value at the moment the event arrives.
      IsVisible = _sprayerDevice.ShowSpotSprayButton;
    }

    private void ShowSpotSprayMenu()
    {
      // Each click builds a new lightbox message that carries the same device and navigator
      // instances this button was constructed with.
      var spotSprayMessage = new SpotSprayLightboxMessage
                             {
                               SprayerDevice = _sprayerDevice,
                               NavigatorManager = _navigatorManager
                             };

      spotSprayMessage.Show();
    }
  }
}
