using SoldeNia.Core.Features.Client;
using System;
using System.Collections.Generic;

namespace DravaFen.Features.Profiles
{
    /// <summary>
    /// What a hub caller is sent after each profile change: every profile, and whether and which
    /// one is running.
    /// </summary>
    public class ProfileState
    {
        public ProfileState(List<Profile> profiles)
        {
            Profiles = profiles;
        }

        public List<Profile> Profiles { get; }

        public bool IsExecutingProfile { get; set; }

        public Tuple<int, DateTime>? LastExecutedProfile { get; set; }
    }
}
