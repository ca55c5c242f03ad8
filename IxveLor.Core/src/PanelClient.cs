using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace IxveLor.Core
{
    /// <summary>Client HTTP del pannello di gestione: attivazione, heartbeat e comandi remoti.</summary>
    public sealed class PanelClient
    {
        private readonly HttpClient _http;

        public PanelClient(string? panelUrl, string agentVersion)
        {
            if (string.IsNullOrWhiteSpace(panelUrl))
                throw new InvalidOperationException("Indirizzo del pannello (PanelUrl) non configurato");
            // The trailing slash is required. Without it, a base path ending in a segment such as
            // "/panel" would resolve "api/..." next to that segment instead of under it.
            _http = new HttpClient { BaseAddress = new Uri(panelUrl.TrimEnd('/') + "/"), Timeout = TimeSpan.FromSeconds(30) };
            // The agent version is added to the User-Agent header of every request.
            _http.DefaultRequestHeaders.UserAgent.ParseAdd("IxveLor-Agent/" + agentVersion);
        }

        /// <summary>Il rifiuto del pannello torna come suo corpo JSON, qualunque sia lo stato HTTP.</summary>
        public async Task<ActivationResponse?> ActivateAsync(ActivationRequest request)
        {
            // Network errors and the 30-second timeout surface as exceptions; only a body that is
            // not JSON becomes null.
            using var resp = await _http.PostAsJsonAsync("api/agent/activate", request);
            try
            {
                // A body of JSON "null" also returns null.
                return JsonSerializer.Deserialize<ActivationResponse>(await resp.Content.ReadAsStringAsync());
            }
            catch (JsonException)
            {
                return null;
            }
        }

        public async Task<HeartbeatResponse?> HeartbeatAsync(string? uuid, string? secret, HeartbeatRequest request, CancellationToken ct)
        {
            using var resp = await _http.SendAsync(Authorized(HttpMethod.Post, "api/agent/heartbeat", uuid, secret, request), ct);
            // Any non-success status returns null, so the caller cannot tell a rejection from a
            // server error.
            return resp.IsSuccessStatusCode ? await resp.Content.ReadFromJsonAsync<HeartbeatResponse>(ct) : null;
        }

        public async Task<List<AgentCommand>> PullCommandsAsync(string? uuid, string? secret, CancellationToken ct)
        {
            using var resp = await _http.SendAsync(Authorized(HttpMethod.Get, "api/agent/commands", uuid, secret, null), ct);
            // A refused request returns an empty list, the same as having no pending commands.
            if (!resp.IsSuccessStatusCode) return [];
            return await resp.Content.ReadFromJsonAsync<List<AgentCommand>>(ct) ?? [];
        }

        public async Task ReportCommandResultAsync(string? uuid, string? secret, long id, bool ok, string output, CancellationToken ct)
        {
            var body = new Dictionary<string, object> { ["ok"] = ok, ["output"] = output };
            // The response status is not examined; only transport errors reach the caller.
            using var resp = await _http.SendAsync(Authorized(HttpMethod.Post, $"api/agent/commands/{id}/result", uuid, secret, body), ct);
        }

        private static HttpRequestMessage Authorized(HttpMethod method, string path, string? uuid, string? secret, object? body)
        {
            var msg = new HttpRequestMessage(method, path);
            // The credentials are sent as headers on every call, never in the body.
            msg.Headers.Add("X-Agent-Uuid", uuid);
            msg.Headers.Add("X-Agent-Secret", secret);
            // The body is serialized by its runtime type, so a body passed as object keeps all of
            // its properties.
            if (body != null) msg.Content = JsonContent.Create(body, body.GetType());
            return msg;
        }
    }
}
