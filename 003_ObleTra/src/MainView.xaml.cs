/*
 * Shows the installer window, waits until package detection has finished, then picks the first
 * wizard page from the view model's flags: collision first, then install, else the
 * install/uninstall choice. It also publishes itself and the view model through static fields,
 * which the view model reads for the handle it passes to the engine.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Reflection;

namespace ObleTra
{
    /// <summary>
    /// Interaction logic for MainView.xaml
    /// </summary>
    public partial class MainView : Window
    {
        #region Variabes
        internal static MainView Instance;
        internal static MainViewModel Model;
        internal IntPtr Handle;
        #endregion

        internal MainView(MainViewModel viewModel)
        {
            InitializeComponent();
            WizardControl.Wizard.TitleImage = new System.Windows.Media.Imaging.BitmapImage(new System.Uri(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Obsavio-Logo.png")));
            Instance = this;
            Model = viewModel;
            Handle = Process.GetCurrentProcess().Handle;
            mainView.DataContext = viewModel;

            // Spins until OnDetectPackageComplete sets DetectionComplete; Detect must already be
            // running, as Run arranges, or this never ends.
            while (!Model.DetectionComplete)
            { }

            if (Model.Collision)
                SetContent(new ObleTra.GUI.CollisionPage(), null);
            else if (Model.InstallEnabled)
                SetContent(new ObleTra.GUI.EulaPage(Model), new ObleTra.GUI.EulaButtonPage(Model));
            else
                SetContent(new ObleTra.GUI.Install_Uninstall_Page(Model), new ObleTra.GUI.IUButtonsPage(Model));

            this.BringIntoView();
        }

        #region Event Handlers
        internal void SetContent(Page newPage, Page newButtonPage)
        {
            WizardControl.Wizard.MainContent = newPage;
            WizardControl.Wizard.ButtonContent = newButtonPage;
        }

        private void Grid_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove needs the left button held.
            if (e.ChangedButton == MouseButton.Left)
            {
                this.DragMove();
            }
        }

        private void mainView_Loaded(object sender, RoutedEventArgs e)
        {
            // Leaves 160 units for the rest of the layout, e.g. a 600-high window gives a 440-high
            // wizard.
            WizardControl.Wizard.WizardHeight = this.Height - 160;
            WizardControl.Wizard.WizardWidth = this.Width;

            // The close action goes through ExitCommand, so closing during an install requests
            // cancellation rather than quitting.
            WizardControl.InitializeMouseHandlers(
                () => Model.ExitCommand.Execute(null),
                () => this.WindowState = WindowState.Minimized,
                Grid_MouseDown);
        }
        #endregion
    }
}
