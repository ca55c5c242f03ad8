/*
 * Integration tests that start a real Worker in process and reach it only over IPC, the same way
 * the window does. They check the replies of an agent that has no licence. DaemonFixture saves the
 * panel URL into the agent config, starts the worker, then polls the status call until the daemon
 * answers. Through IClassFixture, every test in DaemonTests shares that one worker. Tests that
 * change persisted state (whitelist, settings, quarantine) read the result back through the same
 * IPC calls.
 */
using System.Reflection;
using IxveLor.Core;
using IxveLor.Core.Ipc;
using IxveLor.Core.Scanning;
using IxveLor.Service;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace IxveLor.Tests;

/// <summary>Il daemon avviato come lo avvia l'host, raggiunto via IPC come lo raggiunge la finestra.</summary>
public sealed class DaemonFixture : IAsyncLifetime
{
    public Worker Worker { get; } = new(NullLogger<Worker>.Instance);
    public IpcClient Ipc { get; } = new(10000);

    public async Task InitializeAsync()
    {
        var cfg = AgentConfig.Load();
        // When PANEL_URL is unset, this is the same default address the local licence panel
        // listens on, and that panel refuses every activation.
        cfg.PanelUrl = Environment.GetEnvironmentVariable("PANEL_URL") ?? "http://127.0.0.1:5180";
        // Saved before the worker starts, so the config on disk already holds this URL.
        cfg.Save();
        await Worker.StartAsync(CancellationToken.None);
        // Polls up to 50 times, 200 ms apart (about 10 s), for a status reply. If none ever comes,
        // the loop simply ends and the tests fail on their null replies.
        for (var i = 0; i < 50 && await Ipc.GetStatusAsync() == null; i++) await Task.Delay(200);
    }

    public async Task DisposeAsync()
    {
        // Stopped before Dispose so the hosted service goes through its normal stop path.
        await Worker.StopAsync(CancellationToken.None);
        Worker.Dispose();
    }
}

public sealed class DaemonTests(DaemonFixture daemon) : IClassFixture<DaemonFixture>
{
    /// <summary>
    /// The daemon's exact reply to actions that need a licence. Tests compare it verbatim, so any
    /// change in the daemon's wording must be copied here.
    /// </summary>
    private const string LicenseOff = "Licenza scaduta: la protezione è spenta. Rinnova per riattivarla.";

    /// <summary>
    /// Builds an IpcRequest from key/value tuples; a repeated key would make ToDictionary throw.
    /// </summary>
    private Task<IpcResponse?> Send(string action, params (string Key, string Value)[] args) =>
        daemon.Ipc.SendAsync(new IpcRequest { Action = action, Args = args.ToDictionary(a => a.Key, a => a.Value) });

    [Fact]
    public async Task GetStatus_AnswersUnlicensedWithNoHealth()
    {
        var r = await daemon.Ipc.GetStatusAsync();
        Assert.True(r!.Ok);
        // Accepts either value because the test only asserts that there is no licence, not how the
        // agent got there.
        Assert.Contains(r.Status!.LicenseStatus, new[] { "unknown", "expired" });
        Assert.Equal(0, r.Status.Health);
    }

    [Fact]
    public async Task ScanQuick_IsRefusedWhileUnlicensed()
    {
        var r = await daemon.Ipc.ScanAsync(full: false);
        Assert.False(r!.Ok);
        Assert.Equal(LicenseOff, r.Message);
    }

    [Fact]
    public async Task UnknownAction_IsRefused()
    {
        var r = await Send("format_disk");
        Assert.False(r!.Ok);
        Assert.Equal("Azione sconosciuta", r.Message);
    }

    [Fact]
    public async Task Whitelist_AddListRemove_AndBlankPathAddsNothing()
    {
        var path = Path.Combine(Path.GetTempPath(), "ixvelor-wl-" + Guid.NewGuid().ToString("N"));
        // A unique temp path keeps this entry apart from any other entry; the path does not need
        // to exist.
        var added = await Send(IpcActions.WhitelistAdd, ("path", path));
        Assert.Contains(path, added!.Whitelist!);

        // The reply to a blank add still carries the list, and that list must not gain an empty
        // entry.
        var blank = await Send(IpcActions.WhitelistAdd, ("path", ""));
        Assert.DoesNotContain("", blank!.Whitelist!);
        Assert.Contains(path, (await Send(IpcActions.WhitelistList))!.Whitelist!);

        // Removal is requested in upper case to check that matching ignores case.
        var removed = await Send(IpcActions.WhitelistRemove, ("path", path.ToUpperInvariant()));
        Assert.DoesNotContain(path, removed!.Whitelist!);
    }

