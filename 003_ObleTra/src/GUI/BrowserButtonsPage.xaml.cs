/*
 * Button bar for the browser selection step. On Next it checks whether Chrome or Firefox is both
 * selected and running in the current user's session. If so, it shows the close-browsers page;
 * otherwise it shows the install page and runs the install command.
 */
using Obsavio.Utilities;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace ObleTra.GUI
{
    /// <summary>
    /// Interaction logic for BrowserButtonsPage.xaml
    /// </summary>
    public partial class BrowserButtonsPage : Page
    {
        public BrowserButtonsPage(object dataContext)
        {
            InitializeComponent();
            bButtonsPage.DataContext = dataContext;
        }

        private void NextButton_Click(object sender, RoutedEventArgs e)
        {
            var vm = (MainViewModel)bButtonsPage.DataContext;

            // Only processes in this process's Windows session count, so browsers run by other
            // logged-on users do not trigger the close screen.
            int activeSessionId = Process.GetCurrentProcess().SessionId;

            var chromeInstances = Process.GetProcessesByName("chrome").Where(c => c.SessionId == activeSessionId).ToList();
            var firefoxInstances = Process.GetProcessesByName("firefox").Where(f => f.SessionId == activeSessionId).ToList();

            // A browser counts as open only if it is also selected; Chrome running but unchecked
            // gives false.
            bool chromeOpen = vm.Chrome && chromeInstances.Count > 0;
            bool firefoxOpen = vm.Firefox && firefoxInstances.Count > 0;

            // Check to see if "closing" screen should appear
            if (chromeOpen || firefoxOpen)
            {
                MainView.Instance.SetContent(new BrowserClosePage(chromeOpen, firefoxOpen), new IUButtonsPage(bButtonsPage.DataContext));
            }
            else
            {
                MainView.Instance.SetContent(new Install_Uninstall_Page(bButtonsPage.DataContext), new IUButtonsPage(bButtonsPage.DataContext));
                vm.InstallCommand.Execute(null);
            }
        }
    }
}
