using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using IxveLor.Core.Ipc;

namespace IxveLor.App
{
    /// <summary>
    /// Finestra principale: l'unico accesso dell'utente al daemon. Ogni azione passa per la
    /// pipe IPC e la risposta del servizio compare sulla riga di stato in basso.
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Every status change and user action goes through this client; the window never reaches
        /// the service any other way.
        /// </summary>
        private readonly IpcClient _ipc = new();
        /// <summary>
        /// Status is polled every 3 seconds, so the service's changes show up here without the user
        /// doing anything.
        /// </summary>
        private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(3) };
        /// <summary>
        /// The settings boxes are filled from the status only once, so later polls don't overwrite
        /// what the user is typing; only a save reloads them.
        /// </summary>
        private bool _settingsFilled;

        public MainWindow()
        {
            InitializeComponent();
            // DispatcherTimer raises Tick on the UI thread, so the refresh can set controls
            // directly.
            _timer.Tick += async (_, _) => await RefreshStatusAsync();
            _timer.Start();
            // Refreshes as soon as the window is shown instead of waiting up to 3 seconds for the
            // first tick.
            Loaded += async (_, _) => await RefreshStatusAsync();
        }

        /// <summary>Richiesta da Esplora risorse (o da un secondo avvio): porta avanti la finestra
        /// e, se ci sono percorsi (uno per riga), li fa scansionare.</summary>
        public async void ExternalRequest(string path)
        {
            // Activate does not bring a minimized window back, so it is restored first.
            if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
            Activate();
            // A blank request only brings the window forward; no scan is sent.
            if (string.IsNullOrWhiteSpace(path)) return;
            await SendAsync(IpcActions.ScanPath, ("path", path));
        }

        /// <summary>
        /// Builds the request from key/value pairs, where a repeated key keeps its last value. The
        /// reply always passes through Show, so every action reports on the message line.
        /// </summary>
        private async Task<IpcResponse?> SendAsync(string action, params (string Key, string Value)[] args)
        {
            var request = new IpcRequest { Action = action, Args = new Dictionary<string, string>() };
            foreach (var (k, v) in args) request.Args[k] = v;
            return Show(await _ipc.SendAsync(request));
        }

        /// <summary>Mostra il messaggio della risposta; null vuol dire che il servizio non ha risposto.</summary>
        private IpcResponse? Show(IpcResponse? r)
        {
            // If a reply has no message, the previous text stays on the message line.
            if (r == null) MessageText.Text = "Il servizio IxveLor non risponde: verifica che sia avviato.";
            else if (!string.IsNullOrEmpty(r.Message)) MessageText.Text = r.Message;
            // A status attached to the reply updates the status text at once, without waiting for
            // the next poll.
            if (r?.Status != null) ShowStatus(r.Status);
            return r;
        }

        private async Task RefreshStatusAsync()
        {
            var r = await _ipc.GetStatusAsync();
            // A failed poll changes only the status text and leaves the message line as it is.
            if (r?.Status == null) { StatusText.Text = "Servizio non raggiungibile"; return; }
            ShowStatus(r.Status);
        }

        private void ShowStatus(AgentStatus s)
        {
            var lines = new List<string>
            {
                $"Licenza: {s.LicenseStatus}" + (s.LicenseValidUntil == null ? "" : $" (scade il {s.LicenseValidUntil})"),
                $"Protezione real-time: {(s.RtpEnabled ? "attiva" : "disattivata")} · Salute: {s.Health}/100",
                $"Minacce: {s.ThreatsCount} · In quarantena: {s.QuarantineCount}",
                $"Ultima scansione: {s.LastScanAt ?? "mai"}" + (s.LastScanResult == null ? "" : $" · {s.LastScanResult}"),
                $"Firme: {s.SigVersion ?? "assenti"} · Motore: " + (s.ClamReady ? "pronto" : "non pronto" + (s.ClamError == null ? "" : $" ({s.ClamError})")),
            };
            // The progress line is added only while a scan is running.
            if (s.Scanning)
                lines.Add($"Scansione {s.ScanKind} in corso{(s.ScanTarget == null ? "" : " su " + s.ScanTarget)}: {s.ScanPhase}, "
                          + $"{s.ScanFiles}/{s.ScanTotal} file, {s.ScanThreats} minacce, {s.ScanElapsedSeconds} s · {s.ScanCurrent}");
            StatusText.Text = string.Join(Environment.NewLine, lines);
            // The first status that arrives fills the settings boxes.
            if (!_settingsFilled) FillSettings(s);
        }

        private void FillSettings(AgentStatus s)
        {
            _settingsFilled = true;
            ScheduledEnabledBox.IsChecked = s.ScheduledScanEnabled;
            ScheduledHoursBox.Text = s.ScheduledScanIntervalHours.ToString();
            // Any kind other than "full", including null, is shown as quick.
            ScheduledKindBox.SelectedValue = s.ScheduledScanKind == "full" ? "full" : "quick";
            QuickEnabledBox.IsChecked = s.QuickScanEnabled;
            QuickDaysBox.Text = s.QuickScanDays.ToString();
            QuickHourBox.Text = s.QuickScanHour.ToString();
            FullEnabledBox.IsChecked = s.FullScanEnabled;
            FullDaysBox.Text = s.FullScanDays.ToString();
            FullHourBox.Text = s.FullScanHour.ToString();
            IncrementalBox.IsChecked = s.IncrementalScan;
            AutoQuarantineBox.IsChecked = s.AutoQuarantine;
            SigAutoUpdateBox.IsChecked = s.SignatureAutoUpdate;
            RetentionBox.Text = s.QuarantineRetentionDays.ToString();
        }

        /// <summary>
        /// An unchecked box, or one in the null (indeterminate) state, is sent as "0".
        /// </summary>
        private static string Flag(bool? value) => value == true ? "1" : "0";

        private async void OnActivate(object sender, RoutedEventArgs e) =>
            await SendAsync(IpcActions.Activate, ("key", LicenseKeyBox.Text.Trim()));

        private async void OnQuickScan(object sender, RoutedEventArgs e) => Show(await _ipc.ScanAsync(full: false));

        private async void OnFullScan(object sender, RoutedEventArgs e) => Show(await _ipc.ScanAsync(full: true));

        private async void OnStopScan(object sender, RoutedEventArgs e) => await SendAsync(IpcActions.StopScan);

        private async void OnUpdateSignatures(object sender, RoutedEventArgs e) => await SendAsync(IpcActions.UpdateSigs);

        private async void OnRtpOn(object sender, RoutedEventArgs e) => await SendAsync(IpcActions.ToggleRtp, ("enabled", "1"));

        private async void OnRtpOff(object sender, RoutedEventArgs e) => await SendAsync(IpcActions.ToggleRtp, ("enabled", "0"));

        private async void OnQuarantineList(object sender, RoutedEventArgs e)
        {
            // The list is replaced only when the reply carries one; otherwise the view keeps what
            // it had.
            if (await SendAsync(IpcActions.QuarantineList) is { Quarantine: { } q }) QuarantineView.ItemsSource = q;
        }

        private async void OnQuarantineRestore(object sender, RoutedEventArgs e) =>
            await QuarantineActionAsync(IpcActions.QuarantineRestore);

        private async void OnQuarantineDelete(object sender, RoutedEventArgs e) =>
            await QuarantineActionAsync(IpcActions.QuarantineDelete);

        private async Task QuarantineActionAsync(string action)
        {
            // Quarantine actions need a selected item and identify it by its Id.
            if (QuarantineView.SelectedItem is not QuarantineItem item) { MessageText.Text = "Seleziona un elemento della quarantena"; return; }
            if (await SendAsync(action, ("id", item.Id)) is { Quarantine: { } q }) QuarantineView.ItemsSource = q;
        }

        private async void OnDetectionsList(object sender, RoutedEventArgs e)
        {
            if (await SendAsync(IpcActions.DetectionsList) is { Detections: { } d }) DetectionsView.ItemsSource = d;
        }

        private async void OnDetectionQuarantine(object sender, RoutedEventArgs e) =>
            await DetectionActionAsync(IpcActions.DetectionQuarantine);

        private async void OnDetectionIgnore(object sender, RoutedEventArgs e) =>
            await DetectionActionAsync(IpcActions.DetectionIgnore);

        private async Task DetectionActionAsync(string action)
        {
            if (DetectionsView.SelectedItem is not DetectionItem item) { MessageText.Text = "Seleziona un rilevamento"; return; }
            // Detection actions identify the item by its path, not by an id.
            if (await SendAsync(action, ("path", item.Path)) is { Detections: { } d }) DetectionsView.ItemsSource = d;
        }

        private async void OnWhitelistList(object sender, RoutedEventArgs e)
        {
            if (await SendAsync(IpcActions.WhitelistList) is { Whitelist: { } w }) WhitelistView.ItemsSource = w;
        }

        private async void OnWhitelistAdd(object sender, RoutedEventArgs e)
        {
            // The text is sent trimmed, even when empty; what an empty path means is up to the
            // service.
            if (await SendAsync(IpcActions.WhitelistAdd, ("path", WhitelistPathBox.Text.Trim())) is { Whitelist: { } w })
                WhitelistView.ItemsSource = w;
        }

        private async void OnWhitelistRemove(object sender, RoutedEventArgs e)
        {
            if (WhitelistView.SelectedItem is not string path) { MessageText.Text = "Seleziona un percorso della whitelist"; return; }
            if (await SendAsync(IpcActions.WhitelistRemove, ("path", path)) is { Whitelist: { } w }) WhitelistView.ItemsSource = w;
        }

        private async void OnEventsList(object sender, RoutedEventArgs e)
        {
            if (await SendAsync(IpcActions.EventsList) is { Events: { } ev }) EventsView.ItemsSource = ev;
        }

        private async void OnSaveSettings(object sender, RoutedEventArgs e)
        {
            // Numbers are sent as the raw trimmed text of the boxes; no checks are made here.
            var r = await SendAsync(IpcActions.UpdateSettings,
                ("scheduled_scan_enabled", Flag(ScheduledEnabledBox.IsChecked)),
                ("scheduled_scan_hours", ScheduledHoursBox.Text.Trim()),
                ("scheduled_scan_kind", ScheduledKindBox.SelectedValue as string ?? "quick"),
                ("quick_scan_enabled", Flag(QuickEnabledBox.IsChecked)),
                ("quick_scan_days", QuickDaysBox.Text.Trim()),
                ("quick_scan_hour", QuickHourBox.Text.Trim()),
                ("full_scan_enabled", Flag(FullEnabledBox.IsChecked)),
                ("full_scan_days", FullDaysBox.Text.Trim()),
                ("full_scan_hour", FullHourBox.Text.Trim()),
                ("incremental_scan", Flag(IncrementalBox.IsChecked)),
                ("auto_quarantine", Flag(AutoQuarantineBox.IsChecked)),
                ("signature_auto_update", Flag(SigAutoUpdateBox.IsChecked)),
                ("quarantine_retention_days", RetentionBox.Text.Trim()));
            // I valori fuori intervallo vengono corretti dal servizio: si mostrano quelli salvati.
            if (r?.Status != null) FillSettings(r.Status);
        }
    }
}
