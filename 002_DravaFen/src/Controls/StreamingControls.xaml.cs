/*
 * Code-behind for the streaming controls, exposing boolean dependency properties for the markup
 * using the control to set or bind; the code-behind itself reads none of them, and every flag but
 * ShowNetworkFactor defaults to true.
 */
using System.Windows;
using System.Windows.Controls;

namespace DravaFen.Controls
{
    /// <summary>
    /// Interaction logic for StreamingControls.xaml
    /// </summary>
    public partial class StreamingControls : UserControl
    {
        public StreamingControls()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The only flag that is off by default.
        /// </summary>
        public static readonly DependencyProperty ShowNetworkFactorProperty = DependencyProperty.Register(
            nameof(ShowNetworkFactor), typeof(bool), typeof(StreamingControls), new PropertyMetadata(false));

        /// <summary>
        /// The CLR wrappers only call GetValue and SetValue; bindings and styles set the value
        /// through the dependency property itself and skip these setters.
        /// </summary>
        public bool ShowNetworkFactor
        {
            get { return (bool)GetValue(ShowNetworkFactorProperty); }
            set { SetValue(ShowNetworkFactorProperty, value); }
        }

        public static readonly DependencyProperty ShowPresentationProperty = DependencyProperty.Register(
    nameof(ShowPresentation), typeof(bool), typeof(StreamingControls), new PropertyMetadata(true));

        public bool ShowPresentation
        {
            get { return (bool)GetValue(ShowPresentationProperty); }
            set { SetValue(ShowPresentationProperty, value); }
        }

        public static readonly DependencyProperty ShowServerProperty = DependencyProperty.Register(
            nameof(ShowServer), typeof(bool), typeof(StreamingControls), new PropertyMetadata(true));

        public bool ShowServer
        {
            get { return (bool)GetValue(ShowServerProperty); }
            set { SetValue(ShowServerProperty, value); }
        }

        /// <summary>
        /// This registration sits before the ShowAudio wrapper, but each wrapper uses its own
        /// matching field, so the order has no effect.
        /// </summary>
        public static readonly DependencyProperty ShowTransmissionTypeProperty = DependencyProperty.Register(
            nameof(ShowTransmissionType), typeof(bool), typeof(StreamingControls), new PropertyMetadata(true));

        /// <summary>
        /// Reads and writes ShowAudioProperty, registered just below.
        /// </summary>
        public bool ShowAudio
        {
            get { return (bool)GetValue(ShowAudioProperty); }
            set { SetValue(ShowAudioProperty, value); }
        }

        public static readonly DependencyProperty ShowAudioProperty = DependencyProperty.Register(
            nameof(ShowAudio), typeof(bool), typeof(StreamingControls), new PropertyMetadata(true));

        /// <summary>
        /// Wrapper for ShowTransmissionTypeProperty, registered above ShowAudio.
        /// </summary>
        public bool ShowTransmissionType
        {
            get { return (bool)GetValue(ShowTransmissionTypeProperty); }
            set { SetValue(ShowTransmissionTypeProperty, value); }
        }

        public static readonly DependencyProperty ShowOneTimeAddressProperty = DependencyProperty.Register(
            nameof(ShowOneTimeAddress), typeof(bool), typeof(StreamingControls), new PropertyMetadata(true));

        public bool ShowOneTimeAddress
        {
            get { return (bool)GetValue(ShowOneTimeAddressProperty); }
            set { SetValue(ShowOneTimeAddressProperty, value); }
        }
    }
}
