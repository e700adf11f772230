/*
 * Code-behind for a settings user control that exposes two bindable boolean dependency properties,
 * IsAudioEnabled and SaveAsSeparate, so a host view can bind them.
 */
using System.Windows;
using System.Windows.Controls;

namespace DravaFen.Features.Recording
{
    /// <summary>
    /// Interaction logic for RecordingSettings.xaml
    /// </summary>
    public partial class RecordingSettings : UserControl
    {
        /// <summary>
        /// PropertyMetadata(true) leaves audio enabled until a binding or setter changes it.
        /// </summary>
        public static readonly DependencyProperty IsAudioEnabledProperty =
        DependencyProperty.Register(
            nameof(IsAudioEnabled),
            typeof(bool),
            typeof(RecordingSettings),
            new PropertyMetadata(true)
        );

        /// <summary>
        /// Defaults to false until something sets it.
        /// </summary>
        public static readonly DependencyProperty SaveAsSeparateProperty =
        DependencyProperty.Register(
            nameof(SaveAsSeparate),
            typeof(bool),
            typeof(RecordingSettings),
            new PropertyMetadata(false)
        );
        public RecordingSettings()
        {
            InitializeComponent();
        }

        public bool IsAudioEnabled
        {
            // The CLR wrappers only call GetValue and SetValue. WPF bindings set the dependency
            // property directly, so any logic added to these accessors would be bypassed.
            get => (bool)GetValue(IsAudioEnabledProperty);
            set => SetValue(IsAudioEnabledProperty, value);
        }

        public bool SaveAsSeparate
        {
            get => (bool)GetValue(SaveAsSeparateProperty);
            set => SetValue(SaveAsSeparateProperty, value);
        }

    }
}