    [Fact]
    public async Task UpdateSettings_StoresValuesAndClampsOutOfRange()
    {
        // 45 is in range and is kept. The hour 99 is out of range and comes back clamped to 23,
        // the highest hour.
        var r = await Send(IpcActions.UpdateSettings, ("quarantine_retention_days", "45"), ("quick_scan_hour", "99"));
        Assert.True(r!.Ok);
        Assert.Equal(45, r.Status!.QuarantineRetentionDays);
        Assert.Equal(23, r.Status.QuickScanHour);
        // Reloading from disk shows the value was saved, not only held in memory.
        Assert.Equal(45, AgentConfig.Load().QuarantineRetentionDays);
    }

    [Fact]
    public async Task Quarantine_ListRestoreDelete()
    {
        var dir = TestFiles.NewFolder();
        var file = TestFiles.WriteClean(dir, "sospetto.exe");
        var bytes = File.ReadAllBytes(file);
        // Quarantined through a separate QuarantineManager, not over IPC, so the daemon must list
        // entries written by another instance.
        var id = new QuarantineManager().Quarantine(file, "Test.Threat");
        Assert.False(File.Exists(file));

        var list = await Send(IpcActions.QuarantineList);
        Assert.Contains(list!.Quarantine!, q => q.Id == id && q.Path == file && q.Threat == "Test.Threat");

        var restored = await Send(IpcActions.QuarantineRestore, ("id", id));
        Assert.True(restored!.Ok);
        // Restore puts the original bytes back at the original path and drops the entry from the
        // list.
        Assert.Equal(bytes, File.ReadAllBytes(file));
        Assert.DoesNotContain(restored.Quarantine!, q => q.Id == id);

        // The file exists again after the restore, so it can be quarantined a second time under a
        // new id for the delete case.
        var again = new QuarantineManager().Quarantine(file, "Test.Threat");
        var deleted = await Send(IpcActions.QuarantineDelete, ("id", again));
        Assert.DoesNotContain(deleted!.Quarantine!, q => q.Id == again);
        // Delete drops the entry without putting the file back.
        Assert.False(File.Exists(file));
    }

    [Fact]
    public async Task Detections_UnknownPathIsNotFound_IgnoreWhitelistsThePath()
    {
        var path = Path.Combine(Path.GetTempPath(), "ixvelor-det-" + Guid.NewGuid().ToString("N"));
        // A path that no scan has reported has no detection to quarantine.
        var q = await Send(IpcActions.DetectionQuarantine, ("path", path));
        Assert.False(q!.Ok);
        Assert.Equal("Rilevamento non trovato", q.Message);

        // Ignore succeeds even for an unknown detection and whitelists the path. The test removes
        // the path afterwards to keep the whitelist as it was.
        var ignored = await Send(IpcActions.DetectionIgnore, ("path", path));
        Assert.True(ignored!.Ok);
        Assert.Contains(path, (await Send(IpcActions.WhitelistList))!.Whitelist!);
        await Send(IpcActions.WhitelistRemove, ("path", path));
    }

    [Fact]
    public async Task StopScan_WithNoScanRunning()
    {
        var r = await Send(IpcActions.StopScan);
        Assert.Equal("Nessuna scansione in corso", r!.Message);
    }

    [Fact]
    public async Task ToggleRtp_WhileUnlicensedAnswersLicenceAndLeavesMonitorOff()
    {
        var r = await Send(IpcActions.ToggleRtp, ("enabled", "1"));
        Assert.Equal(LicenseOff, r!.Message);
        // Read through reflection from Worker's private _realtime field, because the monitor is
        // not exposed.
        var monitor = (RealtimeMonitor)typeof(Worker)
            .GetField("_realtime", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(daemon.Worker)!;
        Assert.False(monitor.Enabled);
    }

    [Fact]
    public async Task Activate_MissingKey_AndPanelRefusalLeavesAgentUnactivated()
    {
        // A key that is only whitespace is refused with its own message.
        var empty = await Send(IpcActions.Activate, ("key", " "));
        Assert.Equal("Chiave licenza mancante", empty!.Message);

        // The configured panel refuses every key, so activation must leave no Uuid and no licence
        // in the saved config.
        var refused = await Send(IpcActions.Activate, ("key", "AAAA-BBBB-CCCC"));
        Assert.False(refused!.Ok);
        Assert.Contains("Chiave licenza non valida", refused.Message);
        Assert.Null(AgentConfig.Load().Uuid);
        Assert.False(AgentConfig.Load().IsLicensed);
    }
}
