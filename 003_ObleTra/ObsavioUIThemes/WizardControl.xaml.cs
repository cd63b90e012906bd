/*
 * Code-behind for a borderless wizard frame: it exposes dependency properties for the XAML to bind
 * and lets the owning window supply the close, minimise and drag behaviour.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Obsavio.UIThemes
{
    /// <summary>
    /// A borderless wizard frame: a title image with close and minimise buttons, the page, and the
    /// page's buttons below it.
    /// </summary>
    public partial class WizardControl : UserControl
    {
        public static readonly DependencyProperty TitleImageProperty = DependencyProperty.Register(nameof(TitleImage), typeof(ImageSource), typeof(WizardControl));
        public static readonly DependencyProperty MainContentProperty = DependencyProperty.Register(nameof(MainContent), typeof(object), typeof(WizardControl));
        public static readonly DependencyProperty ButtonContentProperty = DependencyProperty.Register(nameof(ButtonContent), typeof(object), typeof(WizardControl));
        /// <summary>
        /// When one of these is bound to an element's Width or Height, the NaN default keeps the
        /// size automatic until a value is set.
        /// </summary>
        public static readonly DependencyProperty WizardHeightProperty = DependencyProperty.Register(nameof(WizardHeight), typeof(double), typeof(WizardControl), new PropertyMetadata(double.NaN));
        public static readonly DependencyProperty WizardWidthProperty = DependencyProperty.Register(nameof(WizardWidth), typeof(double), typeof(WizardControl), new PropertyMetadata(double.NaN));

        public WizardControl()
        {
            // InitializeComponent builds the XAML tree and sets the named elements CloseButton,
            // MinimizeButton and DragArea, which InitializeMouseHandlers relies on.
            InitializeComponent();
        }

        /// <summary>
        /// Returns the control itself, so bindings can reach its properties through a Wizard path.
        /// </summary>
        public WizardControl Wizard => this;

        public ImageSource TitleImage
        {
            get => (ImageSource) GetValue(TitleImageProperty);
            set => SetValue(TitleImageProperty, value);
        }

        public object MainContent
        {
            get => GetValue(MainContentProperty);
            set => SetValue(MainContentProperty, value);
        }

        public object ButtonContent
        {
            get => GetValue(ButtonContentProperty);
            set => SetValue(ButtonContentProperty, value);
        }

        public double WizardHeight
        {
            get => (double) GetValue(WizardHeightProperty);
            set => SetValue(WizardHeightProperty, value);
        }

        public double WizardWidth
        {
            get => (double) GetValue(WizardWidthProperty);
            set => SetValue(WizardWidthProperty, value);
        }

        /// <summary>
        /// Each call adds handlers without removing earlier ones, so calling it twice makes close
        /// and minimise run twice per click; the drag handler is attached unchanged, so the caller
        /// decides what a press on the drag area does.
        /// </summary>
        public void InitializeMouseHandlers(Action close, Action minimize, MouseButtonEventHandler mouseDown)
        {
            CloseButton.Click += (sender, e) => close();
            MinimizeButton.Click += (sender, e) => minimize();
            DragArea.MouseDown += mouseDown;
        }
    }
}
