using System.Windows.Controls;

namespace ObleTra.GUI
{
    /// <summary>
    /// Interaction logic for CollisionPage.xaml
    /// </summary>
    public partial class CollisionPage : Page
    {
        public CollisionPage()
        {
            // Shows only a static message and takes no data context.
            InitializeComponent();
        }
    }
}
