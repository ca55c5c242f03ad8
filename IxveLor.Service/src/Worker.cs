using IxveLor.Core;
using IxveLor.Core.Ipc;
using IxveLor.Core.Scanning;

namespace IxveLor.Service;

/// <summary>
/// Daemon antivirus. Mantiene aggiornate le firme del motore, tiene avviato clamd, applica i comandi
/// del pannello e della UI locale (via IPC), esegue le scansioni programmate e gestisce
/// l'attivazione/licenza.
/// </summary>
public sealed class Worker : BackgroundService
{
    private const string LicenseOffMessage = "Licenza scaduta: la protezione è spenta. Rinnova per riattivarla.";

    /// <summary>
    /// Uses major.minor.build, with "1.0.0" when the assembly has no version.
    /// </summary>
    private static readonly string AgentVersion = System.Reflection.Assembly.GetExecutingAssembly()
        .GetName().Version?.ToString(3) ?? "1.0.0";
    private static readonly TimeSpan HeartbeatInterval = TimeSpan.FromMinutes(20);
    // Finché la licenza non risulta valida il pannello va contattato più spesso:
    // è il modo in cui il daemon scopre l'esito dell'attivazione senza aspettare 20 minuti.
    private static readonly TimeSpan UnlicensedHeartbeatInterval = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan CommandPollInterval = TimeSpan.FromMinutes(2);
    private static readonly TimeSpan SignatureUpdateEvery = TimeSpan.FromHours(12);
    // Attesa dall'avvio del daemon prima che possano partire le scansioni pianificate.
    private static readonly TimeSpan StartupGrace = TimeSpan.FromMinutes(5);
    // Una scansione senza alcun avanzamento per più di questo tempo è bloccata (I/O mai tornato,
    // antivirus concorrente): viene annullata in automatico per non monopolizzare il PC per ore.
    private static readonly TimeSpan ScanStallTimeout = TimeSpan.FromMinutes(15);

    private readonly object _lock = new();
    private readonly List<AgentEvent> _pendingEvents = [];
    // Storico recente degli eventi: la finestra dell'app lo interroga a richiesta via IPC, perciò
    // non deve dipendere dalla telemetria verso il pannello che si azzera a ogni heartbeat.
    private readonly List<EventItem> _recentEvents = [];
    // Rilevamenti in attesa di decisione dell'utente, indicizzati per percorso.
    private readonly Dictionary<string, DetectionItem> _pending = new(StringComparer.OrdinalIgnoreCase);
    private readonly QuarantineManager _quarantine = new();
    private readonly WhitelistManager _whitelist = new();
    private readonly ClamScanner _clam = new("127.0.0.1", 3310);
    private readonly ClamdManager _clamd = new();
    private readonly ILogger<Worker> _log;

    private int _threats;
    private bool _scanning;
    private string? _scanKind;
    private ScanProgress _scanProgress = new();
    private string? _scanTarget;
    private string? _lastScanResult;
    // Stato licenza pubblicato la scorsa volta, per accorgersi delle transizioni (attivazione/scadenza).
    private bool? _licensed;
    private bool _clamReady;
    private string? _clamError;
    // L'errore viene segnalato al pannello al primo fallimento: senza questo il daemon riprova ogni
    // 30 minuti e spinge ripetutamente la stessa notifica.
    private bool _clamErrorReported;
    // Serializza ApplyLicense, chiamato in parallelo da heartbeat, scheduler e attivazione.
    private readonly object _licenseLock = new();
    private int _threatSeq;
    private string? _lastThreatMsg;
    // Annulla la scansione in esecuzione: collegato al token di ExecuteAsync così si ferma anche se il daemon si chiude.
    private CancellationTokenSource? _scanCts;

    private DateTimeOffset _lastScan = DateTimeOffset.MinValue;
    /// <summary>
    /// MinValue makes the first licensed scheduler cycle update signatures.
    /// </summary>
    private DateTimeOffset _lastSigUpdate = DateTimeOffset.MinValue;
    // Istante di avvio del daemon: la prima scansione pianificata attende StartupGrace da qui.
    private readonly DateTimeOffset _startedAt = DateTimeOffset.UtcNow;
    private DateTimeOffset _scanStarted;
    private DateTimeOffset _scanLastTick;
    /// <summary>
    /// Local-time text, null until a quick or full scan completes in this process.
    /// </summary>
    private string? _lastScanAt;

    public Worker(ILogger<Worker> log)
    {
        _log = log;
        _yara = new YaraScanner(Path.Combine(AppContext.BaseDirectory, "rules"));
        // Un unico engine condiviso tra scansioni, real-time e richieste immediate: così la cache
        // vale per tutti i percorsi di analisi.
        _engine = new ScanEngine(_clam, _yara, _quarantine, _whitelist, new ScanCache());
        _realtime = new RealtimeMonitor(_engine);
        _realtime.ThreatHandled += OnRealtimeThreat;
    }

    private readonly RealtimeMonitor _realtime;
    private readonly YaraScanner _yara;
    private readonly ScanEngine _engine;

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        var boot = AgentConfig.Load();
        try { QuarantineManager.EnsureSecured(); }
        catch (Exception e) { _log.LogWarning(e, "ACL quarantena"); }

        _ = Task.Run(() => ClamdLoopAsync(ct), ct);   // mantiene il motore delle firme avviato
        ApplyLicense(boot); // una sola scrittura iniziale; loop e comandi vengono avviati subito dopo
        var ipc = new IpcServer(HandleIpcAsync);
        _ = Task.Run(() => ipc.RunAsync(ct), ct); // IPC locale verso la UI
        _ = Task.Run(() => SchedulerLoopAsync(ct), ct); // scansioni pianificate
        _ = Task.Run(() => WatchdogLoopAsync(ct), ct);  // interrompe scansioni bloccate
        _ = Task.Run(() => CommandPollLoopAsync(ct), ct); // comandi ritirati dal pannello

