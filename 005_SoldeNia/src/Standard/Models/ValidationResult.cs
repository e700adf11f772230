using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace SoldeNia.Standard.Models
{
    /// <summary>
    /// The validation server's answer: its status code and, on success, the device's clients.
    /// </summary>
    public class ValidationResult
    {
        public ValidationResult(HttpStatusCode resultCode, IEnumerable<StreamClientInfo> clientInfo)
        {
            ResultCode = resultCode;
            ClientInfo = clientInfo ?? Enumerable.Empty<StreamClientInfo>();
        }

        public IEnumerable<StreamClientInfo> ClientInfo { get; }

        public bool IsSuccess => ResultCode == HttpStatusCode.OK;

        public HttpStatusCode ResultCode { get; }
    }
}
