/*
 * A user control that exposes four boolean dependency properties for its XAML to bind to. One
 * controls whether the recording choice can change, and three control whether the data, recording
 * and stills sections show. It has no validation and no code beyond InitializeComponent.
 */
using System.Windows;
using System.Windows.Controls;

namespace DravaFen.Features.MediaCaptureWizard;

/// <summary>
/// Interaction logic for MediaFoldersFiles.xaml
/// </summary>
public partial class MediaFoldersFiles : UserControl
{
    /// <summary>
    /// Defaults to true, like the three Show flags, so everything is enabled and visible when a
    /// parent binds nothing.
    /// </summary>
    public static readonly DependencyProperty CanChangeRecordProperty =
        DependencyProperty.Register("CanChangeRecord", typeof(bool), typeof(MediaFoldersFiles), new PropertyMetadata(true));

    /// <summary>
    /// These flags are registered on MediaFoldersFiles. Bindings to MediaFolderFiles use that
    /// class's own separate properties.
    /// </summary>
    public static readonly DependencyProperty ShowDataProperty =
        DependencyProperty.Register("ShowData", typeof(bool), typeof(MediaFoldersFiles), new PropertyMetadata(true));

    public static readonly DependencyProperty ShowRecordingProperty =
        DependencyProperty.Register("ShowRecording", typeof(bool), typeof(MediaFoldersFiles), new PropertyMetadata(true));

    public static readonly DependencyProperty ShowStillsProperty =
        DependencyProperty.Register("ShowStills", typeof(bool), typeof(MediaFoldersFiles), new PropertyMetadata(true));

    public MediaFoldersFiles()
    {
        InitializeComponent();
    }

    public bool CanChangeRecord
    {
        get => (bool)GetValue(CanChangeRecordProperty);
        set => SetValue(CanChangeRecordProperty, value);
    }

    public bool ShowData
    {
        get => (bool)GetValue(ShowDataProperty);
        set => SetValue(ShowDataProperty, value);
    }

    public bool ShowRecording
    {
        get => (bool)GetValue(ShowRecordingProperty);
        set => SetValue(ShowRecordingProperty, value);
    }

    public bool ShowStills
    {
        get => (bool)GetValue(ShowStillsProperty);
        set => SetValue(ShowStillsProperty, value);
    }
}
