/*
 * Holds the camera's four file-naming templates (recording and still, each with a directory and a
 * filename) and keeps them in step with the device over REST. LoadSettings reads each template,
 * rewrites its placeholders to the "${" form and stores it; each setter then raises its own event,
 * which a view model mirrors. The Set*Template methods store a new value, turn "${" back into "{"
 * and send it as a URL-escaped path segment. ApplyStateAsync compares a reported device state with
 * the stored values and raises IsRefreshRequired when any template differs.
 */
using System.Net.Http;
using System.Text.RegularExpressions;

namespace DravaFen.Features.Rayfin
{
    public class RayfinFileService
    {
        private readonly RestHelper restHelper;
        private bool isRefreshRequired;
        private string recordingdirectory;
        private string recordingfilename;
        private string? stilldirectory;
        private string stillfilename;

        public RayfinFileService(RestHelper restHelper)
        {
            this.restHelper = restHelper;
        }

        public event EventHandler<bool>? IsRefreshRequiredChanged;
        public event EventHandler<string>? RecordingDirectoryTemplateChanged;
        public event EventHandler<string>? RecordingFilenameTemplateChanged;
        public event EventHandler<string>? StillDirectoryTemplateChanged;
        public event EventHandler<string>? StillFilenameTemplateChanged;

        public bool IsRefreshRequired
        {
            get => isRefreshRequired;
            // The event fires only on a real change, so repeated assignments of the same flag stay
            // silent.
            private set
            {
                if (isRefreshRequired == value)
                {
                    return;
                }

                isRefreshRequired = value;

                IsRefreshRequiredChanged?.Invoke(this, value);
            }
        }

        public string RecordingDirectory
        {
            get => recordingdirectory;
            // Unlike IsRefreshRequired, the template setters raise their event on every
            // assignment, even when the value is the same.
            set
            {
                recordingdirectory = value;
                RecordingDirectoryTemplateChanged?.Invoke(this, value);
            }
        }

        public string RecordingFilename
        {
            get => recordingfilename;
            set
            {
                recordingfilename = value;
                RecordingFilenameTemplateChanged?.Invoke(this, value);
            }
        }

        public string? StillDirectory
        {
            get => stilldirectory;
            set
            {
                stilldirectory = value;
                StillDirectoryTemplateChanged?.Invoke(this, value);
            }
        }

        public string StillFilename
        {
            get => stillfilename;
            set
            {
                stillfilename = value;
                StillFilenameTemplateChanged?.Invoke(this, value);
            }
        }

