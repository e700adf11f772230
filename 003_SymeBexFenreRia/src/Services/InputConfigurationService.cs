/*
 * Builds a list of capture card descriptions by probing video devices through one FenreRiaSource.
 * StartAsync runs the probe on a pool thread and then calls ObjectClose on the source. A device is
 * kept when its name contains one of ValidInputService's valid capture device strings
 * (case-insensitive) and does not contain "magewell". For each kept device it selects every video
 * input and records a de-duplicated list of at most 100 formats. Configurations stays empty until
 * StartAsync has finished, and a second call appends further entries.
 */
using SoldeNia.Core.Models;
using SoldeNia.Core.Settings;
using SymeBex.FenreRia.Extensions;
using SymeBex.FenreRia.Models;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace SymeBex.FenreRia.Services
{
    public class InputConfigurationService
    {
        private readonly List<CaptureCardDescription> configurations = new List<CaptureCardDescription>();
        private readonly FenreRiaSource livesource = new FenreRiaSource();

        public IEnumerable<CaptureCardDescription> Configurations => configurations;

        public async Task StartAsync()
        {
            await Task.Run(() =>
              {
                  FillInputDevices();
                  livesource.ObjectClose();
              });
        }

        private void FillInputDevices()
        {
            livesource.DeviceGetCount(0, "video", out int count);
            string devName;
            string devPath;
            for (int i = 0; i < count; i++)
            {
                livesource.DeviceGetByIndex(0, "video", i, out devName, out devPath);
                if (ValidInputService.Instance.ValidCaptureDevices.Any(v => devName.Contains(v, System.StringComparison.OrdinalIgnoreCase)) && !devName.ToLower().Contains("magewell"))
                {
                    try
                    {
                        livesource.DeviceSet("video", devName, string.Empty);
                    }
                    catch
                    {
                        // A device that cannot be selected is skipped entirely and adds no
                        // description.
                        continue;
                    }

                    livesource.PropsSet("object::on_frame.data", "true");

                    IEnumerable<string> inputNames = livesource.GetVideoInputs();

                    Dictionary<string, IEnumerable<string>> formats = new Dictionary<string, IEnumerable<string>>();
                    foreach (string name in inputNames)
                    {
                        livesource.InputSet(name);

                        IEnumerable<string> videoFormats = livesource.GetVideoFormats();
                        List<string> uniqueFormats = new List<string>();
                        string pattern = @"\d+x\d+@\d+\.\d+\w .+";

                        foreach (string item in videoFormats)
                        {
                            Match match = Regex.Match(item, pattern);

                            if (match.Success && !uniqueFormats.Any(f => f.Contains(match.Value)))
                            {
                                uniqueFormats.Add(item);
                            }
                        }

                        // Caps each input at 100 formats; Add throws if two inputs report the same
                        // name.
                        formats.Add(name, uniqueFormats.Take(100));
                    }

                    configurations.Add(new CaptureCardDescription(devName, formats));
                }
            }
        }
    }
}
