/*
 * A view model that watches the strings received by a chosen communicator, passes each one to its
 * Matcher and exposes the latest data and latest match. Setting ExpressionToMatch or HeaderToMatch
 * also switches MatchType, so the string set last decides the kind of matching. The Matcher's
 * MatchUpdated event becomes LatestMatch, which raises this class's own MatchUpdated. The handler
 * is attached when Selected changes and detached by SelectionChangedCmd when a list drops the
 * item. Only the preferred constructor wires these pieces and sets InputCollection.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System.Windows.Controls;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using GalaSoft.MvvmLight.Ioc;
using SoldeNia.WPF.Infrastructure.Communication;
using SoldeNia.WPF.Infrastructure.Settings;
using SoldeNia.WPF.Shared.Abstractions;
using SoldeNia.WPF.Shared.Unsorted;

namespace SymeBex.Overlay.ViewModels.Overlays;

[Obfuscation(Exclude = true)]
public class DataMatchVM : ObservableObject, ISetting, IId
{
    private string expressionToMatch;
    private string format;
    private string headerToMatch;
    private string latestData;
    private string latestMatch;
    private MatchTypes matchType;
    private ISenderReceiver<CommunicationData> selected;
    private RelayCommand<SelectionChangedEventArgs> selectionChangedCmd;
    /// <summary>
    /// The Matcher holds the matching state. Each setter below forwards its value to it, which
    /// keeps the view model and the Matcher in step.
    /// </summary>
    private readonly Matcher matcher = new();

    [JsonConstructor()]
    public DataMatchVM(int id)
    {
        Id = id;
    }

    [PreferredConstructor()]
    public DataMatchVM(int id, DataIOCollectionVM inputs)
    {
        Id = id;
        InputCollection = inputs;
        matcher.MatchUpdated += Matcher_MatchUpdated;
        // Only new selections are subscribed here. The old source is released only when
        // SelectionChangedCmd sees it in RemovedItems, so both need to run for one source to be
        // active at a time.
        PropertyChanged += (s, e) =>
        {
            if (e.PropertyName == nameof(Selected))
            {
                if (selected is not null)
                {
                    selected.DataReceived += SenderReceiver_DataReceived;
                }
            }
        };
    }

    public event EventHandler<string> MatchUpdated;

    public string ExpressionToMatch
    {
        get => expressionToMatch;
        set
        {
            // Set returns true only when the value actually changes, so assigning the same
            // expression again leaves MatchType alone.
            if (Set(ref expressionToMatch, value))
            {
                matcher.ExpressionToMatch = value;
                MatchType = MatchTypes.RegularExpressionMatch;
            }
        }
    }

    public string Format
    {
        get => format;
        set
        {
            if (Set(ref format, value))
            {
                matcher.Format = value;
            }
        }
    }

    public string HeaderToMatch
    {
        get => headerToMatch;
        set
        {
            if (Set(ref headerToMatch, value))
            {
                matcher.HeaderToMatch = value;
                MatchType = MatchTypes.HeaderMatch;
            }
        }
    }

    [PrimaryKey]
    public int Id { get; set; }
    [JsonIgnore]
    public DataIOCollectionVM InputCollection { get; }
    [JsonIgnore()]
    public string LatestData
    {
        get => latestData;
        private set => Set(ref latestData, value);
    }

    [JsonIgnore]
    public string LatestMatch
    {
        get => latestMatch;
        private set
        {
            // Listeners hear only changed matches, so a repeat of the same match raises no event.
            if (Set(ref latestMatch, value))
            {
                MatchUpdated?.Invoke(this, value);
            }
        }
    }

    public Matcher Matcher => matcher;
    public MatchTypes MatchType
    {
        get => matchType;
        // The Matcher is updated even when Set reports no change.
        set { Set(ref matchType, value); matcher.MatchType = value; }
    }

    public ISenderReceiver<CommunicationData> Selected
    {
        get => selected;
        set => Set(ref selected, value);
    }

    [JsonIgnore]
    public RelayCommand<SelectionChangedEventArgs> SelectionChangedCmd
    {
        get
        {
            return selectionChangedCmd ??= new RelayCommand<SelectionChangedEventArgs>(s =>
                        {
                            // Only the first removed item is handled, which fits a
                            // single-selection list.
                            if (s.RemovedItems.Count > 0)
                            {
                                if (s.RemovedItems[0] is ISenderReceiver<CommunicationData> senderReceiver)
                                {
                                    senderReceiver.DataReceived -= SenderReceiver_DataReceived;
                                }
                            }
                        }, false);
        }
    }

    public async Task ApplySettingsAsync(object clone)
    {
        // A clone of any other type throws InvalidCastException here.
        var dm = (DataMatchVM)clone;
        Id = dm.Id;
        ExpressionToMatch = dm.ExpressionToMatch;
        Format = dm.Format;
        HeaderToMatch = dm.HeaderToMatch;
        // MatchType is applied after both strings, so it replaces the type their setters chose and
        // restores the saved one.
        MatchType = dm.MatchType;
        // The clone's communicator is a different instance, so it is found again by ToString(). If
        // nothing matches, Selected stays as it was.
        if (InputCollection.Communicators.Any(c => c.ToString() == dm.Selected?.ToString()))
        {
            Selected = InputCollection.Communicators.First(c => c.ToString() == dm.Selected.ToString());
        }
    }

    public string Parse(string data) => matcher.Parse(data);
    private void Matcher_MatchUpdated(object sender, string e)
    {
        LatestMatch = e;
    }

    private async void SenderReceiver_DataReceived(object sender, string e)
    {
        if (string.IsNullOrEmpty(e))
        {
            return;
        }

        // Every non-empty string is parsed, even one that the header filter then keeps out of
        // LatestData. For example, with header "$GP", the data "XYZ" is parsed but not stored.
        await matcher.ParseAsync(e);
        if (MatchType == MatchTypes.HeaderMatch && !string.IsNullOrEmpty(HeaderToMatch) && !e.StartsWith(HeaderToMatch))
        {
            return;
        }

        LatestData = e;
    }
}
