using System.Collections.Generic;
using SoldeNia.WPF.Infrastructure.Settings;

namespace SoldeNia.Core.Features.Client
{
    /// <summary>
    /// A named set of channel settings that is started in one go.
    /// </summary>
    public class Profile
    {
        [PrimaryKey]
        public int Id { get; set; }

        public string Name { get; set; }

        public List<Channel> Channels { get; set; } = new();
    }
}
