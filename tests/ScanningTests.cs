/*
 * Integration tests for scanning against a live clamd and the YARA rules copied beside the test
 * binaries. ClamdFixture updates the signature database and starts clamd; if either step fails,
 * the whole class fails with ClamdManager.LastError. Each test builds a fresh ScanEngine from the
 * shared ClamScanner and YaraScanner, with a new quarantine, whitelist and cache. Tests that break
 * the engine on purpose (a closed port, a stopped clamd, a moved database) restore it before they
 * end, so later tests find clamd answering.
 */
using System.Net;
using System.Net.Sockets;
using IxveLor.Core.Scanning;
using IxveLor.Service;
using Xunit;

namespace IxveLor.Tests;

/// <summary>clamd avviato da ClamdManager sulle firme che freshclam prende dalla fonte di prova.</summary>
public sealed class ClamdFixture : IAsyncLifetime
{
    public ClamdManager Clamd { get; } = new();
    public ClamScanner Clam { get; } = new();
    /// <summary>
    /// If the rules folder under the output directory holds no .yar/.yara files, this scanner
    /// matches nothing.
    /// </summary>
    public YaraScanner Yara { get; } = new(Path.Combine(AppContext.BaseDirectory, "rules"));

    public async Task InitializeAsync()
    {
        // The database must be in place before clamd starts; LastError becomes the assertion
        // message.
        Assert.True(await Clamd.UpdateDatabaseAsync(CancellationToken.None), Clamd.LastError);
        Assert.True(await Clamd.EnsureRunningAsync(CancellationToken.None), Clamd.LastError);
    }

    public Task DisposeAsync()
    {
        Clamd.Stop();
        Yara.Dispose();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Every call creates a new ScanCache, so cache state is shared only by scans that reuse the
    /// same engine.
    /// </summary>
    public ScanEngine Engine(WhitelistManager? whitelist = null, ClamScanner? clam = null) =>
        new(clam ?? Clam, Yara, new QuarantineManager(), whitelist ?? new WhitelistManager(), new ScanCache());
}

public sealed class ScanningTests(ClamdFixture fx) : IClassFixture<ClamdFixture>
{
    /// <summary>
    /// The signature name that clamd reports for the test file with the database these tests
    /// download.
    /// </summary>
    private const string StubThreat = "Eicar.Test.Stub.UNOFFICIAL";
    private static readonly string Db = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "BrideMex", "Shield", "clamav", "db");

    [Fact]
    public async Task ScanPaths_FindsAndQuarantinesTheTestFile()
    {
        // Pinging first closes the breaker again if an earlier test left it open.
        await fx.Clam.PingAsync();
        var dir = TestFiles.NewFolder();
        var eicar = TestFiles.WriteEicar(dir);
        TestFiles.WriteClean(dir);

        var r = await fx.Engine().ScanPathsAsync([dir], autoQuarantine: true, CancellationToken.None);

        // Two files handled and one threat found and quarantined, while clamd stayed reachable.
        Assert.Equal((2, 1, 1, false), (r.FilesScanned, r.ThreatsFound, r.Quarantined, r.EngineLost));
        Assert.False(File.Exists(eicar));
        // The quarantine record keeps the original path and the signature name.
        Assert.Contains(new QuarantineManager().List(), q => q.Path == eicar && q.Threat == StubThreat);
        Assert.Equal(("threat_quarantined", "critical"), (r.Events[0].Type, r.Events[0].Severity));
    }

    [Fact]
    public async Task ScanPaths_WithoutAutoQuarantine_ReportsASuspectTheDaemonCanParse()
    {
        await fx.Clam.PingAsync();
        var dir = TestFiles.NewFolder();
        var eicar = TestFiles.WriteEicar(dir);

        var r = await fx.Engine().ScanPathsAsync([dir], autoQuarantine: false, CancellationToken.None);

        Assert.True(File.Exists(eicar));
        var ev = Assert.Single(r.Events);
        Assert.Equal(("threat_suspected", eicar), (ev.Type, ev.Path));
        // The event message must carry the threat name in a form that Worker.ExtractThreat can
        // pull back out.
        Assert.Equal(StubThreat, Worker.ExtractThreat(ev.Message));
    }

    [Fact]
    public async Task IncrementalScan_CountsAnUnchangedCleanFileAsCached()
    {
        await fx.Clam.PingAsync();
        var dir = TestFiles.NewFolder();
        TestFiles.WriteClean(dir);
        var engine = fx.Engine();

        // Both runs use the same engine, so the second run sees the cache filled by the first. The
        // clean file still counts as scanned, and it also counts as cached.
        var first = await engine.ScanPathsAsync([dir], false, CancellationToken.None, incremental: true);
        var second = await engine.ScanPathsAsync([dir], false, CancellationToken.None, incremental: true);

        Assert.Equal((1, 0), (first.FilesScanned, first.Cached));
        Assert.Equal((1, 1), (second.FilesScanned, second.Cached));
    }

    [Fact]
    public async Task Whitelist_SkipsTheEntryAndWhatLiesUnderIt_NotItsNamesakeSibling()
    {
        await fx.Clam.PingAsync();
        var root = TestFiles.NewFolder();
        var covered = Path.Combine(root, "dir");
        var sibling = Path.Combine(root, "dir2");
        Directory.CreateDirectory(covered);
        Directory.CreateDirectory(sibling);
        TestFiles.WriteEicar(covered);
        TestFiles.WriteEicar(sibling);
        var whitelist = new WhitelistManager();
        // Added in upper case to show that matching ignores case. dir2 starts with "dir" but is
        // not covered, because IsWhitelisted needs a separator right after the entry.
        whitelist.Add(covered.ToUpperInvariant());
        try
        {
            var r = await fx.Engine(whitelist).ScanPathsAsync([root], false, CancellationToken.None);
            // Only the sibling folder's file is scanned, and it is the only one reported.
            Assert.Equal((1, 1), (r.FilesScanned, r.ThreatsFound));
            Assert.StartsWith(sibling, r.Events[0].Path);
        }
        finally { whitelist.Remove(covered.ToUpperInvariant()); }
    }

