// Stand-in for the activation server (an outside web server of the maker, not here). It runs on
// an address of this machine, answers every request with 403 Forbidden and so always refuses:
// no device is ever validated or activated through it. No key is made or held here.
using System;
using System.Net;
using System.Threading.Tasks;

namespace Activation
{
    public sealed class ActivationServer : IDisposable
    {
        private readonly HttpListener listener = new();

        /// <summary>
        /// Starts listening on the prefix, e.g. "http://127.0.0.1:5123/".
        /// </summary>
        public ActivationServer(string prefix)
        {
            listener.Prefixes.Add(prefix);
            listener.Start();
            _ = Task.Run(ServeAsync);
        }

        public int Requests { get; private set; }

        public void Dispose() => listener.Close();

        private async Task ServeAsync()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync();
                }
                catch (Exception e) when (e is HttpListenerException || e is ObjectDisposedException || e is InvalidOperationException)
                {
                    return;
                }

                Requests++;
                context.Response.StatusCode = (int)HttpStatusCode.Forbidden;
                context.Response.Close();
            }
        }
    }
}
