/*
 * Bridges the sign-in service to the view. It mirrors the signed-in flag, loads the user and the
 * group list after sign-in, and clears state on sign-out. IsStreamAuthenticated is true only while
 * signed in and one loaded group's first item equals the stream log-in's GroupId. It is recomputed
 * both after groups load and when the stream log-in reports success.
 */
using System.Collections.ObjectModel;

using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;

using Microsoft.AspNetCore.SignalR.Client;

using SoldeNia.Core.Features.MAPI;
using SoldeNia.WPF.Shared.Dispatch;
using SoldeNia.WPF.Shared.Extensions;

using DravaFen.Services;

namespace DravaFen.Features.MSAL;

public class SignInVM : ObservableObject
{
    private readonly IDispatcher dispatcher;
    private readonly MAPIService service;
    private readonly SignInService signInService;
    private readonly StreamLogInService streamLogInService;
    private bool isSignedIn;
    private bool isStreamAuthenticated;
    private Microsoft.Graph.User user;
    private Tuple<string, string> selectedGroup;
    private RelayCommand signInCmd, signOutCmd;

    public SignInVM(SignInService signInService, MAPIService service, HubConnection hubConnection, StreamLogInService streamLogInService, IDispatcher dispatcher)
    {
        this.signInService = signInService;
        this.service = service;
        Hub = hubConnection;
        this.streamLogInService = streamLogInService;
        this.dispatcher = dispatcher;
        this.signInService.IsSignedInChanged += SignInService_IsSignedInChanged;
        // Recomputed here because the stream log-in can finish before or after the groups arrive.
        streamLogInService.LoggedIn += (_,_) => { IsStreamAuthenticated = IsSignedIn && Groups.Any(g => g.Item1 == streamLogInService.GroupId); };
    }

    public ObservableCollection<Tuple<string, string>> Groups { get; } = [];
    public HubConnection Hub { get; }
    public bool IsSignedIn
    {
        get => isSignedIn;
        set => Set(ref isSignedIn, value);
    }

    public bool IsStreamAuthenticated
    {
        get => isStreamAuthenticated;
        set => Set(ref isStreamAuthenticated, value);
    }

    public Tuple<string, string> SelectedGroup
    {
        get => selectedGroup;
        set => Set(ref selectedGroup, value);
    }

    public RelayCommand SignInCmd => signInCmd ??= new RelayCommand(async () => { await signInService.SignInAsync(); });

    /// <summary>
    /// Clears the groups before signing out. The false signed-in event that may follow only resets
    /// IsStreamAuthenticated and leaves Groups untouched.
    /// </summary>
    public RelayCommand SignOutCmd => signOutCmd ??= new RelayCommand(async () =>
                                      {
                                          if (Groups.Any())
                                          {
                                              dispatcher.Invoke(() => Groups.Clear());
                                          }

                                          await signInService.SignOutAsync();
                                      });

    public Microsoft.Graph.User User
    {
        get => user;
        set => Set(ref user, value);
    }

    /// <summary>
    /// async void, so it runs on from the event handler without being awaited, and any exception is
    /// not returned to the caller.
    /// </summary>
    private async void ReadGroups()
    {
        if (!signInService.IsSignedIn)
        {
            return;
        }

        if (Groups.Any())
        {
            dispatcher.Invoke(() => Groups.Clear());
        }

        // Groups are added after the await, so the new entries arrive after the clear above has
        // been requested.
        Groups.AddRange(await signInService.GetGroupsAsync());
        IsStreamAuthenticated = IsSignedIn && Groups.Any(g => g.Item1 == streamLogInService.GroupId);
        // FirstOrDefault leaves SelectedGroup null when the account has no groups.
        SelectedGroup = Groups.FirstOrDefault();
    }

    private void SignInService_IsSignedInChanged(object sender, bool e)
    {
        IsSignedIn = e;
        if (IsSignedIn)
        {
            // The user is fetched on a pool thread while ReadGroups starts immediately. The two
            // loads finish in no fixed order.
            Task.Run(async () => User = await signInService.GetUserAsync());
            ReadGroups();
        }
        else
        {
            IsStreamAuthenticated = false;
        }
    }
}