    [Fact]
    public async Task ClosedClamd_YaraDecides_ThenTheBreakerStopsTheScan()
    {
        // Binding port 0 and then stopping the listener leaves a loopback port with nothing
        // listening, so every clamd connection is refused.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var closedPort = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var engine = fx.Engine(clam: new ClamScanner("127.0.0.1", closedPort));
        var dir = TestFiles.NewFolder();
        var eicar = TestFiles.WriteEicar(dir);
        try
        {
            var single = await engine.ScanPathsAsync([eicar], false, CancellationToken.None);
            // With clamd unreachable, the YARA rule still names the file, and one failure is not
            // enough to mark the engine lost.
            Assert.Equal(("Eicar_Test_File", false), (Worker.ExtractThreat(single.Events[0].Message), single.EngineLost));

            for (var i = 0; i < 5; i++) TestFiles.WriteClean(dir, $"clean{i}.txt");
            // With parallelism 1 the files are scanned one at a time. Repeated clamd failures open
            // the breaker before all six files (the test file plus five clean ones) are handled,
            // so FilesScanned stays below 6.
            var r = await engine.ScanPathsAsync([dir], false, CancellationToken.None, parallelism: 1);
            Assert.True(r.EngineLost);
            Assert.True(r.FilesScanned < 6);
        }
        finally
        {
            Assert.True(await fx.Clam.PingAsync()); // richiude l'interruttore per gli altri test
        }
    }

    [Fact]
    public async Task ClamdErrorReply_IsNoCleanVerdict()
    {
        await fx.Clam.PingAsync();
        var missing = Path.Combine(TestFiles.NewFolder(), "sparito.exe");
        // clamd answers a missing file with an error, and the scanner must raise that as an
        // IOException rather than report the file as clean.
        await Assert.ThrowsAnyAsync<IOException>(() => fx.Clam.ScanFileAsync(missing));
    }

    [Fact]
    public async Task CancelledScan_Throws()
    {
        var dir = TestFiles.NewFolder();
        TestFiles.WriteClean(dir);
        using var cts = new CancellationTokenSource();
        // Cancelled before the call, so the scan must throw rather than return a result.
        cts.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(
            () => fx.Engine().ScanPathsAsync([dir], false, cts.Token));
    }

    [Fact]
    public async Task RealtimeMonitor_HandlesATestFileWrittenInAWatchedFolder()
    {
        await fx.Clam.PingAsync();
        var dir = TestFiles.NewFolder();
        using var monitor = new RealtimeMonitor(fx.Engine());
        var handled = new TaskCompletionSource<IxveLor.Core.AgentEvent>();
        monitor.ThreatHandled += ev => handled.TrySetResult(ev);
        // The folder is watched before the test file is written, so the write itself must trigger
        // ThreatHandled.
        monitor.Start([dir]);

        var eicar = TestFiles.WriteEicar(dir, "download.exe");

        // Waits at most 30 s, so a missed file system event fails the test instead of hanging it.
        var ev = await handled.Task.WaitAsync(TimeSpan.FromSeconds(30));
        Assert.Equal(eicar, ev.Path);
        Assert.Equal("critical", ev.Severity);
    }

    [Fact]
    public async Task Clamd_StopEndsIt_WithoutDatabaseItFailsWithClamdsWords_ThenStartsAgain()
    {
        // Once the fixture's clamd is stopped, nothing may answer a ping.
        fx.Clamd.Stop();
        Assert.False(await fx.Clam.PingAsync());

        var failing = new ClamdManager();
        // With the database moved aside, a new clamd must fail to start, and LastError must carry
        // clamd's own error text.
        Directory.Move(Db, Db + ".bak");
        try
        {
            Assert.False(await failing.EnsureRunningAsync(CancellationToken.None));
            Assert.Contains("error", failing.LastError, StringComparison.OrdinalIgnoreCase);
        }
        finally
        {
            // Anything created at the database path during the failed start is removed before the
            // original folder is moved back.
            if (Directory.Exists(Db)) Directory.Delete(Db, true);
            Directory.Move(Db + ".bak", Db);
        }

        // The fixture's clamd must start again and clear LastError, ready for the remaining tests.
        Assert.True(await fx.Clamd.EnsureRunningAsync(CancellationToken.None), fx.Clamd.LastError);
        Assert.Null(fx.Clamd.LastError);
    }

    [Fact]
    public void SignatureVersion_FromTheDailyHeader_ElseTheNewestDatabaseTime()
    {
        // When there is no daily.cld, the version is a 12-digit timestamp taken from the newest
        // database file.
        Assert.Matches(@"^\d{12}$", fx.Clamd.ReadSignatureVersion());
        var daily = Path.Combine(Db, "daily.cld");
        // A minimal daily.cld header padded to 512 characters. Its third colon-separated field,
        // 27789, is what ReadSignatureVersion must return.
        File.WriteAllText(daily, "ClamAV-VDB:14 Dec 2026 07-21 +0000:27789:2061000:90:X:X:cl:0".PadRight(512));
        try { Assert.Equal("27789", fx.Clamd.ReadSignatureVersion()); }
        finally { File.Delete(daily); }
    }
}
