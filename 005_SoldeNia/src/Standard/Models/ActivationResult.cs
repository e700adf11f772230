using System.Collections.Generic;
using System.Linq;

namespace SoldeNia.Standard.Models
{
    /// <summary>
    /// The outcome of activating this device and, on success, its clients.
    /// </summary>
    public class ActivationResult
    {
        public ActivationResult(bool isSuccess, IEnumerable<StreamClientInfo> clientInfo)
        {
            IsSuccess = isSuccess;
            ClientInfo = clientInfo ?? Enumerable.Empty<StreamClientInfo>();
        }

        public IEnumerable<StreamClientInfo> ClientInfo { get; }

        public bool IsSuccess { get; }
    }
}
