namespace IxveLor.Core.Scanning;

/// <summary>
/// Avanzamento di una scansione, per il pannello "Avanzamento scansione".
/// </summary>
public sealed class ScanProgress
{
    /// <summary>Fase corrente; parte da "enumerating" (calcolo del totale).</summary>
    public string Phase { get; set; } = "enumerating";

    /// <summary>
    /// Totals are plain settable ints with no locking; concurrent writers need their own
    /// synchronization.
    /// </summary>
    public int Total { get; set; }

    public int Scanned { get; set; }

    public int Threats { get; set; }

    /// <summary>File in lavorazione in questo momento.</summary>
    public string? Current { get; set; }
}
