/*
 * Code-behind for a white-balance panel. It exposes seven bindable ICommand dependency properties:
 * BUpCmd, BDownCmd, GUpCmd, GDownCmd, RUpCmd, RDownCmd and ToggleModeCmd, each registered with
 * WhiteBalanceSettings as owner and a null default. It also forwards preset list selection changes
 * to SelectionChangedCmd when the data context is a WhiteBalanceVM, and does nothing for any other
 * context.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace DravaFen.Features.Rayfin
{
    /// <summary>
    /// Interaction logic for WhiteBalanceSettings.xaml
    /// </summary>
    public partial class WhiteBalanceSettings : UserControl
    {
        /// <summary>
        /// WPF sets a bound dependency property through SetValue directly, not through the CLR
        /// wrapper below. Any logic added to a wrapper's setter is skipped for bound values; a
        /// property-changed callback in the metadata is what would run.
        /// </summary>
        public static readonly DependencyProperty BUpCmdProperty =
            DependencyProperty.Register(nameof(BUpCmd), typeof(ICommand), typeof(WhiteBalanceSettings), new PropertyMetadata(null));



        public static readonly DependencyProperty BDownCmdProperty =
            DependencyProperty.Register(nameof(BDownCmd), typeof(ICommand), typeof(WhiteBalanceSettings), new PropertyMetadata(null));

        public static readonly DependencyProperty GUpCmdProperty =
            DependencyProperty.Register(nameof(GUpCmd), typeof(ICommand), typeof(WhiteBalanceSettings), new PropertyMetadata(null));

        public static readonly DependencyProperty GDownCmdProperty =
            DependencyProperty.Register(nameof(GDownCmd), typeof(ICommand), typeof(WhiteBalanceSettings), new PropertyMetadata(null));

        public static readonly DependencyProperty RUpCmdProperty =
            DependencyProperty.Register(nameof(RUpCmd), typeof(ICommand), typeof(WhiteBalanceSettings), new PropertyMetadata(null));

        public static readonly DependencyProperty RDownCmdProperty =
            DependencyProperty.Register(nameof(RDownCmd), typeof(ICommand), typeof(WhiteBalanceSettings), new PropertyMetadata(null));

        public static readonly DependencyProperty ToggleModeCmdProperty =
            DependencyProperty.Register(nameof(ToggleModeCmd), typeof(ICommand), typeof(WhiteBalanceSettings), new PropertyMetadata(null));

        /// <summary>
        /// The cast matches the ICommand type given at registration. A property that was never set
        /// returns the null default.
        /// </summary>
        public ICommand BUpCmd
        {
            get => (ICommand)GetValue(BUpCmdProperty);
            set => SetValue(BUpCmdProperty, value);
        }
        public ICommand BDownCmd
        {
            get => (ICommand)GetValue(BDownCmdProperty);
            set => SetValue(BDownCmdProperty, value);
        }

        public ICommand GUpCmd
        {
            get => (ICommand)GetValue(GUpCmdProperty);
            set => SetValue(GUpCmdProperty, value);
        }
        public ICommand GDownCmd
        {
            get => (ICommand)GetValue(GDownCmdProperty);
            set => SetValue(GDownCmdProperty, value);
        }
        public ICommand RUpCmd
        {
            get => (ICommand)GetValue(RUpCmdProperty);
            set => SetValue(RUpCmdProperty, value);
        }
        public ICommand RDownCmd
        {
            get => (ICommand)GetValue(RDownCmdProperty);
            set => SetValue(RDownCmdProperty, value);
        }

        /// <summary>
        /// Like the other six, this only stores the command. Nothing in this file executes it.
        /// </summary>
        public ICommand ToggleModeCmd
        {
            get => (ICommand)GetValue(ToggleModeCmdProperty);
            set => SetValue(ToggleModeCmdProperty, value);
        }

        /// <summary>
        /// InitializeComponent loads the control's XAML; named elements in it exist only after this
        /// call.
        /// </summary>
        public WhiteBalanceSettings()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Hands the preset list to the view model's SelectionChangedCmd, which acts only while the
        /// list is open, that is when the user picks a preset.
        /// </summary>
        private void Presets_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            (DataContext as WhiteBalanceVM)?.SelectionChangedCmd.Execute(sender);
        }
    }
}
