using System.IO;
using System.Net.Sockets;
using System.Text;

namespace IxveLor.Core.Scanning;

/// <summary>
/// Client del motore ClamAV (clamd) in ascolto su 127.0.0.1:3310 per la scansione dei file
/// contro il suo catalogo di firme. Il servizio è un acceleratore opzionale: se non
/// risponde, il chiamante ripiega sul motore locale.
/// Meccanismi di sicurezza:
///   - timeout massimi per ogni scambio: nessuna scansione può restare appesa;
///   - interruttore: dopo 3 errori consecutivi di connessione, o 40 timeout consecutivi,
///     si smette di parlare con clamd per 60 s.
/// Interruttore e contatori sono static perché sono stato di processo: tutti i chiamanti
/// devono condividerli.
/// </summary>
public sealed class ClamScanner
{
    /// <summary>
    /// Limit for the TCP connect alone; it is linked to the whole exchange's token, so a shorter
    /// overall timeout still wins.
    /// </summary>
    public static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(10);
    /// <summary>
    /// Default for a whole SCAN exchange; a caller can pass its own value to ScanFileAsync.
    /// </summary>
    public static readonly TimeSpan ScanTimeout = TimeSpan.FromSeconds(90);
    private static readonly TimeSpan PingTimeout = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan BreakerCooldown = TimeSpan.FromMinutes(1);
    /// <summary>
    /// Three consecutive connection failures open the breaker; any successful exchange resets the
    /// count.
    /// </summary>
    private const int FailuresBeforeBreak = 3;
    // Timeout consecutivi di clamd prima di aprire l'interruttore: ogni scambio riuscito
    // azzera il contatore, quindi scatta solo quando clamd smette davvero di rispondere.
    private const int TimeoutsBeforeBreak = 40;
    private static int _consecutiveFailures;
    private static int _consecutiveTimeouts;
    // DateTime.Ticks della riapertura: letto senza lock, quindi con Interlocked per
    // un accesso atomico anche a 32 bit.
    private static long _breakerUntilTicks;
    private readonly string _host;
    private readonly int _port;
    /// <summary>
    /// Defaults match the loopback endpoint named in the class summary; nothing here validates host
    /// or port.
    /// </summary>
    public ClamScanner(string host = "127.0.0.1", int port = 3310)
    {
        _host = host;
        _port = port;
    }

