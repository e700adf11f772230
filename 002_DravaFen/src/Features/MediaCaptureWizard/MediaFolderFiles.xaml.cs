/*
 * A user control for a base directory and a filename template. It exposes visibility flags and an
 * IsValid flag as dependency properties. IsValid is recomputed after load and after each edit of
 * either text box. It is set from the WPF validation errors of those two boxes, not from any check
 * of its own.
 */
using System.Windows;
using System.Windows.Controls;

namespace DravaFen.Features.MediaCaptureWizard;

/// <summary>
/// Interaction logic for MediaFolderFiles.xaml
/// </summary>
public partial class MediaFolderFiles : UserControl
{
    /// <summary>
    /// Defaults to true, as do the three Show flags, so every section is shown and editable until a
    /// binding says otherwise.
    /// </summary>
    public static readonly DependencyProperty CanChangeRecordProperty =
        DependencyProperty.Register("CanChangeRecord", typeof(bool), typeof(MediaFolderFiles), new PropertyMetadata(true));

    /// <summary>
    /// Starts false and stays false until the first delayed check after Loaded.
    /// </summary>
    public static readonly DependencyProperty IsValidProperty =
        DependencyProperty.Register("IsValid", typeof(bool), typeof(MediaFolderFiles), new PropertyMetadata(false));

    public static readonly DependencyProperty ShowDataProperty =
        DependencyProperty.Register("ShowData", typeof(bool), typeof(MediaFolderFiles), new PropertyMetadata(true));

    public static readonly DependencyProperty ShowRecordingProperty =
        DependencyProperty.Register("ShowRecording", typeof(bool), typeof(MediaFolderFiles), new PropertyMetadata(true));

    public static readonly DependencyProperty ShowStillsProperty =
        DependencyProperty.Register("ShowStills", typeof(bool), typeof(MediaFolderFiles), new PropertyMetadata(true));

    public MediaFolderFiles()
    {
        // Subscribed before InitializeComponent. The text handlers come after it because the named
        // boxes exist only once the XAML is loaded.
        Loaded += (_, _) => { SetIsValidAsync(); };
        InitializeComponent();
        TxtBaseDirectoryFullName.TextChanged += (_,_) => SetIsValidAsync();
        FilenameTemplate.TextChanged += (_, _) => SetIsValidAsync();
    }

    public bool CanChangeRecord
    {
        get => (bool)GetValue(CanChangeRecordProperty);
        set => SetValue(CanChangeRecordProperty, value);
    }

    public bool IsValid
    {
        get => (bool)GetValue(IsValidProperty);
        set => SetValue(IsValidProperty, value);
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

    /// <summary>
    /// Each call is started and not awaited, so quick typing launches several overlapping checks.
    /// Each reads the current errors, so the last to finish sets the value.
    /// </summary>
    private async Task SetIsValidAsync()
    {
        // The 250 ms wait moves the read past the triggering event, so errors that the boxes'
        // bindings record for the new text can be counted.
        await Task.Delay(250);
        IsValid = Validation.GetErrors(TxtBaseDirectoryFullName).Count == 0 && Validation.GetErrors(FilenameTemplate).Count == 0;
    }
}
