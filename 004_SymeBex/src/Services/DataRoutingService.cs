using SoldeNia.WPF.Infrastructure.Communication;

namespace SymeBex.Services
{
    /// <summary>
    /// Routes data between communicators: each output added with an input gets every text that
    /// input receives sent on to it.
    /// </summary>
    public class DataRoutingService
    {
        private readonly object sync = new object();
        private readonly Dictionary<ISenderReceiver<CommunicationData>, (ISenderReceiver<CommunicationData> Input, EventHandler<string> Handler)> routes = new();

        public DataRoutingService(string name)
        {
            Name = name;
        }

        public string Name { get; }

        /// <summary>
        /// Adds the output, fed from the input; a null input adds the output with nothing to
        /// forward yet. Adding an output again replaces its input.
        /// </summary>
        public void Add(ISenderReceiver<CommunicationData> output, ISenderReceiver<CommunicationData> input)
        {
            if (output == null)
            {
                throw new ArgumentNullException(nameof(output));
            }

            Remove(output);
            EventHandler<string> handler = null;
            if (input != null && !ReferenceEquals(input, output))
            {
                handler = (_, data) => _ = output.SendAsync(data);
                input.DataReceived += handler;
            }

            lock (sync)
            {
                routes[output] = (input, handler);
            }
        }

        /// <summary>
        /// Stops forwarding to the output; an output that was never added is ignored.
        /// </summary>
        public void Remove(ISenderReceiver<CommunicationData> output)
        {
            if (output == null)
            {
                return;
            }

            (ISenderReceiver<CommunicationData> Input, EventHandler<string> Handler) route;
            lock (sync)
            {
                if (!routes.Remove(output, out route))
                {
                    return;
                }
            }

            if (route.Input != null && route.Handler != null)
            {
                route.Input.DataReceived -= route.Handler;
            }
        }
    }
}
