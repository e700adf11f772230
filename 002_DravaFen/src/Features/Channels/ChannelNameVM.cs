/*
 * Holds the display name of one channel, which defaults to the machine name plus the channel id
 * and can be restored from a saved copy.
 */
using GalaSoft.MvvmLight;
using SoldeNia.WPF.Infrastructure.Settings;
using SoldeNia.WPF.Shared.Abstractions;
using SoldeNia.WPF.Shared.Unsorted;

namespace DravaFen.Features.Channels
{
    [System.Reflection.Obfuscation(Exclude = true)]
    public class ChannelNameVM : ObservableObject, ISetting, IId
    {
        private string channelName;

        public ChannelNameVM(int id)
        {
            Id = id;
            // For id 2 on a machine named STUDIO, the name is "STUDIO Channel 2".
            channelName = $"{Environment.MachineName} Channel {id}";
        }

        public string ChannelName
        {
            get => channelName;
            set => Set(ref channelName, value);
        }

        [PrimaryKey]
        public int Id { get; set; }

        public Task ApplySettingsAsync(object clone)
        {
            // A clone of any other type leaves the name unchanged.
            if(clone is ChannelNameVM model)
            {
                ChannelName = model.ChannelName;
            }
            
            return Task.CompletedTask;
        }
    }
}
