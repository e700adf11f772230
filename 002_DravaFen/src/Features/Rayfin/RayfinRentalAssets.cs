/*
 * Keeps a list of five-digit serial numbers for rented cameras and checks camera names against it.
 * UpdateLicensedRayfins fetches rental assets from a remote function, saves their serials to an
 * encrypted JSON file and reloads it. LoadLicensedRayfins only reads that file. IsRayfinLicensed
 * allows every camera unless rental-only mode is on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using SoldeNia.Core.Models;
using DravaFen.Services;
using SymeBex.Security;
using System.IO;
using System.Diagnostics;
using SoldeNia.WPF.Shared;


namespace DravaFen.Features.Rayfin
{
  public class RayfinRentalAssets
  {
    private readonly StreamFunctionsService streamFunctionsService;
    /// <summary>
    /// Points to Settings\rayfinsList.json under the application's base directory, which is written
    /// and read through Encryption.
    /// </summary>
    private readonly FileInfo rentalsFile = new FileInfo(Path.Combine(new DirectoryInfo($@"{AppDomain.CurrentDomain.BaseDirectory}\Settings\").FullName, "rayfinsList.json"));
    private List<string> rayfinsList;

    public RayfinRentalAssets(StreamFunctionsService streamFunctionsService)
    {
      this.streamFunctionsService = streamFunctionsService;
    }

    /// <summary>
    /// In rental-only mode, one of the load methods must have run first, because the list starts
    /// out null. Matching is by substring: "#12345" in the name matches a stored "12345".
    /// </summary>
    public bool IsRayfinLicensed(string cameraName)
    {
      if (!SKUService.AllowOnlyRentalAssets)
      {
        return true;
      }

      Regex serialNumberRegex = new Regex(@"#(\d{5})");
      var match = serialNumberRegex.Match(cameraName);

      if (!match.Success)
      {
        return false;
      }

      var detectedSerialNumber = match.Groups[1].Value;

      if (rayfinsList.Any(r => r.Contains(detectedSerialNumber)))
        return true;

      return false;
    }

    public async Task LoadLicensedRayfins()
    {
      if (!rentalsFile.Exists)
      {
        // A missing file still falls through to the load below; if that load throws, the list also
        // ends up empty.
        rayfinsList = [];
      }

      try
      {
        var json = Encryption.LoadEncryptedText(rentalsFile.FullName);
        rayfinsList = JsonSerializer.Deserialize<List<string>>(json);
      }
      catch
      {
        rayfinsList = [];
      }
    }

    public async Task UpdateLicensedRayfins()
    {
      try
      {
        var rentalAssets = await streamFunctionsService.ExecuteFunction<IEnumerable<RentalAssets>>("rentalassets/list");

        // An empty result keeps the saved file, as does any failure, which is only logged; the
        // reload below runs in every case.
        if (rentalAssets.Any())
        {
          List<string> rentedAssets = [];

          foreach (var rentalAsset in rentalAssets)
          {
            // Unlike camera names, no '#' is needed here. The first five-digit run is kept, so
            // "RF-12345-A" stores 12345, and serials without one are dropped.
            Regex serialNumberRegex = new Regex(@"\d{5}");
            var match = serialNumberRegex.Match(rentalAsset.SerialNumber);

            if (match.Success)
            {
              var serial = match.Value;
              rentedAssets.Add(serial);
            }
          }
          Encryption.SaveEncryptedText(rentalsFile.FullName, JsonSerializer.Serialize(rentedAssets));
        }
      }
      catch
      {
        SoldeNia.WPF.Shared.EventLogs.EventLogService.WriteEntry("RayfinRentalAssets", $"Failed to retrieve rental assets. Computer may be offline.", EventLogEntryType.Warning, 1);
      }

      await LoadLicensedRayfins();
    }
  }
}