        /// <summary>
        /// Nothing is awaited, so this runs synchronously. Each reported value is normalised the
        /// same way LoadSettings does. A null or empty template becomes "", which equals a stored
        /// empty string but not a stored null, such as a template that was never loaded.
        /// </summary>
        public async Task ApplyStateAsync(RayfinState state)
        {
            state.TryGetValue("recording.DirectoryTemplate", out string? rst);
            state.TryGetValue("recording.FilenameTemplate", out string? rfn);
            state.TryGetValue("still.DirectoryTemplate", out string? sst);
            state.TryGetValue("still.FilenameTemplate", out string? sfn);

            if (StillDirectory != AddDollarIfMissing(sst) || StillFilename != AddDollarIfMissing(sfn) ||
                RecordingDirectory != AddDollarIfMissing(rst) || RecordingFilename != AddDollarIfMissing(rfn))
            {
                IsRefreshRequired = true;
            }
            else
            {
                IsRefreshRequired = false;
            }
        }
        /// <summary>
        /// The four reads run in order, and any exception ends them silently. Templates loaded
        /// before the failure keep their new values, and IsRefreshRequired is left as it was
        /// because it is cleared only after all four succeed.
        /// </summary>
        public async Task LoadSettings()
        {
            // Throws if Rayfin is unreachable
            try
            {
                string stillDirectory = await restHelper.RestGetAsync<string>("/still/directorytemplate", 10000);
                StillDirectory = AddDollarIfMissing(stillDirectory);
                string stillFilename = await restHelper.RestGetAsync<string>("/still/filenametemplate", 10000);
                StillFilename = AddDollarIfMissing(stillFilename);
                string recordingDir = await restHelper.RestGetAsync<string>("/recording/directorytemplate", 10000);
                RecordingDirectory = AddDollarIfMissing(recordingDir);
                RecordingFilename =
                    AddDollarIfMissing(await restHelper.RestGetAsync<string>("/recording/filenametemplate", 10000));
                IsRefreshRequired = false;
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Refuses only when the camera confirms that a recording is running. An unknown state
        /// (null) still proceeds. The local value and the cleared flag are set before the request,
        /// so a failed request leaves them changed.
        /// </summary>
        public async Task<bool> SetRecordingDirectoryTemplate(string value)
        {
            if (await IsRecordingInProgressAsync() == true)
            {
                return false;
            }

            RecordingDirectory = value;
            IsRefreshRequired = false;

            // "${" becomes "{" before escaping, so the camera receives the placeholders without
            // the dollar.
            string dir = Uri.EscapeDataString(RecordingDirectory.Replace("${", "{"));
            // A non-success status returns false; exceptions from the request itself are not
            // caught here.
            HttpResponseMessage res = await restHelper.RestGetResponseAsync(
                                          "/recording/directorytemplate/" + dir, 10000);
            if (!res.IsSuccessStatusCode)
            {
                return false;
            }

            return true;
        }

        public async Task<bool> SetRecordingFilenameTemplate(string value)
        {
            if (await IsRecordingInProgressAsync() == true)
            {
                return false;
            }

            RecordingFilename = value;
            IsRefreshRequired = false;

            string file = Uri.EscapeDataString(RecordingFilename.Replace("${", "{"));
            HttpResponseMessage res =
                await restHelper.RestGetResponseAsync("/recording/filenametemplate/" + file, 10000);
            if (!res.IsSuccessStatusCode)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// The still setters send without checking whether a recording is in progress.
        /// </summary>
        public async Task<bool> SetStillDirectoryTemplate(string value)
        {
            StillDirectory = value;
            IsRefreshRequired = false;

            string dir = Uri.EscapeDataString(StillDirectory.Replace("${", "{"));
            HttpResponseMessage res = await restHelper.RestGetResponseAsync(
                                          "/still/directorytemplate/" + dir, 10000);
            if (!res.IsSuccessStatusCode)
            {
                return false;
            }

            return true;
        }

        public async Task<bool> SetStillFilenameTemplate(string value)
        {
            StillFilename = value;
            IsRefreshRequired = false;

            string file = Uri.EscapeDataString(StillFilename.Replace("${", "{"));
            HttpResponseMessage res =
                await restHelper.RestGetResponseAsync("/still/filenametemplate/" + file, 10000);
            if (!res.IsSuccessStatusCode)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns three states: true or false when the response body parses as a bool, and null
        /// when the request throws or the body is not a bool.
        /// </summary>
        private async Task<bool?> IsRecordingInProgressAsync()
        {
            HttpResponseMessage? response = null;

            try
            {
                response = await restHelper.RestGetResponseAsync("recording/isrecording", 10000);
            }
            catch (Exception)
            {
            }

            if (response is not null)
            {
                if (bool.TryParse(await response.Content.ReadAsStringAsync(), out bool isRecording))
                {
                    if (isRecording)
                    {
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// If the template already contains any "${", it is returned unchanged; otherwise every "{"
        /// becomes "${". For example, "{YYYY}/{MM}" becomes "${YYYY}/${MM}", while a mixed
        /// "${YYYY}/{MM}" is left as it is, because one match is enough.
        /// </summary>
        private string AddDollarIfMissing(string template)
        {
            if (string.IsNullOrEmpty(template))
            {
                return string.Empty;
            }

            // The regex escapes make this match the literal two characters "${".
            const string actualTagValidator = "\\$\\{";

            if (Regex.IsMatch(template, actualTagValidator))
            {
                return template;
            }

            return template.Replace("{", "${");
        }
    }
}
