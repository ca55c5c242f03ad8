using System.Diagnostics;
using System.IO;

namespace IxveLor.Core.Scanning;

/// <summary>
/// Motore di scansione condiviso da scansioni, real-time e richieste immediate: whitelist,
/// cache dei file puliti, clamd come motore principale e YARA quando clamd non risponde.
/// </summary>
public sealed class ScanEngine
{
    /// <summary>Scansioni in background: pesano poco sul PC.</summary>
    public const int Parallelism = 2;

    /// <summary>Scansioni che l'utente sta aspettando: un file per processore.</summary>
    public static int InteractiveParallelism => Environment.ProcessorCount;

    /// <summary>
    /// During a scan the cache is written at most once a minute, plus once at the end.
    /// </summary>
    private static readonly TimeSpan CacheSaveInterval = TimeSpan.FromMinutes(1);

    private readonly ClamScanner _clam;
    private readonly YaraScanner _yara;
    private readonly QuarantineManager _quarantine;
    private readonly WhitelistManager _whitelist;
    private readonly ScanCache _cache;

    public ScanEngine(ClamScanner clam, YaraScanner yara, QuarantineManager quarantine,
        WhitelistManager whitelist, ScanCache cache)
    {
        _clam = clam;
        _yara = yara;
        _quarantine = quarantine;
        _whitelist = whitelist;
        _cache = cache;
    }

    private enum Outcome { Whitelisted, Cached, Skipped, Clean, Threat }

    /// <summary>Rapida: le cartelle sorvegliate dal real-time. Completa: ogni unità fissa.</summary>
    public Task<ScanResult> ScanAsync(bool quick, bool autoQuarantine, CancellationToken ct,
        Action<ScanProgress>? progress = null, bool incremental = false, int parallelism = Parallelism)
    {
        var roots = quick ? RealtimeMonitor.DefaultPaths() : ScanTargets.FixedDriveRoots();
        return ScanPathsAsync(roots, autoQuarantine, ct, progress, incremental, parallelism);
    }

