/*
 * HTTP endpoint that takes a still on one input: GET /take/{channelID} runs the picture command of
 * the view model for that 1-based channel.
 */
using EmbedIO;
using EmbedIO.Routing;
using EmbedIO.WebApi;
using DravaFen.Features.Stills;
using System.Text.Json;

namespace DravaFen.Services.Rayfin
{
    public class StillController : WebApiController
    {
        private readonly PictureTakingVM[] takePicture;

        public StillController(PictureTakingVM[] takePicture)
        {
            this.takePicture = takePicture;
        }

        [Route(HttpVerbs.Get, "/take/{channelID}")]
        public void Take(int channelID)
        {
            try 
            {
                // Channel 1 is index 0. With three view models, channel 4 or 0 falls outside the
                // array and becomes a 400 response, as does any exception from the command itself.
                this.takePicture[channelID - 1].TakePictureCmd.Execute(null);
            }
            catch
            {
                throw HttpException.BadRequest($"Please enter a channel input number betweeen {takePicture.Length} channel/s") ;
            }
        }
    }
}
