/*
 * Exposes a GET route that runs a hidden adb disconnect for the address taken from the path.
 */
using System.Text.RegularExpressions;

using EmbedIO;
using EmbedIO.Routing;
using EmbedIO.WebApi;

using SoldeNia.WPF.Shared.Helpers;

namespace DravaFen.Features.LocalAPI;

internal class AdbController : WebApiController
{
    [Route(HttpVerbs.Get, "/kill/{ip}")]
    public void Kill(string ip)
    {
        // Only letters, digits, dots, colons, brackets and hyphens pass. A null or empty ip skips
        // the check.
        if (!string.IsNullOrEmpty(ip) && !Regex.IsMatch(ip, @"^[A-Za-z0-9.:\[\]-]+$"))
        {
            throw HttpException.BadRequest("Address is invalid.");
        }

        SystemCommandHelper.RunProcessHidden("adb", $"disconnect {ip}");
    }
}
