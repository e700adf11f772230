/*
 * Applies white-balance actions to every started camera at once. It takes the WhiteBalanceVM of
 * each started RayfinService and forwards each colour step command to all of them. It also watches
 * the multi-camera control's IsActive flag. Whenever that control becomes active, and after a
 * toggle while it is active, the first started camera acts as the reference: its auto mode is
 * copied to the others, and in manual mode its R, G and B gains are copied too.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using GalaSoft.MvvmLight.CommandWpf;

namespace DravaFen.Features.Rayfin;

public class MultiWhiteBalanceVM
{
    #region Constructors

    public MultiWhiteBalanceVM( IEnumerable<RayfinService> rayfins, MultiRayfinControlVM multi )
    {
        this.rayfins = rayfins;
        // isActive is refreshed only through this handler, so it stays false until the first
        // IsActive change is reported.
        multi.PropertyChanged += ( _, e ) =>
        {
            if( e.PropertyName == nameof( multi.IsActive ) )
            {
                isActive = multi.IsActive;
                if( isActive ) ResetAsync();
            }
        };
    }

    #endregion

    #region Properties

    public RelayCommand BDownCmd => bDownCmd ?? ( bDownCmd = new RelayCommand( () =>
    {
        var rayfins = GetStartedRayfins();
        // Parallel.ForEach runs the matching step command of each started camera concurrently and
        // returns when all have run; the other five step commands work the same way.
        Parallel.ForEach( rayfins, r => r.BDownCmd.Execute( null ) );
    }));

    public RelayCommand BUpCmd => bUpCmd ?? ( bUpCmd = new RelayCommand( () =>
    {
        var rayfins = GetStartedRayfins();
        Parallel.ForEach( rayfins, r => r.BUpCmd.Execute( null ) );
    } ) );

    public RelayCommand GDownCmd => gDownCmd ?? ( gDownCmd = new RelayCommand( () =>
    {
        var rayfins = GetStartedRayfins();
        Parallel.ForEach( rayfins, r => r.GDownCmd.Execute( null ) );
    } ) );

    public RelayCommand GUpCmd => gUpCmd ?? ( gUpCmd = new RelayCommand( () =>
    {
        var rayfins = GetStartedRayfins();
        Parallel.ForEach( rayfins, r => r.GUpCmd.Execute( null ) );
    } ) );

    public RelayCommand RDownCmd => rDownCmd ?? ( rDownCmd = new RelayCommand( () =>
    {
        var rayfins = GetStartedRayfins();
        Parallel.ForEach( rayfins, r => r.RDownCmd.Execute( null ) );
    } ) );

    public RelayCommand RUpCmd => rUpCmd ?? ( rUpCmd = new RelayCommand( () =>
    {
        var rayfins = GetStartedRayfins();
        Parallel.ForEach( rayfins, r => r.RUpCmd.Execute( null ) );
    } ) );

    public RelayCommand ToggleWhiteBalanceCmd => toggleWhiteBalanceCmd ?? ( toggleWhiteBalanceCmd = new RelayCommand(async () =>
    {
        var rayfins = GetStartedRayfins();
        foreach( var rayfin in rayfins )
        {
            // The toggles run one after another, and the one-second wait gives the cameras time
            // before the first camera's IsAuto is read.
            rayfin.ToggleWhiteBalanceCmd.Execute( null );
        }

        await Task.Delay( 1000 );
        // Nothing is switched when no camera is started.
        if( isActive && rayfins.FirstOrDefault()?.IsAuto == false ) SwitchToManualAsync();
    }));

    #endregion

    #region Methods

    /// <summary>
    /// The query is lazy, so each enumeration re-checks IsStarted; a null IsStarted counts as not
    /// started.
    /// </summary>
    private IEnumerable<WhiteBalanceVM> GetStartedRayfins() => rayfins.Where(r => r.RayfinInput.IsStarted == true).Select(r => r.WhiteBalance);

    private async Task ResetAsync()
    {
        var started = GetStartedRayfins();
        var firstRayfinIsAuto = started.FirstOrDefault()?.IsAuto;
        // With no started camera the fallback of true is used, but there is nothing to set.
        // Example: three started cameras, the first in manual with R=10, G=20, B=30: all three are
        // set to manual and then given 10, 20 and 30.
        await Parallel.ForEachAsync( started, async (r, _) => await r.SetIsAutoAsync( firstRayfinIsAuto ?? true ) );
        if( firstRayfinIsAuto == false ) SwitchToManualAsync();
    }

    private async Task SwitchToManualAsync()
    {
        var rayfins = GetStartedRayfins();
        
        // Both callers first check that a started camera reports IsAuto false, and its gains
        // become the reference for the rest.
        var r = rayfins.First().R;
        var g = rayfins.First().G;
        var b = rayfins.First().B;

        await Parallel.ForEachAsync( rayfins, async (w, _) => w.R = r  );
        await Parallel.ForEachAsync( rayfins, async (w, _) => w.G = g );
        await Parallel.ForEachAsync( rayfins, async (w, _) => w.B = b );
    }

    #endregion

    #region Private

    private readonly IEnumerable<RayfinService> rayfins;
    private RelayCommand? bDownCmd;
    private RelayCommand? bUpCmd;
    private RelayCommand? gDownCmd;
    private RelayCommand? gUpCmd;
    private bool isActive;
    private RelayCommand? rDownCmd;
    private RelayCommand? rUpCmd;
    private RelayCommand? toggleWhiteBalanceCmd;

    #endregion
}
