/*
 * Code-behind for the pan-and-tilt control. It declares two boolean dependency properties, both
 * false by default, that the markup can bind to. It also routes the keypad's click events to the
 * PanAndTiltVM found in DataContext, and the clicks do nothing when the DataContext is anything
 * else.
 */
using System.Windows;
using System.Windows.Controls;

namespace DravaFen.Features.Rayfin;

/// <summary>
///     Interaction logic for PanAndTilt.xaml
/// </summary>
public partial class PanAndTilt : UserControl
{
    #region Constructors

    public PanAndTilt()
    {
        InitializeComponent();
    }

    #endregion

    #region Properties

    /// <summary>
    /// Plain wrapper over ShowButtonsOnlyProperty. WPF bindings set the dependency property
    /// directly, so any logic added here would not run for them.
    /// </summary>
    public bool ShowButtonsOnly
    {
        get { return (bool)GetValue( ShowButtonsOnlyProperty ); }
        set { SetValue( ShowButtonsOnlyProperty, value ); }
    }

    public static readonly DependencyProperty ShowButtonsOnlyProperty =
        DependencyProperty.Register( "ShowButtonsOnly", typeof(bool), typeof(PanAndTilt), new PropertyMetadata( false ) );

    public bool ShowKeyboard
    {
        get { return (bool)GetValue( ShowKeyboardProperty ); }
        set { SetValue( ShowKeyboardProperty, value ); }
    }

    public static readonly DependencyProperty ShowKeyboardProperty =
        DependencyProperty.Register( "ShowKeyboard", typeof(bool), typeof(PanAndTilt), new PropertyMetadata( false ) );

    #endregion

    #region Methods

    // The keypad's buttons move the head one step through the view model's direction methods.
    private void MoveUp_Click( object sender, RoutedEventArgs e ) => ( DataContext as PanAndTiltVM )?.MoveUp();
    private void MoveDown_Click( object sender, RoutedEventArgs e ) => ( DataContext as PanAndTiltVM )?.MoveDown();
    private void MoveLeft_Click( object sender, RoutedEventArgs e ) => ( DataContext as PanAndTiltVM )?.MoveLeft();
    private void MoveRight_Click( object sender, RoutedEventArgs e ) => ( DataContext as PanAndTiltVM )?.MoveRight();

    #endregion
}
