/*
 * A settings record whose key defaults to 1. It holds a developer password hash and salt, identity
 * verification switches, an API key and an endpoint, and remote endpoint addresses for control,
 * licensing, error reports and the group profile. It also carries the organisation's identity
 * details in English and Hindi, plus sync and telemetry switches. It has no logic, and each field
 * starts from the default shown.
 */
using System.ComponentModel.DataAnnotations;

namespace DALRONO.Core.Entities;

public class DeveloperConfig
{
    /// <summary>
    /// Defaults to 1, so every new instance addresses the same row unless the id is changed.
    /// </summary>
    public int Id { get; set; } = 1; // Singleton Row

    // Password protected area
    public string DeveloperPasswordHash { get; set; } = string.Empty;
    /// <summary>
    /// Kept beside the hash, because a salted hash can only be checked again with the salt it was
    /// made with.
    /// </summary>
    public string DeveloperPasswordSalt { get; set; } = string.Empty;

    // Aadhaar Verification / e-KYC API Configuration
    public bool IsAadhaarVerificationActive { get; set; } = false;
    public string AadhaarVerificationApiUrl { get; set; } = "https://api.uidai.gov.in/sandbox/v1/verify";
    public string AadhaarApiKey { get; set; } = string.Empty;
    public string IdVerificationProvider { get; set; } = "UIDAI / DigiLocker Standard";

    // Remote Centralized Developer Portal & Control configuration
    public string DeveloperServerUrl { get; set; } = "https://central.vendor-portal.example/api/app/control";
    public string LicenseCloudServerUrl { get; set; } = "https://central.vendor-portal.example/api/app/license/verify";
    public string TelemetryCloudServerUrl { get; set; } = "https://central.vendor-portal.example/api/app/telemetry/errors";
    public string GroupDetailsRemoteUrl { get; set; } = "https://central.vendor-portal.example/api/app/tenant/group-profile";

    // Core Tenant / Hospital / Institution Identification
    public string GroupCode { get; set; } = "DHM-001";
    public string GroupName { get; set; } = "Example Pilgrim Rest House Society";
    public string GroupNameHindi { get; set; } = "उदाहरण यात्री निवास समिति";
    public string GroupAddress { get; set; } = "12 Sample Road, Example Town";
    public string GroupAddressHindi { get; set; } = "12 नमूना मार्ग, उदाहरण नगर";
    public string ContactNumber { get; set; } = "000-00000000";
    public string RegistrationNumber { get; set; } = "REG/TRUST/2026/089";
    public string GstNumber { get; set; } = "";

    // Cloud Sync & Auto-Update configuration
    public bool IsRemoteControlEnabled { get; set; } = true;
    public bool IsErrorTelemetryAutoReport { get; set; } = true;
    /// <summary>
    /// Both timestamps default to construction time, not to a time a sync or an update actually
    /// took place.
    /// </summary>
    public DateTime LastSyncedAt { get; set; } = DateTime.Now;
    public DateTime UpdatedAt { get; set; } = DateTime.Now;
}
