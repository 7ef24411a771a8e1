/*
 * List-item control whose code-behind only loads its XAML layout.
 */
using System.Windows.Controls;

namespace ELBELIA.Gnss.Plugin.Views
{
    public partial class MapInfoListItem : UserControl
    {
        public MapInfoListItem()
        {
            InitializeComponent();
        }
    }
}