    public async Task<ScanResult> ScanPathsAsync(IEnumerable<string> paths, bool autoQuarantine,
        CancellationToken ct, Action<ScanProgress>? progress = null, bool incremental = false,
        int parallelism = Parallelism)
    {
        var watch = Stopwatch.StartNew();
        var result = new ScanResult();
        var p = new ScanProgress();
        var sync = new object();
        // The first report has Total at 0 and goes out before enumeration starts, so the caller
        // sees the scan begin during a long walk.
        progress?.Invoke(p);

        var files = new List<string>();
        foreach (var path in paths)
        {
            ct.ThrowIfCancellationRequested();
            // Paths that exist neither as a file nor as a folder are ignored. Overlapping roots
            // are not merged, so a file under both is scanned twice.
            if (File.Exists(path)) files.Add(path);
            else if (Directory.Exists(path)) files.AddRange(Walk(path, ct));
        }
        // Total is known only after every root has been walked, and the whole file list is held in
        // memory.
        p.Total = files.Count;
        p.Phase = "scanning";
        progress?.Invoke(p);

        // This linked source lets a worker stop the remaining files when the engine is lost,
        // without cancelling the caller's token.
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(ct);
        try
        {
            // Zero or a negative parallelism runs as 1.
            await Parallel.ForEachAsync(files,
                new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, parallelism), CancellationToken = stop.Token },
                async (file, tok) =>
                {
                    if (ClamScanner.CircuitOpen)
                    {
                        // clamd è caduto: meglio fermarsi che proseguire a metà protezione.
                        lock (sync) result.EngineLost = true;
                        stop.Cancel();
                        return;
                    }
                    lock (sync) p.Current = file;
                    var (outcome, ev) = await ScanFileAsync(file, autoQuarantine, incremental, tok);
                    lock (sync)
                    {
                        // Whitelisted files are not counted as scanned; cached and skipped files
                        // are.
                        if (outcome != Outcome.Whitelisted) { result.FilesScanned++; p.Scanned++; }
                        if (outcome == Outcome.Cached) result.Cached++;
                        if (outcome == Outcome.Skipped) result.Skipped++;
                        if (ev != null)
                        {
                            result.ThreatsFound++;
                            p.Threats++;
                            if (ev.Type == "threat_quarantined") result.Quarantined++;
                            result.Events.Add(ev);
                        }
                        // Progress is reported inside the lock, so callbacks never overlap. They
                        // get the same ScanProgress instance every time and should return quickly.
                        progress?.Invoke(p);
                    }
                    // Saving the cache happens outside the lock, so it does not hold up the other
                    // workers.
                    _cache.SaveIfDue(CacheSaveInterval);
                });
        }
        catch (OperationCanceledException) when (result.EngineLost && !ct.IsCancellationRequested)
        {
            // fermata per motore perso: il risultato lo dice con EngineLost
        }
        finally
        {
            // The cache is saved even when the scan is cancelled or fails.
            _cache.Save();
        }

        p.Phase = "done";
        p.Current = null;
        progress?.Invoke(p);
        result.Duration = watch.Elapsed;
        return result;
    }

    /// <summary>Real-time: un solo file, con le stesse regole. Torna l'evento della minaccia, o null.</summary>
    public async Task<AgentEvent?> ScanSingleAsync(string path, bool autoQuarantine, CancellationToken ct)
    {
        // Real-time scans never skip a file because of the cache, but a clean result still updates
        // it.
        var (_, ev) = await ScanFileAsync(path, autoQuarantine, incremental: false, ct);
        return ev;
    }

    /// <summary>Tutti i file sotto una cartella, saltando ciò che non si legge e i reparse point.</summary>
    private static IEnumerable<string> Walk(string root, CancellationToken ct)
    {
        // Folders that can't be read are skipped. Reparse points are not followed, so links cannot
        // lead outside the root or into loops.
        var options = new EnumerationOptions
        {
            RecurseSubdirectories = true,
            IgnoreInaccessible = true,
            AttributesToSkip = FileAttributes.ReparsePoint,
        };
        IEnumerable<string> entries;
        // A root that cannot be enumerated yields no files instead of failing the scan.
        try { entries = Directory.EnumerateFiles(root, "*", options); }
        catch { yield break; }
        using var it = entries.GetEnumerator();
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            // MoveNext is wrapped on its own because a yield cannot sit inside a try that has a
            // catch. An error partway through ends this root but keeps the files already returned.
            try { if (!it.MoveNext()) yield break; }
            catch (IOException) { yield break; }
            catch (UnauthorizedAccessException) { yield break; }
            yield return it.Current;
        }
    }

    private async Task<(Outcome, AgentEvent?)> ScanFileAsync(string path, bool autoQuarantine,
        bool incremental, CancellationToken ct)
    {
        // The whitelist is checked before the file is even looked up, so excluded paths are never
        // touched.
        if (_whitelist.IsWhitelisted(path)) return (Outcome.Whitelisted, null);
        string? threat;
        try
        {
            // Dimensione e data lette prima della scansione: in cache va la versione analizzata.
            var fi = new FileInfo(path);
            if (!fi.Exists) return (Outcome.Skipped, null);
            // The cache is consulted only for incremental scans. Full rescans still record clean
            // files.
            if (incremental && _cache.IsClean(path, fi)) return (Outcome.Cached, null);
            try
            {
                // Only an IOException falls back to YARA; any other error from clamd skips the
                // file.
                threat = await _clam.ScanFileAsync(path, ct);
            }
            catch (IOException)
            {
                // clamd non raggiungibile: decide il motore locale.
                threat = _yara.ScanFile(path);
            }
            if (threat == null)
            {
                _cache.MarkClean(path, fi);
                return (Outcome.Clean, null);
            }
        }
        catch (TimeoutException) { return (Outcome.Skipped, null); }
        catch (OperationCanceledException) { throw; }
        catch (Exception) { return (Outcome.Skipped, null); } // file illeggibile

        // The file is marked infected before quarantine is tried, so a failed quarantine still
        // keeps it out of the clean cache.
        _cache.MarkInfected(path);
        var ev = new AgentEvent { Severity = "critical", Path = path };
        if (!autoQuarantine)
        {
            ev.Type = "threat_suspected";
            ev.Message = $"Minaccia rilevata: {threat}. Non isolato: quarantena automatica disattivata";
            return (Outcome.Threat, ev);
        }
        try
        {
            // If quarantine fails, the file is reported as suspected with the reason, counts as a
            // threat, but is not counted as quarantined.
            _quarantine.Quarantine(path, threat);
            ev.Type = "threat_quarantined";
            ev.Message = $"Minaccia messa in quarantena: {threat}";
        }
        catch (Exception e)
        {
            ev.Type = "threat_suspected";
            ev.Message = $"Minaccia rilevata: {threat}. Non isolato: {e.Message}";
        }
        return (Outcome.Threat, ev);
    }
}
