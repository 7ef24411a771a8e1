using System.Windows;
using System.Windows.Controls;

namespace ELBELIA.Gnss.Plugin.Views.VectorImages
{
    /// <summary>
    /// Interaction logic for Minus.xaml
    /// </summary>
    public partial class Minus : UserControl
    {
        /// <summary>
        /// Builds the vector minus icon from its XAML.
        /// </summary>
        public Minus()
        {
            InitializeComponent();
        }
    }
}
