namespace DALRONO.Core.Interfaces
{
    /// <summary>
    /// Produces and checks this machine's fingerprint.
    /// </summary>
    public interface IMachineFingerprintService
    {
        /// <summary>
        /// Anti-Piracy: Collects physical hardware serials (CPU ID, Motherboard UUID, Disk ID, MAC Address) 
        /// and generates a secure SHA-256 fingerprint hash.
        /// </summary>
        string GetMachineFingerprint();

        /// <summary>
        /// Retrieves concatenated raw hardware info string for license validation matching.
        /// </summary>
        string GetHardwareSummaryJson();

        /// <summary>
        /// Verifies if the current machine matches against a registered fingerprint.
        /// </summary>
        bool VerifyFingerprint(string expectedFingerprint);
    }
}
