/*
 * Code-behind that registers four bool dependency properties, so hosts can set or bind them on the
 * control. ShowNetworkFactor defaults to false and the others to true.
 */
using System.Windows;
using System.Windows.Controls;

namespace DravaFen.Features.Edge
{
    public partial class EdgeStreamingControls : UserControl
    {
        /// <summary>
        /// Registering through DependencyProperty lets bindings, styles and the metadata default
        /// all supply the value the wrapper below reads.
        /// </summary>
        public static readonly DependencyProperty ShowAudioProperty =
            DependencyProperty.Register(
                nameof(ShowAudio),
                typeof(bool),
                typeof(EdgeStreamingControls),
                new PropertyMetadata(true));

        public static readonly DependencyProperty ShowNetworkFactorProperty =
            DependencyProperty.Register(
                nameof(ShowNetworkFactor),
                typeof(bool),
                typeof(EdgeStreamingControls),
                new PropertyMetadata(false));

        public static readonly DependencyProperty ShowServerProperty =
            DependencyProperty.Register(
                nameof(ShowServer),
                typeof(bool),
                typeof(EdgeStreamingControls),
                new PropertyMetadata(true));

        public static readonly DependencyProperty ShowTransmissionTypeProperty =
            DependencyProperty.Register(
                nameof(ShowTransmissionType),
                typeof(bool),
                typeof(EdgeStreamingControls),
                new PropertyMetadata(true));

        public EdgeStreamingControls()
        {
            InitializeComponent();
        }

        /// <summary>
        /// These wrappers only call GetValue and SetValue. WPF bindings set the dependency property
        /// directly, so extra logic added to a wrapper would be skipped for bound values.
        /// </summary>
        public bool ShowAudio
        {
            get => (bool)GetValue(ShowAudioProperty);
            set => SetValue(ShowAudioProperty, value);
        }

        public bool ShowNetworkFactor
        {
            get => (bool)GetValue(ShowNetworkFactorProperty);
            set => SetValue(ShowNetworkFactorProperty, value);
        }

        public bool ShowServer
        {
            get => (bool)GetValue(ShowServerProperty);
            set => SetValue(ShowServerProperty, value);
        }

        public bool ShowTransmissionType
        {
            get => (bool)GetValue(ShowTransmissionTypeProperty);
            set => SetValue(ShowTransmissionTypeProperty, value);
        }
    }
}
