#pragma warning disable 1591

namespace ELBELIA.Devices.Plugin.H2.Generic.Views {
    using DorneBex.Core;
    using DorneBex.Mvvm;
    using DorneBex.Mvvm.ViewModel;
    using DorneBex.Wpf;
    using DorneBex.Wpf.Extensions;
    using System;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Windows;
    using System.Windows.Controls;
    using Microsoft.Extensions.DependencyInjection;
    using Microsoft.Extensions.Logging;
    using ELBELIA.Devices.Plugin.H2.Generic.ViewModels;
    using ELBELIA.HSeriesGG.Plugin.Views;
    
    
    /// <summary>
    /// StrawIcon
    /// </summary>
    public partial class StrawIcon : System.Windows.Controls.UserControl, System.Windows.Markup.IComponentConnector {
        
        public const int IconId = 21335;
        
        private bool _contentLoaded;
        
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
        
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "10.0.7.0")]
        public void InitializeComponent() {
            if (_contentLoaded) {
                return;
            }
            _contentLoaded = true;
            System.Uri resourceLocater = new System.Uri("/ELBELIA.H2.Generic.Plugin;V5.0.0.0;component/views/strawicon.xaml", System.UriKind.Relative);
            
            #line 1 "..\..\Views\StrawIcon.xaml"
            System.Windows.Application.LoadComponent(this, resourceLocater);
            
            #line default
            #line hidden
        }
        
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "10.0.7.0")]
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
        void System.Windows.Markup.IComponentConnector.Connect(int connectionId, object target) {
            this._contentLoaded = true;
        }
    }
}

#pragma warning restore 1591
