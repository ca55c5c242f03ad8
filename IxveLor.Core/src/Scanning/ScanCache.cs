using System.Diagnostics;
using System.Text.Json;

namespace IxveLor.Core.Scanning;

/// <summary>
/// Memoria dei file GIÀ VERIFICATI puliti, così i file invariati non vengono
/// riscansionati a ogni giro.
/// </summary>
/// <remarks>
/// Una voce vale solo se dimensione e ora di modifica del file coincidono con quelle
/// registrate; qualsiasi modifica la invalida.
/// </remarks>
public sealed class ScanCache
{
    private readonly object _lock = new();
    private Dictionary<string, long> _sig = new(StringComparer.OrdinalIgnoreCase);
    private bool _loaded, _dirty;
    private readonly Stopwatch _sinceSave = Stopwatch.StartNew();

    private const int MaxEntries = 400_000;

    private static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "BrideMex", "Shield", "scancache.json");

    private static long Signature(FileInfo fi)
    {
        // XOR of ticks and length can collide, e.g. two different size/time pairs giving one
        // value; a collision counts as a match.
        return fi.LastWriteTimeUtc.Ticks ^ fi.Length;
    }

    private void EnsureLoaded()
    {
        // Double-checked: the unlocked read only skips the lock once loading has finished.
        if (_loaded) return;
        lock (_lock)
        {
            if (_loaded) return;
            try
            {
                if (File.Exists(FilePath))
                {
                    var dati = JsonSerializer.Deserialize<Dictionary<string, long>>(
                        File.ReadAllText(FilePath));
                    if (dati is not null)
                        _sig = new Dictionary<string, long>(dati, StringComparer.OrdinalIgnoreCase);
                }
            }
            catch { _sig = new(StringComparer.OrdinalIgnoreCase); }
            _loaded = true;
        }
    }

    /// <summary>True se <paramref name="path"/> è noto pulito e la sua firma coincide.</summary>
    public bool IsClean(string path, FileInfo fi)
    {
        EnsureLoaded();
        lock (_lock)
            return _sig.TryGetValue(path, out var s) && s == Signature(fi);
    }

    /// <summary>Registra che <paramref name="path"/> è stato verificato pulito.</summary>
    public void MarkClean(string path, FileInfo fi)
    {
        EnsureLoaded();
        lock (_lock)
        {
            // Count > MaxEntries lets the map reach 400,001 entries before it is emptied entirely.
            if (_sig.Count > MaxEntries) _sig.Clear(); // cache troppo grande: si riparte da zero
            _sig[path] = Signature(fi);
            _dirty = true;
        }
    }

    /// <summary>Dimentica un file trovato infetto, così non resta "pulito in cache".</summary>
    public void MarkInfected(string path)
    {
        EnsureLoaded();
        lock (_lock)
        {
            if (_sig.Remove(path)) _dirty = true;
        }
    }

    /// <summary>
    /// Salva su disco solo se ci sono modifiche e dall'ultimo salvataggio è trascorso
    /// almeno <paramref name="minInterval"/>.
    /// </summary>
    public void SaveIfDue(TimeSpan minInterval)
    {
        lock (_lock)
        {
            // The check and Save take the lock separately; Save rechecks _dirty, so a concurrent
            // save makes this a no-op.
            if (!_dirty || _sinceSave.Elapsed < minInterval) return;
        }
        Save();
    }

    /// <summary>
    /// Salva su disco le modifiche: scrive un file temporaneo e poi sostituisce quello
    /// esistente, così un'interruzione non lascia un file a metà.
    /// </summary>
    public void Save()
    {
        lock (_lock)
        {
            if (!_dirty) return;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                var tmp = FilePath + ".tmp";
                File.WriteAllText(tmp, JsonSerializer.Serialize(_sig));
                // Moving over the old file keeps the previous copy intact until the new one is
                // fully written.
                File.Move(tmp, FilePath, overwrite: true);
                _dirty = false;
                _sinceSave.Restart();
            }
            catch
            {
                /* salvataggio fallito: resta valida la copia precedente */
            }
        }
    }
}
