/*
 * Code-behind for the camera connection panel. It exposes the connection view model and the camera
 * list as dependency properties, and derives HasRayfins from the list so the markup can react to
 * whether any camera is present. HasRayfins is a plain property announced through
 * INotifyPropertyChanged. A callback keeps it current whenever a new list is assigned, and that
 * list's CollectionChanged events keep it current afterwards.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using SymeBex.FenreRia.Services;
using SymeBex.FenreRia.ViewModels;

namespace DravaFen.Features.Rayfin;

/// <summary>
///     Interaction logic for RayfinConnection.xaml
/// </summary>
public partial class RayfinConnection : UserControl, INotifyPropertyChanged
{
    #region Constructors

    public RayfinConnection()
    {
        
        InitializeComponent();
    }

    #endregion

    #region Properties

    public static readonly DependencyProperty RayfinConnectionVMProperty = DependencyProperty.Register( "RayfinConnectionVM",
        typeof(RayfinConnectionVM), typeof(RayfinConnection), new PropertyMetadata( null ) );

    public RayfinConnectionVM RayfinConnectionVM
    {
        get => (RayfinConnectionVM)GetValue( RayfinConnectionVMProperty );
        set => SetValue( RayfinConnectionVMProperty, value );
    }

    /// <summary>
    /// The default empty collection comes from the metadata, so the change callback does not run
    /// for it and HasRayfins keeps its initial false.
    /// </summary>
    public static readonly DependencyProperty RayfinsProperty =
        DependencyProperty.Register( "Rayfins", typeof(ObservableCollection<RayfinCameraControlVM>), typeof(RayfinConnection),
            new PropertyMetadata(
                new ObservableCollection<RayfinCameraControlVM>(), RayfinsChanged ) );

    public ObservableCollection<RayfinCameraControlVM> Rayfins
    {
        get => (ObservableCollection<RayfinCameraControlVM>)GetValue( RayfinsProperty );
        set => SetValue( RayfinsProperty, value );
    }

    private static void RayfinsChanged( DependencyObject d, DependencyPropertyChangedEventArgs e )
    {
        var owner = (RayfinConnection)d;
        var rayfins = owner.Rayfins;

        if( rayfins is not null )
        {
            owner.HasRayfins = rayfins.Any();
            // Each newly assigned collection gets its own handler, which re-evaluates Any() on
            // every add, remove or reset.
            rayfins.CollectionChanged += ( s, a ) =>
            {
                owner.HasRayfins = rayfins.Any();
            };
        }
    }

    private bool hasRayfins;

    public bool HasRayfins
    {
        get => hasRayfins;
        set
        {
            // PropertyChanged is raised only when the value actually changes.
            if( hasRayfins == value ) return;
            hasRayfins = value;
            PropertyChanged?.Invoke( this, new PropertyChangedEventArgs( nameof( HasRayfins ) ) );
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    #endregion
}
