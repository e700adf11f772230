using System;
using System.Threading.Tasks;

namespace SoldeNia.WPF.Infrastructure.Communication
{
    /// <summary>
    /// Something that receives text (raised through DataReceived) and can be sent
    /// <typeparamref name="T"/>. Its ToString is the name shown to the user.
    /// </summary>
    public interface ISenderReceiver<T>
    {
        event EventHandler<string> DataReceived;

        Task SendAsync(T data);
    }
}
