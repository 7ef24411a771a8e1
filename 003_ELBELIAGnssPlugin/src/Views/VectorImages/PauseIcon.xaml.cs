using System.Windows;
using System.Windows.Controls;

namespace ELBELIA.Gnss.Plugin.Views.VectorImages {
    /// <summary>
    /// Interaction logic for PauseIcon.xaml
    /// </summary>
    public partial class PauseIcon 
    {
        /// <summary>
        /// Code-behind for the pause vector image; the drawing itself lives in the XAML.
        /// </summary>
        public PauseIcon()
        {
            InitializeComponent();
        }

    
    }
}
