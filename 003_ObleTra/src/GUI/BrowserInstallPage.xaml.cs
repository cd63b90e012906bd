/*
 * Browser selection page that pre-checks a box for each browser found installed and shows the Edge
 * box only when Edge is found. Shared Checked and Unchecked handlers copy each box's state into
 * the matching flag on the main view model, including the enterprise option.
 */
using Obsavio.Utilities;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace ObleTra.GUI
{
    /// <summary>
    /// Interaction logic for BrowserInstallPage.xaml
    /// </summary>
    public partial class BrowserInstallPage : Page
    {
        public BrowserInstallPage()
        {
            InitializeComponent();

            // Check if any browsers already exist & set checkboxes to corresponding values
            List<BrowserApplication> browsers = Helper.FindInstalledBrowsers();
            foreach (var browser in browsers)
            {
                switch (browser)
                {
                    case BrowserApplication.CHROME:
                        ChromeBox.IsChecked = true;
                        break;
                    case BrowserApplication.FIREFOX:
                        FirefoxBox.IsChecked = true;
                        break;
                    case BrowserApplication.OPERA:
                        OperaBox.IsChecked = true;
                        break;
                    case BrowserApplication.EDGE:
                        EdgeBox.IsChecked = true;
                        // Edge's box becomes visible only here, so its visibility otherwise comes
                        // from the markup.
                        EdgeBox.Visibility = Visibility.Visible;
                        break;
                    default:
                        // Browser values without a checkbox are skipped; continue here moves
                        // straight to the next browser.
                        continue;
                }
            }
        }

        private void Box_Checked(object sender, RoutedEventArgs e)
        {
            // Both handlers are shared by every box and dispatch on the control's Name, so a name
            // matching no case changes nothing.
            string name = ((CheckBox)sender).Name;

            switch (name)
            {
                case "ChromeBox":
                    MainView.Model.Chrome = true;
                    break;
                case "FirefoxBox":
                    MainView.Model.Firefox = true;
                    break;
                case "OperaBox":
                    MainView.Model.Opera = true;
                    break;
                case "EdgeBox":
                    MainView.Model.Edge = true;
                    break;
                // This box sets DisableUnlock rather than a browser flag.
                case "EnterpriseBox":
                    MainView.Model.DisableUnlock = true;
                    break;
            }
        }

        private void Box_Unchecked(object sender, RoutedEventArgs e)
        {
            // Mirror of Box_Checked: every case must match the one there, so that unchecking
            // clears the same flag that checking set.
            string name = ((CheckBox)sender).Name;

            switch (name)
            {
                case "ChromeBox":
                    MainView.Model.Chrome = false;
                    break;
                case "FirefoxBox":
                    MainView.Model.Firefox = false;
                    break;
                case "OperaBox":
                    MainView.Model.Opera = false;
                    break;
                case "EdgeBox":
                    MainView.Model.Edge = false;
                    break;
                case "EnterpriseBox":
                    MainView.Model.DisableUnlock = false;
                    break;
            }
        }
    }
}
