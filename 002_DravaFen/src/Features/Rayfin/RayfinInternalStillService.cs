/*
 * Takes a still on the camera over REST and returns the resulting thumbnail as a stream.
 * TakePictureAsync checks the device version. From 4.7.0 on, it posts GPS, subject-distance and
 * timestamp tags from ExifService with the request; older or unparsable versions use a plain
 * request. The camera replies with either a refusal message, returned as a text stream with false,
 * or a file name that is used to download the thumbnail.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using ExifLibrary;
using SoldeNia.WPF.Features.Recording;
using SoldeNia.WPF.Infrastructure.Versioning;
using DravaFen.API;
using DravaFen.API.Interfaces;
using DravaFen.Localization;
using DravaFen.Services;
using DravaFen.ViewModels;
using SymeBex.Interfaces;
using SymeBex.Overlay.ViewModels;
using SymeBex.FenreRia.ViewModels;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Controls;

namespace DravaFen.Features.Rayfin
{
  public class RayfinInternalStillService : IAsyncPictureTaker
  {
    private readonly SystemInfoVM cameraDevice;
    private readonly ExifService exifService;

    private readonly RestHelper restHelper;

    public RayfinInternalStillService(RestHelper restHelper, ExifService exifService, SystemInfoVM cameraDevice)
    {
      this.restHelper = restHelper;
      this.exifService = exifService;
      this.cameraDevice = cameraDevice;
    }

    /// <summary>
    /// The bool is true whenever the Exif request was used, whether or not any tags were available
    /// to send.
    /// </summary>
    public async Task<(Stream, bool)> TakePictureAsync()
    {
      bool constructSupportsExif = false;

      // Determine if current firmware supports multipart exif
      if (SoldeNiaVersion.TryParse(cameraDevice.Version, out var soldeNiaDeviceVersion))
      {
        // The threshold reuses the parsed Environment so that both sides share it. RomVersion is
        // read only if Version does not parse, and if neither parses the plain request is used.
        constructSupportsExif = soldeNiaDeviceVersion >= new SoldeNiaVersion(4, 7, 0, soldeNiaDeviceVersion.Environment);
      }
      else if (SoldeNiaVersion.TryParse(cameraDevice.RomVersion, out var soldeNiaRomDeviceVersion))
      {
        constructSupportsExif = soldeNiaRomDeviceVersion >= new SoldeNiaVersion(4, 7, 0, soldeNiaRomDeviceVersion.Environment);
      }

      bool hasExif = false;

      HttpResponseMessage? takeAndSaveResponse;

      // Only try with Exif if firmware supports it
      if (constructSupportsExif)
      {
        takeAndSaveResponse = await TakePictureWithExifAsync();
        hasExif = true;
      }
      else
      {
        takeAndSaveResponse = await TakePictureWithoutExifAsync();
      }

      // Process the response
      var content = await takeAndSaveResponse.Content.ReadAsStringAsync();

      // check if message is storage full json text, return error message if true
      if (content.Contains("Storage is full. Cannot take any more stills") || content.Contains("You cannot take a still while recording 4K"))
      {
        // The refusal text, stripped of its JSON quotes, is returned as UTF-8 bytes in place of an
        // image, and the flag is false as for a plain still.
        var memoryStream = await Task.FromResult<Stream>(new MemoryStream(Encoding.UTF8.GetBytes(content.Trim('"'))));

        return (memoryStream, false);
      }

      // trim quotes from filename if needed
      content = content.Trim('"');

      var url = $"files/downloadthumbnail/{content}";

      // Download the thumbnail

      var thumbnailResponse = await restHelper.RestGetResponseAsync(url, 10000);

      var photoStream = await thumbnailResponse.Content.ReadAsStreamAsync();

      return (photoStream, hasExif);
    }

    private async Task<HttpResponseMessage> TakePictureWithoutExifAsync()
    {
      return await restHelper.RestGetResponseAsync("still/takeandsavewithfeedback", 10000);
    }

    private async Task<HttpResponseMessage> TakePictureWithExifAsync()
    {
      // Keys are ExifTag names. A tag is sent only when ExifService holds it with the expected
      // shape; anything else is skipped silently.
      Dictionary<string, string> data = [];

      if (exifService.Tags.ContainsKey(ExifTag.GPSLatitude))
      {
        // Example: direction 51, degrees 30 and minutesFloat 0.25 give
        // "51/1,30/1,250000/1000000,". The last part is scaled to millionths and rounded, and a
        // trailing comma is kept.
        if (exifService.Tags[ExifTag.GPSLatitude] is (uint direction, uint degrees, float minutesFloat))
        {
          data.Add(ExifTag.GPSLatitude.ToString(),
              $"{direction}/1,{degrees}/1,{(int)Math.Round(minutesFloat * 1_000_000)}/1000000,");
        }
      }

      if (exifService.Tags.ContainsKey(ExifTag.GPSLatitudeRef))
      {
        if (exifService.Tags[ExifTag.GPSLatitudeRef] is string latitudeRef)
        {
          data.Add(ExifTag.GPSLatitudeRef.ToString(), latitudeRef);
        }
      }

      if (exifService.Tags.ContainsKey(ExifTag.GPSLongitude))
      {
        if (exifService.Tags[ExifTag.GPSLongitude] is (uint direction, uint degrees, float minutesFloat))
        {
          data.Add(ExifTag.GPSLongitude.ToString(),
            $"{direction}/1,{degrees}/1,{(int)Math.Round(minutesFloat * 1_000_000)}/1000000,");
        }
      }

      if (exifService.Tags.ContainsKey(ExifTag.GPSLongitudeRef))
      {
        if (exifService.Tags[ExifTag.GPSLongitudeRef] is string longitudeRef)
        {
          data.Add(ExifTag.GPSLongitudeRef.ToString(), longitudeRef);
        }
      }


      if (exifService.Tags.ContainsKey(ExifTag.GPSAltitude))
      {
        if (exifService.Tags[ExifTag.GPSAltitude] is double altitude)
        {
          // Sent as an absolute value, so -12.5 becomes "12.5/1"; the reference tag below is
          // passed on unchanged if present.
          data.Add(ExifTag.GPSAltitude.ToString(), $"{Math.Abs(altitude)}/1");
        }
      }

      if (exifService.Tags.ContainsKey(ExifTag.GPSAltitudeRef))
      {
        if (exifService.Tags[ExifTag.GPSAltitudeRef] is string altitudeRef)
        {
          data.Add(ExifTag.GPSAltitudeRef.ToString(), altitudeRef);
        }
      }

      if (exifService.Tags.ContainsKey(ExifTag.SubjectDistance))
      {
        if (exifService.Tags[ExifTag.SubjectDistance] is double subjectDistance)
        {
          data.Add(ExifTag.SubjectDistance.ToString(), $"{subjectDistance}");
        }
      }

      // Set DateTime to now (Local Now)
      string timestamp = DateTime.Now.ToString("yyyy:MM:dd HH:mm:ss");
      // All three date tags get the same local time, formatted with colons in the date part.
      data.Add(ExifTag.DateTime.ToString(), timestamp);
      data.Add(ExifTag.DateTimeDigitized.ToString(), timestamp);
      data.Add(ExifTag.DateTimeOriginal.ToString(), timestamp);

      var dataString = JsonSerializer.Serialize(data);
      StringContent dataStringContent = new(dataString);

      // The tags are sent as a JSON object in the POST body, and TakePictureAsync reads the reply
      // the same way as for the plain request.
      var response = await restHelper.RestPostAsync("still/takeandsavewithexif", dataStringContent, 10000);

      return response;
    }
  }
}
