/*
 * A user control whose code exposes four services as dependency properties, so its XAML and a
 * parent view can bind them in. Each service defaults to null until bound. The control does no
 * work of its own beyond InitializeComponent.
 */
using System.Windows;
using System.Windows.Controls;

using SoldeNia.Core.Desktop.Services;

using DravaFen.Features.Recording;
using DravaFen.Services;

using SymeBex.DVR.ViewModels;

namespace DravaFen.Features.MediaCaptureWizard;

/// <summary>
/// Interaction logic for MediaCaptureWizard.xaml
/// </summary>
public partial class MediaCaptureWizard : UserControl
{
    /// <summary>
    /// The registered name must match the CLR property name for bindings to find it.
    /// </summary>
    public static readonly DependencyProperty BlackboxServiceProperty =
        DependencyProperty.Register("BlackboxService", typeof(BlackboxService), typeof(MediaCaptureWizard), new PropertyMetadata(default(BlackboxService)));

    /// <summary>
    /// Same pattern as BlackboxServiceProperty, typed as FrameGrabService with a null default.
    /// </summary>
    public static readonly DependencyProperty FrameGrabServiceProperty =
        DependencyProperty.Register("FrameGrabService", typeof(FrameGrabService), typeof(MediaCaptureWizard), new PropertyMetadata(default(FrameGrabService)));

    /// <summary>
    /// The owner type is MediaCaptureWizard. The value type is SoldeNiaRecorderVM, and GetValue
    /// casts to that type.
    /// </summary>
    public static readonly DependencyProperty SoldeNiaRecordingVMProperty =
        DependencyProperty.Register("SoldeNiaRecordingVM", typeof(SoldeNiaRecorderVM), typeof(MediaCaptureWizard), new PropertyMetadata(default(SoldeNiaRecorderVM)));

    /// <summary>
    /// The registered name is Transitioner while the value type is TransitionerService. The CLR
    /// property below uses the registered name.
    /// </summary>
    public static readonly DependencyProperty TransitionerProperty =
        DependencyProperty.Register("Transitioner", typeof(TransitionerService), typeof(MediaCaptureWizard), new PropertyMetadata(default(TransitionerService)));

    public MediaCaptureWizard()
    {
        InitializeComponent();
    }

    public BlackboxService BlackboxService
    {
        get => (BlackboxService)GetValue(BlackboxServiceProperty);
        set => SetValue(BlackboxServiceProperty, value);
    }

    public FrameGrabService FrameGrabService
    {
        get => (FrameGrabService)GetValue(FrameGrabServiceProperty);
        set => SetValue(FrameGrabServiceProperty, value);
    }

    /// <summary>
    /// The CLR name SoldeNiaRecordingVM differs from its type SoldeNiaRecorderVM; bindings must use the
    /// registered name.
    /// </summary>
    public SoldeNiaRecorderVM SoldeNiaRecordingVM
    {
        get => (SoldeNiaRecorderVM)GetValue(SoldeNiaRecordingVMProperty);
        set => SetValue(SoldeNiaRecordingVMProperty, value);
    }

    public TransitionerService Transitioner
    {
        get => (TransitionerService)GetValue(TransitionerProperty);
        set => SetValue(TransitionerProperty, value);
    }
}
