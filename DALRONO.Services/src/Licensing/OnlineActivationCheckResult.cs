/*
 * Plain result object for an activation check; a new instance is unauthorized, with status
 * "Offline", empty strings and no expiry date.
 */
using System;

namespace DALRONO.Services.Licensing
{
    public sealed class OnlineActivationCheckResult
    {
        public bool IsAuthorized { get; set; }
        public string Status { get; set; } = "Offline";
        public string Message { get; set; } = string.Empty;
        public string MachineFingerprint { get; set; } = string.Empty;
        public string InstallId { get; set; } = string.Empty;
        public DateTime? ExpiryDateUtc { get; set; }
    }
}
