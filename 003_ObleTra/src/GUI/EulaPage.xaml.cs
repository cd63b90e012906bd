/*
 * Licence page that loads eula.rtf from the executable's folder into its rich text box.
 */
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;

namespace ObleTra.GUI
{
    /// <summary>
    /// Interaction logic for EulaPage.xaml
    /// </summary>
    public partial class EulaPage : Page
    {
        public EulaPage(object dataContext)
        {
            InitializeComponent();
            eulaPage.DataContext = dataContext;
            // Selecting everything first makes the load below replace the whole document rather
            // than insert at the caret.
            eulaBox.SelectAll();

            string path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            // FileMode.Open throws if the file is missing, so construction fails.
            eulaBox.Selection.Load(new FileStream(Path.Combine(path, "eula.rtf"), FileMode.Open, FileAccess.Read), DataFormats.Rtf);
        }
    }
}