        // Heartbeat al pannello: è il canale con cui il daemon allinea la propria licenza col server.
        while (!ct.IsCancellationRequested)
        {
            try { await HeartbeatAsync(ct); }
            catch (Exception e) { _log.LogError(e, "Errore heartbeat"); }
            // _licensed is null or false until a valid licence is seen, and both use the 5-minute
            // interval.
            await Task.Delay(_licensed == true ? HeartbeatInterval : UnlicensedHeartbeatInterval, ct);
        }
    }

    /// <summary>Applica le transizioni di licenza: con licenza valida avvia la protezione real-time,
    /// con licenza scaduta ferma real-time, scansione in corso e motore firme. Il daemon resta in
    /// piedi per poter attendere il rinnovo.</summary>
    private void ApplyLicense(AgentConfig cfg)
    {
        var licensed = cfg.IsLicensed;
        // Heartbeat, scheduler e attivazione possono chiamarla nello stesso istante: senza questo
        // lock due transizioni potevano sovrapporsi.
        lock (_licenseLock)
        {
        // _licensed starts as null, so the first call always passes this check and applies the
        // full on or off path. This holds even when the daemon boots unlicensed.
        if (licensed == _licensed) return; // nessuna transizione: niente da applicare
        var previous = _licensed;
        _licensed = licensed;

        if (licensed)
        {
            // Il monitor real-time parte solo se è abilitato nelle impostazioni.
            if (cfg.RtpEnabled) _realtime.Start();
            _log.LogInformation("Licenza valida: protezione attiva");
            // The "restored" event fires only on a false-to-true change. At startup previous is
            // null, so a licensed boot buffers no event.
            if (previous == false)
                BufferEvents(new[] { new AgentEvent { Type = "license_restored", Severity = "info",
                    Message = "Licenza di nuovo valida: protezione riattivata" } });
        }
        else
        {
            // Licenza scaduta/revocata: nessuna scansione né protezione, ma il daemon resta in ascolto per il rinnovo.
            _realtime.Stop();
            // This takes _lock while already holding _licenseLock. Code that holds _lock must
            // never call ApplyLicense, or the two locks can deadlock.
            lock (_lock) _scanCts?.Cancel();  // interrompe anche una scansione già in corso
            _clamd.Stop();
            _clamReady = false;
            _log.LogWarning("Licenza {Status}: protezione spenta", cfg.EffectiveLicenseStatus);
            // Likewise, an unlicensed boot (null to false) emits no "expired" event. Only losing a
            // licence that was seen as valid does.
            if (previous == true)
                BufferEvents(new[] { new AgentEvent { Type = "license_expired", Severity = "warning",
                    Message = "Licenza scaduta: protezione spenta su questo PC" } });
        }
        }
    }

    /// <summary>Tiene avviato il motore delle firme, ma solo se c'è una licenza valida: senza
    /// licenza il motore resta spento.</summary>
    private async Task ClamdLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            // The config is reloaded every cycle instead of reading _licensed, so this loop
            // follows the saved licence on its own.
            if (!AgentConfig.Load().IsLicensed)
            {
                _clamd.Stop();
                _clamReady = false;
                await Task.Delay(TimeSpan.FromMinutes(1), ct);
                continue;
            }

            try
            {
                // The error is reported once per outage. A later successful start re-arms the
                // report for the next failure.
                _clamReady = await _clamd.EnsureRunningAsync(ct);
                _clamError = _clamd.LastError;
                if (_clamReady)
                    _clamErrorReported = false;
                else if (!_clamErrorReported)
                {
                    _clamErrorReported = true;
                    _log.LogError("Motore firme non disponibile: {Err}", _clamError);
                    BufferEvents(new[] { new AgentEvent { Type = "engine_unavailable", Severity = "critical",
                        Message = "Motore antivirus non disponibile: " + (_clamError ?? "causa sconosciuta") } });
                }
            }
            catch (OperationCanceledException) { break; }
            catch (Exception e) { _log.LogWarning(e, "Avvio clamd"); }

            // Checks every 5 minutes while the engine is up and every 30 minutes while it is down.
            await Task.Delay(_clamReady ? TimeSpan.FromMinutes(5) : TimeSpan.FromMinutes(30), ct);
        }
    }

    private async Task HeartbeatAsync(CancellationToken ct)
    {
        var cfg = AgentConfig.Load();
        if (!cfg.IsActivated)
        {
            _log.LogInformation("Agent non attivato: in attesa di licenza dalla UI.");
            return;
        }

        var panel = new PanelClient(cfg.PanelUrl, AgentVersion);
        var req = new HeartbeatRequest
        {
            AvVersion = AgentVersion,
            SigVersion = _clamd.ReadSignatureVersion(),
            OsVersion = Environment.OSVersion.VersionString,
            Health = ComputeHealth(cfg),
            ThreatsCount = Volatile.Read(ref _threats),
            QuarantineCount = _quarantine.Count(),
            RtpEnabled = cfg.RtpEnabled,
            LastScanAt = _lastScanAt,
            Events = DrainEvents(),
            Quarantine = _quarantine.List(),
            Detections = PendingList()
        };

        HeartbeatResponse? resp;
        // Se l'heartbeat non arriva al pannello, gli eventi tornano in coda per il prossimo.
        try { resp = await panel.HeartbeatAsync(cfg.Uuid, cfg.GetSecret(), req, ct); }
        catch { lock (_lock) _pendingEvents.InsertRange(0, req.Events); throw; }
        if (resp == null) { lock (_lock) _pendingEvents.InsertRange(0, req.Events); _log.LogWarning("Heartbeat senza risposta"); return; }

        if (resp.License is { } lic)
        {
            // The licence is saved before it is applied. Loops that reload the config then see the
            // same status as this call.
            cfg.LicenseStatus = lic.Status;
            cfg.LicenseValidUntil = lic.ValidUntil;
            cfg.Save();
            ApplyLicense(cfg);
        }

        // Commands run one at a time, and scan commands await the entire scan. The heartbeat loop
        // does not send again until they finish.
        foreach (var cmd in resp.Commands)
            await ExecuteCommandAsync(panel, cfg, cmd, ct);
    }

    private async Task ExecuteCommandAsync(PanelClient panel, AgentConfig cfg, AgentCommand cmd, CancellationToken ct)
    {
        _log.LogInformation("Comando {Type} (#{Id})", cmd.Type, cmd.Id);
        try
        {
            var output = cmd.Type switch
            {
                "scan_quick" => await RunScanAsync(quick: true, ct, interactive: true),
                "scan_full" => await RunScanAsync(quick: false, ct, interactive: true),
                "scan_path" => await RunScanPathAsync(new[] { Payload(cmd, "path") }, ct),
                "toggle_rtp" => ToggleRtp(cmd.Payload?.GetValueOrDefault("enabled")?.ToString() == "True"),
                "update_signatures" => await UpdateSignaturesAsync(ct),
                "quarantine_release" => ReleaseFromQuarantine(Payload(cmd, "id")),
                "quarantine_delete" => DeleteFromQuarantine(Payload(cmd, "id")),
                "detection_quarantine" => QuarantinePending(Payload(cmd, "path")),
                "detection_ignore" => IgnorePending(Payload(cmd, "path")),
                "reactivate" => "Stato licenza ricaricato",
                _ => throw new InvalidOperationException($"Comando non supportato: {cmd.Type}")
            };
            // Refusal texts, such as LicenseOffMessage from a scan, come back as normal output and
            // are reported as success.
            await panel.ReportCommandResultAsync(cfg.Uuid, cfg.GetSecret(), cmd.Id, true, output, ct);
        }
        catch (Exception e)
        {
            // If reporting itself fails, the exception propagates to the heartbeat or polling loop
            // that called this.
            await panel.ReportCommandResultAsync(cfg.Uuid, cfg.GetSecret(), cmd.Id, false, e.Message, ct);
        }
    }

    /// <summary>
    /// L'heartbeat passa ogni 20 minuti: questo ritiro autenticato dei comandi, ogni due minuti,
    /// fa sì che le richieste del pannello (es. "Scansiona ora") vengano eseguite in tempi brevi.
    /// </summary>
    private async Task CommandPollLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            // The delay comes first, so the first poll happens 2 minutes after start. A "continue"
            // also waits the full interval.
            await Task.Delay(CommandPollInterval, ct);
            try
            {
                var cfg = AgentConfig.Load();
                if (!cfg.IsActivated) continue;
                var panel = new PanelClient(cfg.PanelUrl, AgentVersion);
                var commands = await panel.PullCommandsAsync(cfg.Uuid, cfg.GetSecret(), ct);
                foreach (var cmd in commands)
                    await ExecuteCommandAsync(panel, cfg, cmd, ct);
            }
            catch (OperationCanceledException) { break; }
            catch (Exception e) { _log.LogDebug(e, "Ritiro comandi"); }
        }
    }

    /// <summary>
    /// A missing payload or key yields "", which the handlers treat as missing.
    /// </summary>
    private static string Payload(AgentCommand cmd, string key)
        => cmd.Payload?.GetValueOrDefault(key)?.ToString()?.Trim() ?? "";

    private string ReleaseFromQuarantine(string id)
    {
        if (id == "") throw new InvalidOperationException("Id mancante");
        var r = _quarantine.Restore(id);
        if (!r.Ok) throw new InvalidOperationException(r.Message);
        // The count is decremented only after a successful restore, and never below zero.
        lock (_lock) _threats = Math.Max(0, _threats - 1);
        return r.Message;
    }

    private string DeleteFromQuarantine(string id)
    {
        if (id == "") throw new InvalidOperationException("Id mancante");
        _quarantine.Delete(id);
        return "Eliminato definitivamente dalla quarantena";
    }

    private string QuarantinePending(string path)
    {
        DetectionItem? d;
        // The lookup is case-insensitive. Quarantining runs outside the lock, and if it throws,
        // the detection stays pending and the command reports failure.
        lock (_lock) _pending.TryGetValue(path, out d);
        if (d == null) throw new InvalidOperationException("Rilevamento non più presente");

        _quarantine.Quarantine(path, d.Threat);
        lock (_lock) { _pending.Remove(path); _threats++; }
        return "File messo in quarantena: " + d.Threat;
    }

    private string IgnorePending(string path)
    {
        if (path == "") throw new InvalidOperationException("Percorso mancante");
        _whitelist.Add(path);
        lock (_lock) _pending.Remove(path);
        return "Aggiunto alla whitelist, non verrà più segnalato";
    }

    /// <summary>Esegue le scansioni programmate quando scatta l'intervallo configurato.</summary>
    private async Task SchedulerLoopAsync(CancellationToken ct)
    {
        // Riprende da dove era arrivato: altrimenti ogni avvio del daemon riazzerebbe il conto alla
        // rovescia e una scansione settimanale non verrebbe mai eseguita su un pc spesso riavviato.
        if (DateTimeOffset.TryParse(AgentConfig.Load().LastScanUtc, out var persisted))
            _lastScan = persisted;

        while (!ct.IsCancellationRequested)
        {
            try
            {
                var cfg = AgentConfig.Load();
                var now = DateTimeOffset.UtcNow;
                // Re-evaluates the licence from the saved config every cycle. A status saved by
                // another path is applied within about 5 minutes.
                ApplyLicense(cfg);

                // Aggiornamento periodico delle firme.
                if (cfg.IsLicensed && cfg.SignatureAutoUpdate && now - _lastSigUpdate >= SignatureUpdateEvery)
                {
                    // _lastSigUpdate advances only on success, so a failed update is retried next
                    // cycle. It starts at MinValue, so the first licensed cycle updates
                    // immediately.
                    if (await _clamd.UpdateDatabaseAsync(ct))
                        _lastSigUpdate = now;
                }

                // Le scansioni pianificate partono solo trascorso StartupGrace dall'avvio del daemon.
                if (cfg.IsLicensed && now - _startedAt >= StartupGrace)
                {
                    // Full takes priority over quick, and at most one scheduled scan runs per
                    // cycle. This call awaits the whole scan, so the next check comes only after
                    // it ends.
                    if (IsDue(cfg.FullScanEnabled, cfg.LastFullUtc, cfg.FullScanDays, cfg.FullScanHour, now))
                        await RunScheduledAsync(quick: false, ct);
                    else if (IsDue(cfg.QuickScanEnabled, cfg.LastQuickUtc, cfg.QuickScanDays, cfg.QuickScanHour, now))
                        await RunScheduledAsync(quick: true, ct);
                }

                // La quarantena non deve crescere all'infinito: i file più vecchi della soglia
                // configurata vengono rimossi anche da questo lato, non solo quando li sceglie l'utente.
                if (cfg.QuarantineRetentionDays > 0)
                {
                    // A retention of 0 disables purging, and the IPC settings accept 0 to 3650.
                    var purged = _quarantine.PurgeOlderThan(cfg.QuarantineRetentionDays);
                    if (purged > 0) _log.LogInformation("Quarantena: rimosse {N} voci oltre {D} giorni", purged, cfg.QuarantineRetentionDays);
                }
            }
            catch (Exception e) { _log.LogWarning(e, "Scheduler"); }

            await Task.Delay(TimeSpan.FromMinutes(5), ct);
        }
    }

    /// <summary>Stabilisce se una scansione pianificata deve scattare ora.</summary>
    /// <remarks>
    /// Scatta quando dall'ultima esecuzione sono trascorsi i giorni impostati e l'ora locale ha
    /// raggiunto quella scelta; trascorso un giorno in più parte comunque.
    /// </remarks>
    private static bool IsDue(bool enabled, string? lastUtc, int days, int hour, DateTimeOffset now)
    {
        if (!enabled) return false;
        // Out-of-range saved values are pulled into range. For example, days=0 becomes 1 and
        // hour=30 becomes 23.
        days = Math.Clamp(days, 1, 90);
        hour = Math.Clamp(hour, 0, 23);

        if (!DateTimeOffset.TryParse(lastUtc, out var last))
            return now.ToLocalTime().Hour == hour; // prima volta: parte quando l'ora locale coincide con quella impostata
        var sinceLast = now - last;
        if (sinceLast < TimeSpan.FromDays(days)) return false; // intervallo non ancora maturato
        // Maturato da poco: aspetta che arrivi l'ora impostata. Dopo molto tempo (PC spento da giorni)
        // parte comunque senza imporre l'orario: meglio una verifica fuori orario che saltarne una.
        return now.ToLocalTime().Hour >= hour || sinceLast >= TimeSpan.FromDays(days + 1);
    }

    private async Task RunScheduledAsync(bool quick, CancellationToken ct)
    {
        var before = _lastScan;
        var result = await RunScanAsync(quick, ct, interactive: false);
        // _lastScan moves only when a quick or full scan completes. A refusal, an unready engine,
        // a lost engine or a cancel (including the watchdog's) leaves it unchanged. The schedule
        // stamp is then not written, and the next 5-minute cycle tries again.
        if (_lastScan == before)
        {
            _log.LogWarning("Pianificata {Kind} non eseguita: {Res}", quick ? "rapida" : "completa", result);
            return;
        }
        var cfg = AgentConfig.Load();
        // The round-trip "o" format is what IsDue and LocalStamp parse back.
        var stamp = DateTimeOffset.UtcNow.ToString("o");
        if (quick) cfg.LastQuickUtc = stamp; else cfg.LastFullUtc = stamp;
        cfg.Save();
        _log.LogInformation("Pianificata {Kind}: {Res}", quick ? "rapida" : "completa", result);
    }

    /// <summary>
    /// Sorveglia la scansione in corso. Una scansione è "bloccata" quando il contatore dei file non
    /// avanza per <see cref="ScanStallTimeout"/>: di solito succede con I/O che non torna mai (file
    /// su una condivisione di rete irraggiungibile, disco che smette di rispondere, un altro
    /// antivirus che tiene i file in esclusiva). Senza questo controllo il PC restava in scansione
    /// per ore e l'utente era costretto ad andare a fermarla a mano.
    /// </summary>
    private async Task WatchdogLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            await Task.Delay(TimeSpan.FromMinutes(1), ct);
            CancellationTokenSource? stalled = null;
            lock (_lock)
            {
                if (_scanning && DateTimeOffset.UtcNow - _scanLastTick > ScanStallTimeout)
                    stalled = _scanCts;
            }
            if (stalled == null) continue;
            _log.LogError("Scansione bloccata da oltre {Min} minuti: annullamento forzato", ScanStallTimeout.TotalMinutes);
            // Between the lock and this call the scan may already have ended and its source been
            // disposed. Cancel would then throw, and the exception is ignored.
            try { stalled.Cancel(); } catch { }
            BufferEvents(new[] { new AgentEvent { Type = "scan_stalled", Severity = "warning",
                Message = "Scansione bloccata e interrotta automaticamente (nessun avanzamento). Verrà ritentata." } });
        }
    }

    // ---- Scansioni ----

    /// <summary>True se il motore delle firme è in grado di ricevere subito una scansione.</summary>
    private async Task<bool> EngineReadyAsync(CancellationToken ct)
    {
        // Ping runs only when the engine is believed ready. Any failure marks it not ready until
        // ClamdLoopAsync or an update starts it again.
        if (!_clamReady || !await _clam.PingAsync(ct))
        {
            _clamReady = false;
            return false;
        }
        return true;
    }

    private Task<string> RunScanAsync(bool quick, CancellationToken ct, bool interactive = false)
    {
        // Scans the user asked for use the interactive parallelism. Scheduled ones use the
        // background value.
        var parallelism = interactive ? ScanEngine.InteractiveParallelism : ScanEngine.Parallelism;
        return RunTrackedScanAsync(quick ? "quick" : "full", null, ct,
            (cfg, tok) => _engine.ScanAsync(quick, cfg.AutoQuarantine, tok, OnScanProgress, cfg.IncrementalScan, parallelism));
    }

    /// <summary>Scansione richiesta per un singolo file o cartella (tasto destro in Esplora risorse).</summary>
    private Task<string> RunScanPathAsync(IEnumerable<string> paths, CancellationToken ct)
    {
        // Paths are trimmed, limited to ones that exist, and deduplicated ignoring case. For
        // example, "C:\a " and "c:\A" become one entry.
        var list = paths.Select(p => p.Trim())
            .Where(p => p != "" && (File.Exists(p) || Directory.Exists(p)))
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (list.Count == 0) return Task.FromResult("Percorso inesistente o non raggiungibile");
        // The status label is the single path, or a count such as "3 elementi".
        var target = list.Count == 1 ? list[0] : $"{list.Count} elementi";
        return RunTrackedScanAsync("path", target, ct,
            (cfg, tok) => _engine.ScanPathsAsync(list, cfg.AutoQuarantine, tok, OnScanProgress,
                false, ScanEngine.InteractiveParallelism));
    }

    private string? ScanRefusal()
    {
        if (!AgentConfig.Load().IsLicensed)
            return LicenseOffMessage;
        lock (_lock)
            if (_scanning) return "C'è già una scansione in corso: attendi che finisca oppure fermala.";
        return null;
    }

    /// <summary>Esegue una scansione segnando lo stato in corso, così la UI può mostrarlo e
    /// impedire che due scansioni girino insieme.</summary>
    private async Task<string> RunTrackedScanAsync(string kind, string? target, CancellationToken ct,
        Func<AgentConfig, CancellationToken, Task<ScanResult>> scan)
    {
        // La scansione può arrivare dal pannello, dalla UI o dallo scheduler: la licenza si
        // ricontrolla qui prima di iniziare.
        if (!AgentConfig.Load().IsLicensed)
            return LicenseOffMessage;

        if (!await EngineReadyAsync(ct))
        {
            _lastScanResult = "Scansione non avviata: motore firme non pronto" + (_clamError == null ? "" : " (" + _clamError + ")");
            _log.LogWarning("{Msg}", _lastScanResult);
            return _lastScanResult;
        }

        // Cancels when either StopScan, the watchdog or the licence code fires this source, or the
        // caller's token ends.
        var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        lock (_lock)
        {
            // This check under the lock is the real guard against two scans running together.
            // ScanRefusal checks earlier without reserving anything, so two callers can both pass
            // it.
            if (_scanning) { cts.Dispose(); return "Scansione già in corso"; }
            _scanning = true;
            _scanKind = kind;
            _scanTarget = target;
            _scanProgress = new ScanProgress();
            _scanCts = cts;
            // Both values reset to now, so the watchdog never measures a new scan against the last
            // tick of a previous one.
            _scanStarted = _scanLastTick = DateTimeOffset.UtcNow;
        }

        var cfg = AgentConfig.Load();
        // The priority change applies to the whole process, not just the scan. The finally block
        // restores it, and failures to change it are ignored.
        var proc = System.Diagnostics.Process.GetCurrentProcess();
        var prevPrio = proc.PriorityClass;
        try { proc.PriorityClass = System.Diagnostics.ProcessPriorityClass.BelowNormal; } catch { }
        try
        {
            var r = await scan(cfg, cts.Token);

            // A lost engine leaves _lastScan and the threat count untouched, so a scheduled run is
            // retried.
            if (r.EngineLost)
            {
                _clamReady = false;
                _lastScanResult = $"Scansione interrotta: motore firme caduto dopo {r.FilesScanned:N0} file";
                _log.LogError("{Msg}", _lastScanResult);
                return _lastScanResult;
            }

            if (kind == "path")
            {
                // Scansione leggera di un singolo file: non sostituisce la scansione completa né la
                // data di ultima verifica, che riguardano l'intero sistema.
                lock (_lock) _threats += r.ThreatsFound;
                _lastScanResult = $"{target}: " + FormatResult(r);
            }
            else
            {
                _lastScan = DateTimeOffset.UtcNow;
                _lastScanAt = Now();
                // Il contatore appartiene al daemon: la UI si limita a leggerlo tramite `get_status`.
                cfg.LastScanUtc = _lastScan.ToString("o");
                cfg.Save();
                Volatile.Write(ref _threats, r.ThreatsFound);
                _lastScanResult = FormatResult(r);
            }

            // Tanti file saltati = la scansione non ha verificato davvero: lo segnalo, non deve passare per sicura.
            if (r.FilesScanned > 100 && r.Skipped > r.FilesScanned / 2)
            {
                _log.LogWarning("Scansione poco affidabile: {Skip} file su {Tot} non analizzati", r.Skipped, r.FilesScanned);
                BufferEvents(new[] { new AgentEvent { Type = "scan_degraded", Severity = "warning",
                    Message = $"Scansione completata ma {r.Skipped:N0} file su {r.FilesScanned:N0} non sono stati analizzati (motore lento o file bloccati)." } });
            }

            _log.LogInformation("Scansione {Kind} completata: {Res}", kind, _lastScanResult);
            BufferEvents(r.Events);
            return _lastScanResult;
        }
        catch (OperationCanceledException)
        {
            // Reports the last progress received, which can lag the actual count.
            _lastScanResult = $"Scansione interrotta ({_scanProgress.Scanned:N0} file analizzati)";
            return _lastScanResult;
        }
        finally
        {
            try { proc.PriorityClass = prevPrio; } catch { }
            // The progress snapshot is left in place, so status still shows the final counts after
            // the scan.
            lock (_lock) { _scanning = false; _scanKind = null; _scanTarget = null; _scanCts = null; }
            // Disposal happens after _scanCts is cleared under the lock, so StopScan can no longer
            // reach this source.
            cts.Dispose();
        }
    }

    private void OnScanProgress(ScanProgress p)
    {
        _scanProgress = p;               // campo unico letto da IPC-status e heartbeat
        _scanLastTick = DateTimeOffset.UtcNow;
    }

    private static string FormatResult(ScanResult r)
    {
        var t = r.Duration.TotalMinutes >= 1 ? $"{r.Duration.TotalMinutes:N0} min" : $"{r.Duration.TotalSeconds:N0} s";
        var s = $"{r.FilesScanned:N0} file analizzati in {t} · {r.ThreatsFound} minacce · {r.Quarantined} in quarantena";
        if (r.Cached > 0) s += $" · {r.Cached:N0} già verificati";
        if (r.Skipped > 0) s += $" · {r.Skipped:N0} saltati";
        return s;
    }

    private string StopScan()
    {
        lock (_lock)
        {
            // This only requests cancellation. The scan's finally block clears the state.
            if (!_scanning || _scanCts == null) return "Nessuna scansione in corso";
            _scanCts.Cancel();
            return "Interruzione richiesta…";
        }
    }

    // Aggiorna le firme su richiesta e, se il motore era fermo, prova subito a riavviarlo.
    private async Task<string> UpdateSignaturesAsync(CancellationToken ct)
    {
        if (!AgentConfig.Load().IsLicensed)
            return LicenseOffMessage; // la firma è parte della licenza: senza non si scarica nulla
        var ok = await _clamd.UpdateDatabaseAsync(ct);
        _clamError = _clamd.LastError;
        if (!ok) return "Aggiornamento firme fallito: " + (_clamError ?? "errore sconosciuto");
        _lastSigUpdate = DateTimeOffset.UtcNow;
        // A successful update also tries to bring a stopped engine up without waiting for
        // ClamdLoopAsync.
        if (!_clamReady)
        {
            _clamReady = await _clamd.EnsureRunningAsync(ct);
            _clamError = _clamd.LastError;
        }
        return "Aggiornamento firme completato (" + _clamd.ReadSignatureVersion() + ")";
    }

    private string ToggleRtp(bool enabled)
    {
        var cfg = AgentConfig.Load();
        cfg.RtpEnabled = enabled;
        cfg.Save();
        // The setting is saved even when unlicensed. ApplyLicense then starts real-time once a
        // licence becomes valid.
        if (enabled && !cfg.IsLicensed)
        {
            _realtime.Stop();
            return LicenseOffMessage;
        }
        if (enabled) _realtime.Start();
        else _realtime.Stop();
        return "Real-time " + (enabled ? "attivato" : "disattivato");
    }

    // -------- IPC (UI locale) --------

    private async Task<IpcResponse> HandleIpcAsync(IpcRequest req)
    {
        switch (req.Action)
        {
            case IpcActions.GetStatus:
                return new IpcResponse { Ok = true, Status = BuildStatus() };
            case IpcActions.Activate:
                return await ActivateAsync(req.Args?.GetValueOrDefault("key") ?? "");
            case IpcActions.ScanQuick:
            case IpcActions.ScanFull:
                // ScanRefusal lets the UI get an immediate refusal. The scan itself runs detached,
                // and its returned text never reaches this caller.
                if (ScanRefusal() is { } refusal)
                    return new IpcResponse { Ok = false, Message = refusal };
                // This scan gets CancellationToken.None, so daemon shutdown does not cancel it
                // through the linked token. StopScan, the watchdog or a licence loss still can.
                _ = Task.Run(() => RunScanAsync(req.Action == IpcActions.ScanQuick, CancellationToken.None, interactive: true));
                return new IpcResponse { Ok = true, Message = "Scansione avviata" };
            case IpcActions.ScanPath:
                // I percorsi arrivano separati da a capo: non da virgole, che sono un carattere
                // legittimo nei nomi dei file.
                if (ScanRefusal() is { } pathRefusal)
                    return new IpcResponse { Ok = false, Message = pathRefusal };
                var paths = (req.Args?.GetValueOrDefault("path") ?? "")
                    .Split('\n', StringSplitOptions.RemoveEmptyEntries);
                _ = Task.Run(() => RunScanPathAsync(paths, CancellationToken.None));
                return new IpcResponse { Ok = true, Message = "Scansione avviata" };
            case IpcActions.ToggleRtp:
                return new IpcResponse { Ok = true, Message = ToggleRtp(req.Args?.GetValueOrDefault("enabled") == "1"),
                    Status = BuildStatus() };
            case IpcActions.UpdateSigs:
                if (!AgentConfig.Load().IsLicensed)
                    return new IpcResponse { Ok = false, Message = LicenseOffMessage };
                // This path neither records _lastSigUpdate nor restarts the engine, and its
                // outcome is not reported back.
                _ = Task.Run(() => _clamd.UpdateDatabaseAsync(CancellationToken.None));
                return new IpcResponse { Ok = true, Message = "Aggiornamento firme avviato" };
            case IpcActions.StopScan:
                return new IpcResponse { Ok = true, Message = StopScan(), Status = BuildStatus() };
            case IpcActions.QuarantineList:
                return new IpcResponse { Ok = true, Quarantine = _quarantine.List() };
            case IpcActions.QuarantineRestore:
            {
                var r = _quarantine.Restore(req.Args?.GetValueOrDefault("id") ?? "");
                // Restoring from quarantine lowers the threat count by one, never below zero.
                if (r.Ok) lock (_lock) _threats = Math.Max(0, _threats - 1);
                return new IpcResponse { Ok = r.Ok, Message = r.Message, Quarantine = _quarantine.List() };
            }
            case IpcActions.QuarantineDelete:
                _quarantine.Delete(req.Args?.GetValueOrDefault("id") ?? "");
                return new IpcResponse { Ok = true, Message = "Eliminato definitivamente", Quarantine = _quarantine.List() };
            case IpcActions.WhitelistList:
                return new IpcResponse { Ok = true, Whitelist = _whitelist.All() };
            case IpcActions.WhitelistAdd:
                _whitelist.Add(req.Args?.GetValueOrDefault("path") ?? "");
                return new IpcResponse { Ok = true, Message = "Aggiunto alla whitelist", Whitelist = _whitelist.All() };
            case IpcActions.WhitelistRemove:
                _whitelist.Remove(req.Args?.GetValueOrDefault("path") ?? "");
                return new IpcResponse { Ok = true, Message = "Rimosso dalla whitelist", Whitelist = _whitelist.All() };
            case IpcActions.UpdateSettings:
            {
                var cfg = AgentConfig.Load();
                // Only keys present in the request change. Unparsable numbers are ignored, and for
                // flags "1" means true while anything else means false.
                var a = req.Args ?? new Dictionary<string, string>();
                if (a.TryGetValue("scheduled_scan_enabled", out var se)) cfg.ScheduledScanEnabled = se == "1";
                if (a.TryGetValue("scheduled_scan_hours", out var sh) && int.TryParse(sh, out var shv))
                    cfg.ScheduledScanIntervalHours = Math.Clamp(shv, 1, 720);
                // Any value other than "full" is stored as "quick".
                if (a.TryGetValue("scheduled_scan_kind", out var sk)) cfg.ScheduledScanKind = sk == "full" ? "full" : "quick";
                if (a.TryGetValue("quick_scan_enabled", out var qe)) cfg.QuickScanEnabled = qe == "1";
                if (a.TryGetValue("quick_scan_days", out var qd) && int.TryParse(qd, out var qdv)) cfg.QuickScanDays = Math.Clamp(qdv, 1, 90);
                if (a.TryGetValue("quick_scan_hour", out var qh) && int.TryParse(qh, out var qhv)) cfg.QuickScanHour = Math.Clamp(qhv, 0, 23);
                if (a.TryGetValue("full_scan_enabled", out var fe)) cfg.FullScanEnabled = fe == "1";
                if (a.TryGetValue("full_scan_days", out var fd) && int.TryParse(fd, out var fdv)) cfg.FullScanDays = Math.Clamp(fdv, 1, 90);
                if (a.TryGetValue("full_scan_hour", out var fh) && int.TryParse(fh, out var fhv)) cfg.FullScanHour = Math.Clamp(fhv, 0, 23);
                if (a.TryGetValue("incremental_scan", out var inc)) cfg.IncrementalScan = inc == "1";
                if (a.TryGetValue("auto_quarantine", out var aq)) cfg.AutoQuarantine = aq == "1";
                if (a.TryGetValue("signature_auto_update", out var su)) cfg.SignatureAutoUpdate = su == "1";
                if (a.TryGetValue("quarantine_retention_days", out var rd) && int.TryParse(rd, out var rdv)) cfg.QuarantineRetentionDays = Math.Clamp(rdv, 0, 3650);
                cfg.Save();
                return new IpcResponse { Ok = true, Message = "Impostazioni salvate", Status = BuildStatus() };
            }
            case IpcActions.DetectionsList:
                lock (_lock)
                    return new IpcResponse { Ok = true, Detections = _pending.Values
                        .OrderByDescending(d => d.Date).ToList() };
            case IpcActions.DetectionQuarantine:
            {
                var path = req.Args?.GetValueOrDefault("path") ?? "";
                DetectionItem? item;
                lock (_lock) _pending.TryGetValue(path, out item);
                if (item == null)
                    return new IpcResponse { Ok = false, Message = "Rilevamento non trovato" };
                try
                {
                    // If quarantining throws, the detection stays in the pending list.
                    _quarantine.Quarantine(path, item.Threat);
                    lock (_lock) { _pending.Remove(path); _threats++; }
                    return new IpcResponse { Ok = true, Message = "File messo in quarantena", Detections = PendingList() };
                }
                catch (Exception ex)
                {
                    return new IpcResponse { Ok = false, Message = "Quarantena non riuscita: " + ex.Message, Detections = PendingList() };
                }
            }
            case IpcActions.DetectionIgnore:
            {
                var path = req.Args?.GetValueOrDefault("path") ?? "";
                _whitelist.Add(path);
                lock (_lock) _pending.Remove(path);
                return new IpcResponse { Ok = true, Message = "Contrassegnato come sicuro e aggiunto alla whitelist",
                    Detections = PendingList() };
            }
            case IpcActions.EventsList:
                lock (_lock)
                    return new IpcResponse { Ok = true, Events = _recentEvents.AsEnumerable().Reverse()
                        .Take(80).ToList() };
            default:
                return new IpcResponse { Ok = false, Message = "Azione sconosciuta" };
        }
    }

    private async Task<IpcResponse> ActivateAsync(string key)
    {
        if (string.IsNullOrWhiteSpace(key))
            return new IpcResponse { Ok = false, Message = "Chiave licenza mancante" };
        var cfg = AgentConfig.Load();
        try
        {
            var panel = new PanelClient(cfg.PanelUrl, AgentVersion);
            var resp = await panel.ActivateAsync(new ActivationRequest
            {
                LicenseKey = key,
                Hostname = Environment.MachineName,
                MachineId = AgentConfig.ComputeMachineId(),
                OsVersion = Environment.OSVersion.VersionString,
                AvVersion = AgentVersion
            });
            if (resp is { Ok: true, Agent: { } a })
            {
                cfg.LicenseKey = key;
                cfg.Uuid = a.Uuid;
                cfg.SetSecret(a.Secret);
                // The machine id is recomputed here rather than taken from the response.
                cfg.MachineId = AgentConfig.ComputeMachineId();
                // With no licence in the response, the status defaults to "active".
                cfg.LicenseStatus = resp.License?.Status ?? "active";
                cfg.LicenseValidUntil = resp.License?.ValidUntil;
                cfg.Save();
                ApplyLicense(cfg); // attiva subito la protezione senza attendere il ciclo dello scheduler
                return new IpcResponse { Ok = true, Message = "Attivazione completata", Status = BuildStatus() };
            }
            // The panel's Message is preferred, then Error, then a generic refusal.
            return new IpcResponse { Ok = false, Message = resp?.Message ?? resp?.Error ?? "Attivazione rifiutata dal pannello" };
        }
        catch (Exception e)
        {
            return new IpcResponse { Ok = false, Message = "Errore di rete: " + e.Message };
        }
    }

    private AgentStatus BuildStatus()
    {
        var cfg = AgentConfig.Load();
        return new AgentStatus
        {
            RtpEnabled = cfg.RtpEnabled,
            ThreatsCount = Volatile.Read(ref _threats),
            QuarantineCount = _quarantine.Count(),
            LastScanAt = _lastScanAt,
            LicenseStatus = cfg.EffectiveLicenseStatus,
            LicenseValidUntil = cfg.LicenseValidUntil,
            Health = ComputeHealth(cfg),
            Scanning = _scanning,
            ScanFiles = _scanProgress.Scanned,
            ScanTotal = _scanProgress.Total,
            ScanThreats = _scanProgress.Threats,
            ScanPhase = _scanProgress.Phase,
            ScanCurrent = _scanProgress.Current,
            ScanElapsedSeconds = _scanning ? (int)(DateTimeOffset.UtcNow - _scanStarted).TotalSeconds : 0,
            ScanKind = _scanKind,
            ScanTarget = _scanTarget,
            LastScanResult = _lastScanResult,
            SigVersion = _clamd.ReadSignatureVersion(),
            ClamReady = _clamReady,
            ClamError = _clamError,
            ThreatSeq = _threatSeq,
            LastThreatMessage = _lastThreatMsg,
            ScheduledScanEnabled = cfg.ScheduledScanEnabled,
            ScheduledScanIntervalHours = cfg.ScheduledScanIntervalHours,
            ScheduledScanKind = cfg.ScheduledScanKind,
            QuickScanEnabled = cfg.QuickScanEnabled,
            QuickScanDays = cfg.QuickScanDays,
            QuickScanHour = cfg.QuickScanHour,
            FullScanEnabled = cfg.FullScanEnabled,
            FullScanDays = cfg.FullScanDays,
            FullScanHour = cfg.FullScanHour,
            LastQuickAt = LocalStamp(cfg.LastQuickUtc),
            LastFullAt = LocalStamp(cfg.LastFullUtc),
            IncrementalScan = cfg.IncrementalScan,
            AutoQuarantine = cfg.AutoQuarantine,
            SignatureAutoUpdate = cfg.SignatureAutoUpdate,
            QuarantineRetentionDays = cfg.QuarantineRetentionDays
        };
    }

    // -------- Eventi / telemetria --------

    private void OnRealtimeThreat(AgentEvent ev)
    {
        // Minaccia gestita dal monitor real-time: l'evento viene accodato per il pannello.
        _log.LogWarning("Real-time: {Msg}", ev.Message);
        lock (_lock)
        {
            _threats++;
            _pendingEvents.Add(ev);
            TrackRecent(new[] { ev });
        }
    }

    private void BufferEvents(IEnumerable<AgentEvent> events)
    {
        // The events are materialised once, so a lazy sequence is not enumerated twice.
        var list = events as IList<AgentEvent> ?? events.ToList();
        lock (_lock)
        {
            _pendingEvents.AddRange(list);
            TrackRecent(list);
        }
    }

    private void TrackRecent(IEnumerable<AgentEvent> events)
    {
        foreach (var e in events)
        {
            _recentEvents.Add(new EventItem { Type = e.Type, Severity = e.Severity, Message = e.Message, Path = e.Path, At = Now() });
            // Critical events raise _threatSeq. A status reader can compare the value to notice a
            // new alert.
            if (e.Severity == "critical") { _threatSeq++; _lastThreatMsg = e.Message; }
            // Ogni sospetto resta richiamabile: la UI lo interroga quando l'utente decide.
            if (e.Type == "threat_suspected" && !string.IsNullOrEmpty(e.Path))
                _pending[e.Path] = new DetectionItem { Path = e.Path, Threat = ExtractThreat(e.Message), Reason = ExtractReason(e.Message), Date = Now() };
        }
        // Only the newest 100 events are kept.
        if (_recentEvents.Count > 100) _recentEvents.RemoveRange(0, _recentEvents.Count - 100);
        // Un PC dove nessuno interviene altrimenti accumulerebbe l'elenco senza limite.
        if (_pending.Count > 500)
            foreach (var k in _pending.Keys.Take(_pending.Count - 500).ToList()) _pending.Remove(k);
    }

    // Il messaggio conserva il nome (e, se presente, la causa): lo si riporta fedelmente nella lista.
    internal static string ExtractThreat(string message)
    {
        var i = message.IndexOf(": ", StringComparison.Ordinal);
        if (i < 0) return message;
        var rest = message[(i + 2)..];
        // I nomi delle firme contengono punti (es. "Win.Test.Eicar"): la causa segue ". ".
        var dot = rest.IndexOf(". ", StringComparison.Ordinal);
        // Example: "X: Win.Test.Eicar. Non isolato" gives "Win.Test.Eicar". Without ": " the whole
        // message is returned, and a ". " at the very start is not treated as a separator.
        return (dot > 0 ? rest[..dot] : rest).Trim();
    }

    private static string ExtractReason(string message)
    {
        var i = message.IndexOf("Non isolato", StringComparison.Ordinal);
        // Returns everything from "Non isolato" to the end, or "" when absent.
        return i < 0 ? "" : message[i..].Trim();
    }

    private List<DetectionItem> PendingList()
    {
        lock (_lock) return _pending.Values.OrderByDescending(d => d.Date).ToList();
    }

    private List<AgentEvent> DrainEvents()
    {
        lock (_lock)
        {
            var list = new List<AgentEvent>(_pendingEvents);
            _pendingEvents.Clear();
            return list;
        }
    }

    private int ComputeHealth(AgentConfig cfg)
    {
        // Unlicensed always scores 0, whatever the other settings.
        if (!cfg.IsLicensed) return 0;
        int score = 100;
        if (!cfg.RtpEnabled) score -= 30;
        // Example: licensed, real-time off, 3 threats, status "active" gives 100-30-30=40. The
        // threat penalty caps at 50, so the lowest possible is 100-30-50-20=0.
        if (_threats > 0) score -= Math.Min(50, _threats * 10);
        if (cfg.EffectiveLicenseStatus != "active") score -= 20;
        return Math.Max(0, score);
    }

    /// <summary>
    /// Local time, unlike the UTC "o" stamps stored in the config.
    /// </summary>
    private static string Now() => DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

    /// <summary>
    /// Returns null when the stamp is missing or unparsable.
    /// </summary>
    private static string? LocalStamp(string? utc)
        => DateTimeOffset.TryParse(utc, out var d) ? d.ToLocalTime().ToString("dd/MM/yyyy HH:mm") : null;

    public override void Dispose()
    {
        _realtime.Dispose();
        _yara.Dispose();
        // Stopping the engine here keeps the clamd process from outliving the daemon.
        _clamd.Stop();
        base.Dispose();
    }
}
