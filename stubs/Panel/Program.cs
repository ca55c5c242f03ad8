// Stand-in del pannello di gestione (il server che licenzia e comanda gli agent non è
// disponibile qui). È un server di licenze: rifiuta ogni attivazione con il suo corpo JSON
// e risponde 401 a ogni chiamata dell'agent (heartbeat, comandi, esiti).
var app = WebApplication.Create(args);
app.MapPost("/api/agent/activate", () => Results.Json(
    new { ok = false, message = "Chiave licenza non valida (pannello di prova: nessuna licenza viene concessa)" },
    statusCode: StatusCodes.Status403Forbidden));
app.Map("/api/agent/{**rest}", () => Results.StatusCode(StatusCodes.Status401Unauthorized));
app.Run(Environment.GetEnvironmentVariable("PANEL_URL") ?? "http://127.0.0.1:5180");
