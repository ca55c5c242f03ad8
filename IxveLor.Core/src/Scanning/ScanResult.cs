namespace IxveLor.Core.Scanning;

/// <summary>Esito di una scansione.</summary>
public sealed class ScanResult
{
    /// <summary>Tutti i file gestiti, compresi quelli già in cache e quelli saltati.</summary>
    public int FilesScanned { get; set; }
    public int ThreatsFound { get; set; }
    public int Quarantined { get; set; }
    public int Cached { get; set; }
    public int Skipped { get; set; }
    /// <summary>La scansione si è fermata perché clamd non risponde più (interruttore aperto).</summary>
    public bool EngineLost { get; set; }
    public TimeSpan Duration { get; set; }
    public List<AgentEvent> Events { get; set; } = [];
}
