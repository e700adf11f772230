/*
 * Keeps a list of inspection directories without duplicates, stored as a setting identified by its
 * Id. Adding skips a directory that is already present, removing ignores one that is absent, and
 * ApplySettingsAsync replaces the list with the one from another instance.
 */
using SoldeNia.WPF.Infrastructure.Settings;
using SoldeNia.WPF.Shared.Abstractions;
using SoldeNia.WPF.Shared.Unsorted;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace DravaFen.Features.Inspector;

[Obfuscation(Exclude = true)]
public class RecentInspectionService : ISetting, IId
{
    [PrimaryKey]
    public int Id { get; set; }

    [JsonConstructor]
    public RecentInspectionService(int id)
    {
        Id = id;
    }

    public List<string> RecentInspections { get; } = new();

    public void AddRecentInspection(string directory)
    {
        if (!RecentInspections.Contains(directory))
        {
            RecentInspections.Add(directory);
        }
    }

    public async Task ApplySettingsAsync(object clone)
    {
        // Copies first so the source entries survive even when the clone is this same instance,
        // because Clear would otherwise empty them before AddRange.
        var items = new List<string>((clone as RecentInspectionService)!.RecentInspections);
        RecentInspections.Clear();
        RecentInspections.AddRange(items);
    }

    public void RemoveRecentInspection(string directory)
    {
        if (RecentInspections.Contains(directory))
        {
            RecentInspections.Remove(directory);
        }
    }
}
