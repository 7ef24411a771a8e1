#pragma warning disable 1591

namespace ELBELIA.Devices.Plugin.H2.Generic.Views {
    using DorneBex.Core;
    using DorneBex.Mvvm;
    using DorneBex.Mvvm.ViewModel;
    using DorneBex.Wpf;
    using System;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Windows;
    using System.Windows.Controls;
    using Microsoft.Extensions.DependencyInjection;
    using Microsoft.Extensions.Logging;
    using ELBELIA.Devices.Plugin.H2.Generic.ViewModels;
    
    
    /// <summary>
    /// StrawIcon
    /// </summary>
    public partial class StrawIcon : System.Windows.Controls.UserControl {
        
        public const int IconId = 21335;
        
        public StrawIcon() {
            this.InitializeComponent();
        }
        
        /// <summary>
        /// Icon
        /// </summary>
        public static DorneBex.Wpf.ButtonIcons Icon {
            get { 
                int icon = IconId;
                return (ButtonIcons)icon;
            }
        }
        
    }
}

#pragma warning restore 1591