    public async Task<bool> PingAsync(CancellationToken ct = default)
    {
        try
        {
            // Il PING non passa dall'interruttore: è il modo per INTERROGARLO.
            bool ok = (await SendCommandAsync("PING", PingTimeout, ct)).Trim() == "PONG";
            // A successful PING closes the breaker at once, without waiting for the cooldown to
            // run out.
            if (ok) ResetBreaker();
            return ok;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Clears both counters and the reopen time together, so one success wipes all accumulated
    /// trouble.
    /// </summary>
    private static void ResetBreaker()
    {
        Interlocked.Exchange(ref _consecutiveFailures, 0);
        Interlocked.Exchange(ref _consecutiveTimeouts, 0);
        Interlocked.Exchange(ref _breakerUntilTicks, 0);
    }

    private static void OpenBreaker()
    {
        // The cooldown starts again from now on every further failure past the threshold, so
        // repeated failures keep extending it.
        Interlocked.Exchange(ref _breakerUntilTicks, DateTime.UtcNow.Add(BreakerCooldown).Ticks);
    }

    private static void RecordFailure()
    {
        if (Interlocked.Increment(ref _consecutiveFailures) >= FailuresBeforeBreak)
            OpenBreaker();
    }

    private static void RecordTimeout()
    {
        if (Interlocked.Increment(ref _consecutiveTimeouts) >= TimeoutsBeforeBreak)
            OpenBreaker();
    }

    /// <summary>true finché l'interruttore è aperto: nel frattempo clamd non viene contattato.</summary>
    public static bool CircuitOpen =>
        DateTime.UtcNow.Ticks < Interlocked.Read(ref _breakerUntilTicks);

    /// <summary>Scansiona un singolo file. Ritorna il nome della minaccia, o null se pulito.</summary>
    /// <exception cref="IOException">clamd non raggiungibile, interruttore aperto o errore di clamd
    /// sul file: il chiamante ripiega sul motore locale.</exception>
    public async Task<string?> ScanFileAsync(
        string path, CancellationToken ct = default, TimeSpan? timeout = null)
    {
        if (CircuitOpen)
            // Nessun tentativo di contatto: il ripiego sul motore locale
            // scatta subito, senza marcare nuovi successi o fallimenti.
            throw new IOException("clamd non raggiungibile (interruttore aperto)");
        string response;
        try
        {
            // The path travels unquoted after "SCAN " on one line; a path that contains a newline
            // would split the command.
            response = await SendCommandAsync("SCAN " + path, timeout ?? ScanTimeout, ct);
        }
        catch (ClamUnavailableException)
        {
            RecordFailure();
            throw;
        }
        catch (TimeoutException)
        {
            // I timeout hanno un contatore proprio, con una soglia più alta.
            RecordTimeout();
            throw;
        }
        var clean = response.TrimEnd('\n', '\r', ' ', '\0');
        // Una risposta d'errore per il file (accesso negato, limiti) non è un verdetto: il
        // chiamante ripiega sul motore locale, e l'interruttore resta com'è.
        if (clean.EndsWith("ERROR", StringComparison.Ordinal))
            throw new IOException("clamd non ha analizzato il file: " + clean);
        // Only a completed exchange with a verdict reaches here, so it counts as a success for the
        // breaker.
        ResetBreaker();
        // Any other reply not ending in FOUND is reported as clean (null).
        if (!clean.EndsWith("FOUND", StringComparison.Ordinal)) return null;
        // "path: NomeVirus FOUND" → "NomeVirus"
        var body = clean[..^"FOUND".Length].TrimEnd();
        // LastIndexOf handles paths that contain colons, such as "C:\a.exe: Eicar FOUND", which
        // yields "Eicar".
        var colon = body.LastIndexOf(':');
        var name = (colon >= 0 ? body[(colon + 1)..] : body).Trim();
        // A bare "FOUND" with no name still counts as a threat, labelled "Unknown".
        return name.Length == 0 ? "Unknown" : name;
    }

    private async Task<string> SendCommandAsync(string command, TimeSpan timeout, CancellationToken ct)
    {
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct);
        linked.CancelAfter(timeout);
        var linkedToken = linked.Token;

        using var client = new TcpClient();
        try
        {
            // La connessione ha un limite proprio, più stretto di quello dell'intero scambio.
            using var connectCts = CancellationTokenSource.CreateLinkedTokenSource(linkedToken);
            connectCts.CancelAfter(ConnectTimeout);
            await client.ConnectAsync(_host, _port, connectCts.Token);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            throw new ClamUnavailableException("clamd non raggiungibile: timeout di connessione");
        }
        catch (SocketException ex)
        {
            throw new ClamUnavailableException($"clamd non raggiungibile: {ex.SocketErrorCode}");
        }

        await using var stream = client.GetStream();
        try
        {
            // The "n" prefix selects clamd's newline-terminated command form, and the reply is
            // read until clamd closes the socket.
            var payload = Encoding.ASCII.GetBytes($"n{command}\n");
            await stream.WriteAsync(payload, linkedToken);

            using var reader = new StreamReader(stream, Encoding.ASCII);
            return await reader.ReadToEndAsync(linkedToken);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            throw new TimeoutException($"clamd non ha risposto entro {timeout.TotalSeconds:N0}s ({command})");
        }
    }
}

/// <summary>clamd non raggiungibile.</summary>
public sealed class ClamUnavailableException(string message) : IOException(message);
