/*
 * Defines the JSON shapes exchanged over the pipe. IpcRequest goes from client to server, and
 * IpcResponse comes back with a success flag, an optional message, and whichever status,
 * quarantine, whitelist, event or detection data the handler fills. Every property has an explicit
 * snake_case JSON name, so C# properties can be renamed freely but the JSON names must stay
 * identical on both ends. With the default serializer options used by IpcClient and IpcServer,
 * names match case-sensitively, and fields absent from the JSON keep their initializer values.
 */
using System.Text.Json.Serialization;

namespace IxveLor.Core.Ipc
{
    public sealed class IpcRequest
    {
        [JsonPropertyName("action")] public string Action { get; set; } = "";
        /// <summary>
        /// Arguments travel as string-to-string pairs, so numbers or flags must be formatted as
        /// text by the sender and parsed by the receiver. The property is null when the request
        /// carries none.
        /// </summary>
        [JsonPropertyName("args")] public System.Collections.Generic.Dictionary<string, string>? Args { get; set; }
    }

    public sealed class QuarantineItem
    {
        [JsonPropertyName("id")] public string Id { get; set; } = "";
        [JsonPropertyName("path")] public string Path { get; set; } = "";
        [JsonPropertyName("threat")] public string Threat { get; set; } = "";
        /// <summary>
        /// Dates stay as plain strings in all these types; nothing here parses or validates their
        /// format.
        /// </summary>
        [JsonPropertyName("date")] public string Date { get; set; } = "";
        /// <summary>
        /// Nullable, unlike Path and Threat, so an item without a hash deserializes to null rather
        /// than to an empty string.
        /// </summary>
        [JsonPropertyName("sha256")] public string? Sha256 { get; set; }
        [JsonPropertyName("size")] public long Size { get; set; }
    }

    public sealed class EventItem
    {
        [JsonPropertyName("type")] public string Type { get; set; } = "";
        [JsonPropertyName("severity")] public string Severity { get; set; } = "";
        [JsonPropertyName("message")] public string Message { get; set; } = "";
        [JsonPropertyName("path")] public string? Path { get; set; }
        [JsonPropertyName("at")] public string At { get; set; } = "";
    }

    public sealed class DetectionItem
    {
        [JsonPropertyName("path")] public string Path { get; set; } = "";
        [JsonPropertyName("threat")] public string Threat { get; set; } = "";
        [JsonPropertyName("reason")] public string Reason { get; set; } = "";
        [JsonPropertyName("date")] public string Date { get; set; } = "";
    }

    /// <summary>
    /// Every member except Ok is nullable, so a client must null-check whichever list or status it
    /// expects. An error reply built by IpcServer fills only Ok (false) and Message.
    /// </summary>
    public sealed class IpcResponse
    {
        [JsonPropertyName("ok")] public bool Ok { get; set; }
        [JsonPropertyName("message")] public string? Message { get; set; }
        [JsonPropertyName("status")] public AgentStatus? Status { get; set; }
        [JsonPropertyName("quarantine")] public System.Collections.Generic.List<QuarantineItem>? Quarantine { get; set; }
        [JsonPropertyName("whitelist")] public System.Collections.Generic.List<string>? Whitelist { get; set; }
        [JsonPropertyName("events")] public System.Collections.Generic.List<EventItem>? Events { get; set; }
        [JsonPropertyName("detections")] public System.Collections.Generic.List<DetectionItem>? Detections { get; set; }
    }

    /// <summary>
    /// State snapshot carried in IpcResponse.Status; counters default to 0 and flags to false when
    /// the JSON omits them.
    /// </summary>
    public sealed class AgentStatus
    {
        [JsonPropertyName("rtp_enabled")] public bool RtpEnabled { get; set; }
        [JsonPropertyName("threats_count")] public int ThreatsCount { get; set; }
        [JsonPropertyName("quarantine_count")] public int QuarantineCount { get; set; }
        [JsonPropertyName("last_scan_at")] public string? LastScanAt { get; set; }
        /// <summary>
        /// Defaults to "unknown" rather than empty, so a response lacking this field still reads as
        /// a named license state.
        /// </summary>
        [JsonPropertyName("license_status")] public string LicenseStatus { get; set; } = "unknown";
        [JsonPropertyName("license_valid_until")] public string? LicenseValidUntil { get; set; }
        [JsonPropertyName("health")] public int Health { get; set; }
        [JsonPropertyName("scanning")] public bool Scanning { get; set; }
        [JsonPropertyName("scan_files")] public int ScanFiles { get; set; }
        [JsonPropertyName("scan_total")] public int ScanTotal { get; set; }
        [JsonPropertyName("scan_threats")] public int ScanThreats { get; set; }
        [JsonPropertyName("scan_kind")] public string? ScanKind { get; set; }
        [JsonPropertyName("scan_target")] public string? ScanTarget { get; set; }
        [JsonPropertyName("scan_phase")] public string? ScanPhase { get; set; }
        /// <summary>
        /// Here the C# name and the JSON key differ, as they also do for LastThreatMessage
        /// (last_threat) and ScheduledScanIntervalHours (scheduled_scan_hours). Only the attribute
        /// binds them, so the JSON key must not follow a C# rename.
        /// </summary>
        [JsonPropertyName("scan_elapsed")] public int ScanElapsedSeconds { get; set; }
        [JsonPropertyName("scan_current")] public string? ScanCurrent { get; set; }
        [JsonPropertyName("last_scan_result")] public string? LastScanResult { get; set; }
        [JsonPropertyName("sig_version")] public string? SigVersion { get; set; }
        [JsonPropertyName("clam_ready")] public bool ClamReady { get; set; }
        [JsonPropertyName("clam_error")] public string? ClamError { get; set; }
        [JsonPropertyName("threat_seq")] public int ThreatSeq { get; set; }
        [JsonPropertyName("last_threat")] public string? LastThreatMessage { get; set; }
        [JsonPropertyName("scheduled_scan_enabled")] public bool ScheduledScanEnabled { get; set; }
        [JsonPropertyName("scheduled_scan_hours")] public int ScheduledScanIntervalHours { get; set; }
        [JsonPropertyName("scheduled_scan_kind")] public string? ScheduledScanKind { get; set; }
        [JsonPropertyName("quick_scan_enabled")] public bool QuickScanEnabled { get; set; }
        [JsonPropertyName("quick_scan_days")] public int QuickScanDays { get; set; }
        [JsonPropertyName("quick_scan_hour")] public int QuickScanHour { get; set; }
        [JsonPropertyName("full_scan_enabled")] public bool FullScanEnabled { get; set; }
        [JsonPropertyName("full_scan_days")] public int FullScanDays { get; set; }
        [JsonPropertyName("full_scan_hour")] public int FullScanHour { get; set; }
        [JsonPropertyName("last_quick_at")] public string? LastQuickAt { get; set; }
        [JsonPropertyName("last_full_at")] public string? LastFullAt { get; set; }
        [JsonPropertyName("incremental_scan")] public bool IncrementalScan { get; set; }
        [JsonPropertyName("auto_quarantine")] public bool AutoQuarantine { get; set; }
        [JsonPropertyName("signature_auto_update")] public bool SignatureAutoUpdate { get; set; }
        [JsonPropertyName("quarantine_retention_days")] public int QuarantineRetentionDays { get; set; }
    }
}
