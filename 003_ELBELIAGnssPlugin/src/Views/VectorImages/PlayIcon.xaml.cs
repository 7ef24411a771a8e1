using System.Windows;
using System.Windows.Controls;

namespace ELBELIA.Gnss.Plugin.Views.VectorImages {
    /// <summary>
    /// Interaction logic for PlayIcon.xaml
    /// </summary>
    public partial class PlayIcon 
    {
        /// <summary>
        /// Code-behind for the play vector image; the drawing itself lives in the XAML.
        /// </summary>
        public PlayIcon()
        {
            InitializeComponent();
        }

    
    }
}
