using System;
using System.Net.Http;

namespace GarbeRa
{
    public class BackendApiException : Exception
    {
        public BackendErrorCode Code { get; }

        public BackendApiException(BackendErrorCode code, string message)
            : base(message)
        {
            Code = code;
        }
    }

    public sealed class BackendAccountSummary
    {
        public bool HasAccount { get; set; }
        public string AccountUid { get; set; }
        public string AccountEmail { get; set; }
        public bool EmailVerified { get; set; }
        public string Plan { get; set; }
        public string AccountStatus { get; set; }
        public bool BootstrapCompleted { get; set; }
        public bool BootstrapRequired { get; set; }
    }
}
