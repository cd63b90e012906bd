/*
 * Button bar for the install step. Install shows a new install/uninstall page with the shared data
 * context and keeps this same button page as the second content area.
 */
using System.Windows;
using System.Windows.Controls;

namespace ObleTra.GUI
{
    /// <summary>
    /// Interaction logic for IUButtonsPage.xaml
    /// </summary>
    public partial class IUButtonsPage : Page
    {
        public IUButtonsPage(object dataContext)
        {
            InitializeComponent();
            iuButtonsPage.DataContext = dataContext;
        }

        private void InstallButton_Click(object sender, RoutedEventArgs e)
        {
            MainView.Instance.SetContent(new Install_Uninstall_Page(iuButtonsPage.DataContext), iuButtonsPage);
        }
    }
}
