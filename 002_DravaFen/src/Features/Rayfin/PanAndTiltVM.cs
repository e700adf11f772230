/*
 * Drives a camera pan-and-tilt head over REST and holds its settings. A joystick vector or a
 * keypad step is turned into a pan/tilt speed pair, adjusted for tilt inversion and the chosen
 * rotation, and sent as a move request. Each move starts a one-second timer that polls the head's
 * position into Pan and Tilt until StopAllCmd stops it. The members not marked JsonIgnore (Id,
 * DisableEndstops, InvertTilt, SelectedRotation) form the serialised setting.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Ioc;
using Microsoft.AspNetCore.SignalR.Client;
using SoldeNia.WPF.Infrastructure.Settings;
using SoldeNia.WPF.Shared.Abstractions;
using SoldeNia.WPF.Shared.Unsorted;
using SymeBex.DVR.Services;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Effects;
using System.Windows.Threading;

namespace DravaFen.Features.Rayfin;

[Obfuscation( Exclude = true )]
public class PanAndTiltVM : ObservableObject, ISetting, IId
{
    #region Constructors

    /// <summary>
    /// Used when deserialising. Only Id is set, so such an instance has no RestHelper, no rotation
    /// choices and no poll timer.
    /// </summary>
    [JsonConstructor]
    public PanAndTiltVM( int id )
    {
        Id = id;
    }

    /// <summary>
    /// The constructor SimpleIoc uses. Besides Id and the REST helper, it fills the four rotation
    /// choices that Move compares against and builds the auto-reset poll timer.
    /// </summary>
    [PreferredConstructor]
    public PanAndTiltVM( int id, RestHelper restHelper )
    {
        Id = id;
        this.restHelper = restHelper;
        
        RotationDegrees.Add( "0" );
        RotationDegrees.Add( "90" );
        RotationDegrees.Add( "180" );
        RotationDegrees.Add( "270" );

        pollTimer = new System.Timers.Timer( 1000 );
        pollTimer.AutoReset = true;
        pollTimer.Elapsed += (_, _) => GetState();
    }

    #endregion

    #region Properties

    [JsonIgnore]
    public List<string> RotationDegrees { get; } = new();

    public bool DisableEndstops
    {
        get => disableEndstops;
        set => Set( ref disableEndstops, value );
    }

    [JsonIgnore]
    public RelayCommand DisableEndstopsCmd => disableEndstopsCmd ?? ( disableEndstopsCmd = new RelayCommand( async () =>
    {
        DisableEndstops = true;
        await DisableEndstopsAsync();
    } ) );

    /// <summary>
    /// Clears the flag only; no request is sent to the head.
    /// </summary>
    [JsonIgnore]
    public RelayCommand EnableEndstopsCmd => enableEndstopsCmd ?? ( enableEndstopsCmd = new RelayCommand( () =>
    {
        DisableEndstops = false;
    } ) );

    [JsonIgnore]
    public Point Force
    {
        get => force;
        set => Set( ref force, value );
    }

    [PrimaryKey]
    public int Id { get; set; }

    public bool InvertTilt
    {
        get => invertTilt;
        set => Set( ref invertTilt, value );
    }

    [JsonIgnore]
    public RelayCommand MoveCmd => moveCmd ?? ( moveCmd = new RelayCommand( async () =>
    {
        // Sends the current Force vector, then reads the head's position once straight away.
        Move( Force );
        GetState();
    } ));

    [JsonIgnore]
    public int Pan
    {
        get => pan;
        private set => Set( ref pan, value );
    }

    public string SelectedRotation
    {
        get => rotationSelected;
        set => Set( ref rotationSelected, value );
    }

    [JsonIgnore]
    public RelayCommand StopAllCmd => stopAllCmd ?? ( stopAllCmd = new RelayCommand( async () =>
    {
        // Stops the head and the polling. After two seconds, one more read shows where the head
        // came to rest.
        await restHelper.RestGetAsync( "pantilt/stop" );
        pollTimer.Stop();
        await Task.Delay( 2000 );
        GetState();
    } ));

    [JsonIgnore]
    public int Tilt
    {
        get => tilt;
        private set => Set( ref tilt, value );
    }

    #endregion

    #region Methods

    public Task ApplySettingsAsync( object clone )
    {
        // Copies only DisableEndstops and SelectedRotation; InvertTilt and Id are left as they
        // are.
        var settings = clone as PanAndTiltVM;
        DisableEndstops = settings.DisableEndstops;
        SelectedRotation = settings.SelectedRotation;
        return Task.CompletedTask;
    }

    public async Task DisableEndstopsAsync()
    {
        if( !restHelper.IsConnected ) return;
        await restHelper.RestGetAsync( "pantilt/disableendstops" );
    }

    public async void Move( Point vector )
    {
        // Make a point at the center of the joystick
        var joystickCenter = new Point( 0, 0 );

        // Find distance and angle from center
       var vectorFromCenter = CartesianToPolar( vector, joystickCenter );

        // The distance sits in Y. A distance under 5 is a dead zone and sends a zero move without
        // starting the poll timer.
        if( vectorFromCenter.Y < 5 )
        {
            await restHelper.RestGetAsync( $"pantilt/move/0/0" );
            return;
        }

        // Speed grows linearly from 32 at the center to 64 at a distance of 100, so a keypad step
        // of 5 gives 33.6.
        var x = vectorFromCenter.Y / 100 * 32 + 32;
        var y = x;

        // The angle in X picks one of eight sectors; with WPF's downward Y axis, 0° is right and
        // 90° is down. Straight sectors zero the other axis, diagonal sectors keep both, and the
        // sign flips follow the direction.
        if( vectorFromCenter.X >= 337.5 || vectorFromCenter.X < 22.5 ) { y = 0; }
        else
        if( vectorFromCenter.X >= 22.5 && vectorFromCenter.X < 67.5 ) { }
        else
        if( vectorFromCenter.X >= 67.5 && vectorFromCenter.X < 111.5 ) { x = 0; }
        else
        if( vectorFromCenter.X >= 111.5 && vectorFromCenter.X < 157.5 ) { x = -x; }
        else
        if( vectorFromCenter.X >= 157.5 && vectorFromCenter.X < 202.5 ) { x = -x; y = 0; }
        else
        if( vectorFromCenter.X >= 202.5 && vectorFromCenter.X < 247.5 ) { x = -x; y = -y; }
        else
        if( vectorFromCenter.X >= 247.5 && vectorFromCenter.X < 293.5 ) { x = 0; y = -y; }
        else
        if( vectorFromCenter.X >= 293.5 && vectorFromCenter.X < 337.5 ) { y = -y; }

        // Flips Y so that screen-down becomes a negative tilt. Example: MoveDown's (0, 5) lies at
        // 90° with distance 5, so x becomes 0 and y becomes 33.6, then -33.6. At rotation "0" the
        // request is pantilt/move/0/-33, because the cast truncates.
        y = -y;

        if( InvertTilt ) y = -y;

        // Each rotation swaps or negates the axes before sending. A SelectedRotation not in the
        // list sends no move, though the timer still starts.
        if( SelectedRotation == RotationDegrees[0] ) await restHelper.RestGetAsync( $"pantilt/move/{(int)x}/{(int)y}" );
        if( SelectedRotation == RotationDegrees[1] ) await restHelper.RestGetAsync( $"pantilt/move/{(int)y}/{(int)-x}" );
        if( SelectedRotation == RotationDegrees[2] ) await restHelper.RestGetAsync( $"pantilt/move/{(int)-x}/{(int)-y}" );
        if( SelectedRotation == RotationDegrees[3] ) await restHelper.RestGetAsync( $"pantilt/move/{(int)-y}/{(int)x}" );

        pollTimer.Start();
    }

    public void MoveDown() { Move( new Point( 0, 5 ) ); }
    public void MoveLeft() { Move( new Point( -5, 0 ) ); }
    public void MoveRight() { Move( new Point( 5, 0 ) ); }
    public void MoveUp() { Move( new Point( 0, -5 ) ); }

    private Point CartesianToPolar( Point cart, Point origin )
    {
        // Atan2 gives -180..180 degrees; adding 360 and taking the remainder maps this to 0..360,
        // so (0, -5) becomes 270°. The result packs the angle in X and the distance in Y.
        var angle = ( ( Math.Atan2( cart.Y - origin.Y, cart.X - origin.X ) / Math.PI * 180.0 ) + 360 ) % 360;
        var distance = Math.Sqrt( ( cart.X - origin.X ) * ( cart.X - origin.X ) + ( cart.Y - origin.Y ) * ( cart.Y - origin.Y ) );
        return new Point( angle, distance );
    }

    private async Task GetState()
    {
        // A null reply leaves Pan and Tilt unchanged; keys that are present are parsed with
        // int.Parse.
        var state = await restHelper.RestGetAsync<Dictionary<string, string>>( "pantilt/state" );
        if( state is null )
            return;

        if( state.ContainsKey( "pan" ) )
            Pan = int.Parse( state["pan"] );

        if( state.ContainsKey( "tilt" ) )
            Tilt = int.Parse( state["tilt"] );
    }

    #endregion

    #region Private

    private readonly RestHelper? restHelper;
    private bool disableEndstops;
    private RelayCommand? disableEndstopsCmd;
    private RelayCommand? enableEndstopsCmd;
    private Point force;
    private bool invertTilt;
    
    private RelayCommand? moveCmd;
    private int pan;
    private System.Timers.Timer pollTimer;
    private RelayCommand? stopAllCmd;
    private int tilt;
    /// <summary>
    /// Starts equal to RotationDegrees[0], so a fresh instance sends moves without remapping the
    /// axes.
    /// </summary>
    private string rotationSelected = "0";

    #endregion
}
