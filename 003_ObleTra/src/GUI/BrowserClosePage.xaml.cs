/*
 * Page that tells the user to close browsers, holding flags for whether Chrome and Firefox were
 * found running when it was created.
 */
using System.Windows;
using System.Windows.Controls;

namespace ObleTra.GUI
{
    /// <summary>
    /// Interaction logic for BrowserClosePage.xaml
    /// </summary>
    public partial class BrowserClosePage : Page
    {
        public bool chrome { get; set; }
        public bool firefox { get; set; }
        public BrowserClosePage(bool chrome, bool firefox)
        {
            this.chrome = chrome;
            this.firefox = firefox;
            InitializeComponent();
        }
    }
}
