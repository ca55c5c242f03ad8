using System.Text.Json.Serialization;

namespace IxveLor.Core
{
    /// <summary>Evento dello scanner o del daemon; arriva al pannello con l'heartbeat.</summary>
    public sealed class AgentEvent
    {
        [JsonPropertyName("type")] public string Type { get; set; } = "";
        [JsonPropertyName("severity")] public string Severity { get; set; } = "info";
        [JsonPropertyName("message")] public string Message { get; set; } = "";
        [JsonPropertyName("path")] public string? Path { get; set; }
    }
}
