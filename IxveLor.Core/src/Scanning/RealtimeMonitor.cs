using System.Collections.Concurrent;
using System.IO;

namespace IxveLor.Core.Scanning;

/// <summary>
/// Protezione in tempo reale: osserva le cartelle sorvegliate per i file creati,
/// modificati o rinominati e li passa alla scansione tramite un unico consumatore
/// serializzato su una coda limitata.
/// </summary>
public sealed class RealtimeMonitor : IDisposable
{
    private readonly ScanEngine _engine;
    private CancellationTokenSource? _cts;
    private Task? _consumer;
    // Oltre 150 MB un file non viene scansionato in tempo reale.
    private const long MaxRealtimeSize = 150L * 1024 * 1024;

    /// <summary>Un'emissione per ogni minaccia gestita.</summary>
    public event Action<AgentEvent>? ThreatHandled;
    public bool Enabled { get; private set; }

    private readonly List<FileSystemWatcher> _watchers = new();

    /// <summary>
    /// Bounded at 5000 paths; TryAdd without a timeout drops events when full instead of blocking
    /// the watcher thread.
    /// </summary>
    private readonly BlockingCollection<string> _queue = new(new ConcurrentQueue<string>(), 5000);
    // Dedup: un percorso già in coda o in scansione non viene accodato di nuovo.
    private readonly HashSet<string> _inFlight = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _lock = new();

    public RealtimeMonitor(ScanEngine engine)
    {
        _engine = engine;
    }

    /// <summary>Cartelle sorvegliate di default: Downloads, Desktop, AppData\Roaming e
    /// AppData\Local\Temp di ogni profilo utente, più la Temp di Windows.</summary>
    public static IEnumerable<string> DefaultPaths()
    {
        foreach (var home in ScanTargets.UserProfileRoots())
        {
            yield return Path.Combine(home, "Downloads");
            yield return Path.Combine(home, "Desktop");
            yield return Path.Combine(home, "AppData\\Roaming");
            yield return Path.Combine(home, "AppData\\Local\\Temp");
        }
        yield return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Temp");
    }

    private static readonly HashSet<string> RiskyExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".exe", ".dll", ".scr", ".com", ".bat", ".cmd", ".ps1", ".psm1",
        ".vbs", ".js", ".jse", ".wsf", ".hta", ".jar", ".msi", ".msix",
        ".docm", ".xlsm", ".pptm", ".rtf", ".pdf", ".zip", ".rar", ".7z",
        ".cab", ".iso", ".img", ".lnk", ".chm", ".reg",
    };

    /// <summary>Protezione attiva: file salvati/modificati nelle cartelle sorvegliate.</summary>
    public void Start(IEnumerable<string>? paths = null)
    {
        // Enabled stays false when no folder could be watched; the consumer is then cancelled, so a
        // later Start never leaves a second one over the same queue.
        if (Enabled) return;

        _cts = new CancellationTokenSource();
        _consumer = Task.Run(() => ConsumeAsync(_cts.Token));

        foreach (var path in (paths ?? DefaultPaths()).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (!Directory.Exists(path)) continue;
            try
            {
                var fsw = new FileSystemWatcher(path)
                {
                    IncludeSubdirectories = true,
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite | NotifyFilters.CreationTime,
                    // buffer maggiorato per le raffiche di eventi
                    InternalBufferSize = 64 * 1024,
                    EnableRaisingEvents = true,
                };
                fsw.Created += OnChanged;
                fsw.Changed += OnChanged;
                fsw.Renamed += OnRenamed;
                _watchers.Add(fsw);
            }
            catch { /* cartella non osservabile: si passa alle altre */ }
        }
        Enabled = _watchers.Count > 0;
        if (!Enabled) _cts.Cancel();
    }

    public void Stop()
    {
        Enabled = false;
        foreach (var w in _watchers)
        {
            try { w.EnableRaisingEvents = false; w.Dispose(); } catch { /* best effort */ }
        }
        _watchers.Clear();
        _cts?.Cancel();
    }

    private void OnChanged(object sender, FileSystemEventArgs e) => Enqueue(e.FullPath);

    private void OnRenamed(object sender, RenamedEventArgs e) => Enqueue(e.FullPath);

    private void Enqueue(string path)
    {
        // Solo i file con estensione a rischio meritano la scansione.
        if (!RiskyExtensions.Contains(Path.GetExtension(path))) return;
        if (Directory.Exists(path)) return; // una cartella con un nome da estensione a rischio non è un file

        lock (_lock)
        {
            if (!_inFlight.Add(path)) return;
        }
        // A rejected path is taken back out of the set, or it would stay marked in flight and
        // never be queued again.
        if (!_queue.TryAdd(path))
        {
            lock (_lock) _inFlight.Remove(path);
        }
    }

    private async Task ConsumeAsync(CancellationToken ct)
    {
        foreach (var path in _queue.GetConsumingEnumerable(ct))
        {
            try
            {
                // Breve attesa: il file potrebbe essere ancora in scrittura.
                await Task.Delay(400, ct);
                try
                {
                    // A file that vanished or cannot be read for its size falls through and is
                    // still handed to the engine.
                    if (new FileInfo(path).Length > MaxRealtimeSize) continue;
                }
                catch { }

                // Config is reloaded per file, so a change to AutoQuarantine applies from the next
                // scan.
                var ev = await _engine.ScanSingleAsync(path, AgentConfig.Load().AutoQuarantine, ct);
                if (ev is not null) ThreatHandled?.Invoke(ev);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch { /* file non scansionabile: si passa al prossimo */ }
            finally { lock (_lock) _inFlight.Remove(path); }
        }
    }

    public void Dispose()
    {
        Stop();
    }
}
