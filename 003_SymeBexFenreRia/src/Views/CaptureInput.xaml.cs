/*
 * Code-behind for a user control that exposes three dependency properties for XAML binding: two
 * boolean flags, ShowAudio and ShowImageManipulation, both defaulting to true, and a StartCommand
 * with no default.
 */
using SoldeNia.Core.Extensions;
using SoldeNia.Core.Logging;
using SymeBex.FenreRia.Extensions;
using SymeBex.FenreRia.ViewModels;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace SymeBex.FenreRia.Views
{
    /// <summary>
    /// Interaction logic for CaptureInput.xaml
    /// </summary>
    public partial class CaptureInput : UserControl
    {
        public CaptureInput()
        {
            InitializeComponent();
        }

        /// <summary>
        /// A CLR wrapper only; bindings and styles call GetValue and SetValue directly, so any
        /// logic added here would be bypassed.
        /// </summary>
        public bool ShowAudio
        {
            get => (bool)GetValue(ShowAudioProperty);
            set => SetValue(ShowAudioProperty, value);
        }

        public bool ShowImageManipulation
        {
            get => (bool)GetValue(ShowImageManipulationProperty);
            set => SetValue(ShowImageManipulationProperty, value);
        }

        public ICommand StartCommand
        {
            get => (ICommand)GetValue(StartCommandProperty);
            set => SetValue(StartCommandProperty, value);
        }

        /// <summary>
        /// The registered name must match the wrapper's name for XAML to resolve it; the metadata
        /// sets the default to true.
        /// </summary>
        public static readonly DependencyProperty ShowAudioProperty = DependencyProperty.Register(
            "ShowAudio", typeof(bool), typeof(CaptureInput), new PropertyMetadata(true));

        public static readonly DependencyProperty ShowImageManipulationProperty = DependencyProperty.Register(
            "ShowImageManipulation", typeof(bool), typeof(CaptureInput), new PropertyMetadata(true));

        /// <summary>
        /// Metadata with no default leaves StartCommand null until it is bound or set.
        /// </summary>
        public static readonly DependencyProperty StartCommandProperty = DependencyProperty.Register(
            "StartCommand", typeof(ICommand), typeof(CaptureInput), new PropertyMetadata());
    }
}
