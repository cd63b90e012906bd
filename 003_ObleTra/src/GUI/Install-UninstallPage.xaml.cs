/*
 * Install/uninstall page bound to the shared data context. Its Next button returns to a new
 * browser selection page and fills the button area with an empty page.
 */
using System.Windows;
using System.Windows.Controls;

namespace ObleTra.GUI
{
    /// <summary>
    /// Interaction logic for Install_UninstallPage.xaml
    /// </summary>
    public partial class Install_Uninstall_Page : Page
    {
        public Install_Uninstall_Page(object dataContext)
        {
            InitializeComponent();
            IUPage.DataContext = dataContext;
        }

        private void NextButton_Click(object sender, RoutedEventArgs e)
        {
            MainView.Instance.SetContent(new BrowserInstallPage(), new Page());
        }
    }
}
