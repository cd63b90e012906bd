/*
 * Button bar for the licence page. Accept replaces both content areas with the browser selection
 * page and its button bar, passing on the same data context.
 */
using System.Windows;
using System.Windows.Controls;

namespace ObleTra.GUI
{
    /// <summary>
    /// Interaction logic for EulaButtonPage.xaml
    /// </summary>
    public partial class EulaButtonPage : Page
    {
        public EulaButtonPage(object dataContext)
        {
            InitializeComponent();
            eulaButtonPage.DataContext = dataContext;
        }

        private void Accept_Click(object sender, RoutedEventArgs e)
        {
            MainView.Instance.SetContent(new BrowserInstallPage(), new BrowserButtonsPage(eulaButtonPage.DataContext));
        }
    }
}
