/*
 * List view control; its code-behind only loads the XAML layout.
 */
using System.Windows.Controls;

namespace ELBELIA.Gnss.Plugin.Views
{
    public partial class MapsListView : UserControl
    {
        public MapsListView()
        {
            InitializeComponent();
        }
    }
}
