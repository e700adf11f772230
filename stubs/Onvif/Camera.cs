// Stand-in for the Onvif.Core client (ONVIF network camera control): network cameras are devices, so the
// client talks to none; the Account keeps what it is given, a Camera takes only the user name and password
// of the camera put in Camera.Devices under its host, and a Camera's Media keeps the profiles and stream
// address it is set to and hands them back.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Onvif.Core.Client.Common;

namespace Onvif.Core.Client
{
    public class Account
    {
        public Account(string host, string userName, string password)
        {
            Host = host;
            UserName = userName;
            Password = password;
        }

        public string Host { get; }

        public string UserName { get; }

        public string Password { get; }
    }

    public class Camera
    {
        public Camera(Account account)
        {
            Media = new MediaClient(account);
        }

        public MediaClient Media { get; }

        public static Camera Create(Account account, Action<Exception> exceptionHandler) => new Camera(account);

        /// <summary>The cameras there are, each as its host with its own user name and password.</summary>
        public static Dictionary<string, Account> Devices { get; } = new Dictionary<string, Account>();

        /// <summary>True when a camera is at the host and the user name and password are its own.</summary>
        public Task<bool> Testing(Account account, Action<Exception> exceptionHandler)
        {
            lock (Devices)
                return Task.FromResult(Devices.TryGetValue(account.Host, out var own) && own.UserName == account.UserName && own.Password == account.Password);
        }
    }

    public class MediaClient
    {
        public MediaClient(Account account)
        {
            StreamUri = $"rtsp://{account.Host}/";
        }

        public List<Profile> Profiles { get; } = new List<Profile> { new Profile { token = "Profile_1" } };

        /// <summary>The stream address handed back for every profile.</summary>
        public string StreamUri { get; set; }

        public Task<GetProfilesResponse> GetProfilesAsync() =>
            Task.FromResult(new GetProfilesResponse { Profiles = Profiles.ToArray() });

        public Task<MediaUri> GetStreamUriAsync(StreamSetup streamSetup, string profileToken) =>
            Task.FromResult(new MediaUri { Uri = StreamUri });
    }
}
