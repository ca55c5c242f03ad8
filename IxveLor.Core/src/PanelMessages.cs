using System.Collections.Generic;
using System.Text.Json.Serialization;
using IxveLor.Core.Ipc;

namespace IxveLor.Core
{
    /// <summary>
    /// The JSON names are the panel's wire format: C# names can change freely, JsonPropertyName
    /// values cannot.
    /// </summary>
    public sealed class ActivationRequest
    {
        /// <summary>
        /// Empty-string defaults mean these fields are always sent as strings, never as null.
        /// </summary>
        [JsonPropertyName("license_key")] public string LicenseKey { get; set; } = "";
        [JsonPropertyName("hostname")] public string Hostname { get; set; } = "";
        [JsonPropertyName("machine_id")] public string MachineId { get; set; } = "";
        [JsonPropertyName("os_version")] public string OsVersion { get; set; } = "";
        [JsonPropertyName("av_version")] public string AvVersion { get; set; } = "";
    }

    public sealed class ActivationResponse
    {
        /// <summary>
        /// Ok is false when the panel omits "ok".
        /// </summary>
        [JsonPropertyName("ok")] public bool Ok { get; set; }
        [JsonPropertyName("message")] public string? Message { get; set; }
        [JsonPropertyName("error")] public string? Error { get; set; }
        [JsonPropertyName("agent")] public AgentCredentials? Agent { get; set; }
        [JsonPropertyName("license")] public LicenseInfo? License { get; set; }
    }

    public sealed class AgentCredentials
    {
        [JsonPropertyName("uuid")] public string Uuid { get; set; } = "";
        [JsonPropertyName("secret")] public string Secret { get; set; } = "";
    }

    public sealed class LicenseInfo
    {
        [JsonPropertyName("status")] public string? Status { get; set; }
        /// <summary>
        /// The expiry date is kept as the panel sent it; nothing here parses it.
        /// </summary>
        [JsonPropertyName("valid_until")] public string? ValidUntil { get; set; }
    }

    public sealed class HeartbeatRequest
    {
        [JsonPropertyName("av_version")] public string AvVersion { get; set; } = "";
        [JsonPropertyName("sig_version")] public string? SigVersion { get; set; }
        [JsonPropertyName("os_version")] public string OsVersion { get; set; } = "";
        [JsonPropertyName("health")] public int Health { get; set; }
        [JsonPropertyName("threats_count")] public int ThreatsCount { get; set; }
        [JsonPropertyName("quarantine_count")] public int QuarantineCount { get; set; }
        [JsonPropertyName("rtp_enabled")] public bool RtpEnabled { get; set; }
        [JsonPropertyName("last_scan_at")] public string? LastScanAt { get; set; }
        /// <summary>
        /// Lists default to empty, so they are sent as [] rather than null.
        /// </summary>
        [JsonPropertyName("events")] public List<AgentEvent> Events { get; set; } = [];
        [JsonPropertyName("quarantine")] public List<QuarantineItem> Quarantine { get; set; } = [];
        [JsonPropertyName("detections")] public List<DetectionItem> Detections { get; set; } = [];
    }

    public sealed class HeartbeatResponse
    {
        /// <summary>
        /// Starts empty, so a reply without "commands" also yields an empty list.
        /// </summary>
        private List<AgentCommand> _commands = [];

        [JsonPropertyName("license")] public LicenseInfo? License { get; set; }
        /// <summary>
        /// An explicit "commands": null is turned into an empty list, so Commands is never null.
        /// </summary>
        [JsonPropertyName("commands")] public List<AgentCommand> Commands { get => _commands; set => _commands = value ?? []; }
    }

    public sealed class AgentCommand
    {
        /// <summary>
        /// The panel's id is echoed in the path when the result is reported.
        /// </summary>
        [JsonPropertyName("id")] public long Id { get; set; }
        [JsonPropertyName("type")] public string Type { get; set; } = "";
        /// <summary>Valori JSON grezzi: ToString() dà il testo, "True" per un true.</summary>
        [JsonPropertyName("payload")] public Dictionary<string, object?>? Payload { get; set; }
    }
}
