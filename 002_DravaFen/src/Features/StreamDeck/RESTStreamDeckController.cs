/*
 * Exposes an HTTP endpoint for a control surface: a GET on /takestill, relative to wherever the
 * module is mounted, runs the picture-taking command of the injected view model with a null
 * parameter and returns no body.
 */
using EmbedIO;
using EmbedIO.Routing;
using EmbedIO.WebApi;
using DravaFen.Features.Stills;
using System.Windows;
using System.Windows.Controls;

namespace DravaFen.Features.StreamDeck
{
    public class RESTStreamDeckController : WebApiController
    {
        private readonly PictureTakingVM asyncPictureTaker;

        public RESTStreamDeckController(PictureTakingVM asyncPictureTaker)
        {
            this.asyncPictureTaker = asyncPictureTaker;
        }

        [Route(HttpVerbs.Get, "/takestill")]
        public void TakeStill()
        {
            this.asyncPictureTaker.TakePictureCmd.Execute(null);
        }
    }
}
