/*
 * Code-behind for a user control that exposes five dependency properties for XAML binding:
 * StartCommand and StopCommand, which have no default, and three boolean flags (ShowAudio,
 * ShowImageManipulation and ShowStopButton), each defaulting to true.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace SymeBex.FenreRia.Views
{
    /// <summary>
    /// Interaction logic for VideoInput.xaml
    /// </summary>
    public partial class VideoInput : UserControl
    {
        public VideoInput()
        {
            InitializeComponent();
        }

        
        /// <summary>
        /// Like the other wrappers here, this forwards to GetValue and SetValue only, because
        /// bindings and styles bypass it and call those methods directly.
        /// </summary>
        public ICommand StartCommand
        {
            get => (ICommand)GetValue(StartCommandProperty);
            set => SetValue(StartCommandProperty, value);
        }

        public ICommand StopCommand
        {
            get => (ICommand)GetValue(StopCommandProperty);
            set => SetValue(StopCommandProperty, value);
        }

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

        /// <summary>
        /// Defaults to true through its metadata, so it reads true unless set or bound.
        /// </summary>
        public bool ShowStopButton
        {
            get => (bool)GetValue(ShowStopButtonProperty);
            set => SetValue(ShowStopButtonProperty, value);
        }

        /// <summary>
        /// Each registered name matches its wrapper property, which XAML needs in order to resolve
        /// the property; a rename must change both.
        /// </summary>
        public static readonly DependencyProperty ShowAudioProperty = DependencyProperty.Register(
            "ShowAudio", typeof(bool), typeof(VideoInput), new PropertyMetadata(true));
        public static readonly DependencyProperty ShowImageManipulationProperty = DependencyProperty.Register(
            "ShowImageManipulation", typeof(bool), typeof(VideoInput), new PropertyMetadata(true));
        public static readonly DependencyProperty ShowStopButtonProperty = DependencyProperty.Register(
            "ShowStopButton", typeof(bool), typeof(VideoInput), new PropertyMetadata(true));

        /// <summary>
        /// Empty metadata gives a null default, so StartCommand is null until bound.
        /// </summary>
        public static readonly DependencyProperty StartCommandProperty = DependencyProperty.Register(
            "StartCommand", typeof(ICommand), typeof(VideoInput), new PropertyMetadata());

        /// <summary>
        /// StopCommand likewise stays null until bound or set.
        /// </summary>
        public static readonly DependencyProperty StopCommandProperty = DependencyProperty.Register(
            "StopCommand", typeof(ICommand), typeof(VideoInput), new PropertyMetadata());

    }
}
