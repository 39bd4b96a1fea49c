/*
 * Covers four booth services, using in-memory fakes for the token store and the network
 * interfaces. The carry-over coordinator offers a stopped event's pending uploads and failed
 * prints as groups that can be started or skipped. The LAN resolver picks an address, and the QR
 * builder escapes Wi-Fi and URL payloads. The stable-size gate waits for a file to stop growing,
 * and the per-event folder-copy list is persisted under the data paths.
 */
using System.Net;
using System.Net.NetworkInformation;
using Microsoft.Extensions.Logging.Abstractions;
using SysaVan.Booth.Models;
using SysaVan.Booth.Services;
using SysaVan.Booth.Services.Carryover;
using SysaVan.Booth.Services.Export;
using SysaVan.Booth.Services.FileWatcher;
using SysaVan.Booth.Services.LocalServer;
using SysaVan.Booth.Services.Network;
using SysaVan.Booth.Services.Network.Models;
using SysaVan.Booth.Services.Storage;

namespace SysaVan.Booth.UnitTests;

public class EventTests
{
    private sealed class Token : ITokenStore
    {
        /// <summary>
        /// Its company id, co, matches the one the session is started with and the one passed to
        /// ListCarryoverEvents.
        /// </summary>
        public DeviceTokenInfo? Current { get; } = new("dev", "co", "Booth", "t", DateTimeOffset.UnixEpoch);
        public Task<DeviceTokenInfo?> LoadAsync(CancellationToken ct = default) => Task.FromResult(Current);
        public Task SaveAsync(DeviceTokenInfo token, CancellationToken ct = default) => Task.CompletedTask;
        public Task ClearAsync(CancellationToken ct = default) => Task.CompletedTask;
    }

    private sealed class Nics(params NetworkInterfaceSnapshot[] all) : INetworkInterfaceEnumerator
    {
        /// <summary>
        /// Returns the same array the primary constructor captured, in its given order.
        /// </summary>
        public IReadOnlyList<NetworkInterfaceSnapshot> GetSnapshot() => all;
    }

    [Test]
    public void StoppedEventsLeftoversShowOnTheBoardAndEachGroupStartsOrSkips()
    {
        using var data = new TestData();
        var db = data.OpenDatabase();
        var sessions = new EventSessionRepository(db);
        var uploads = new UploadQueueRepository(db);
        var prints = new PrintQueueRepository(db);
        var now = DateTimeOffset.UtcNow;
        var folder = Path.Combine(data.Root, "photos");
        // Setup: one queued upload and one print that fails, then the session is stopped, leaving
        // both as carry-over.
        sessions.Start("ev1", folder, "run1", now, companyId: "co");
        uploads.TryEnqueue("ev1", "k1", Path.Combine(folder, "a.jpg"), 40_000, "image/jpeg", 10, 10, null, null, now);
        prints.Enqueue("ev1", "k1", 1, "standard", now);
        // The print is claimed first, so MarkFailed acts on a due item taken from the queue.
        prints.MarkFailed(prints.ClaimDue("ev1", 1, now).Single().Id, "printer_gone", now);
        sessions.MarkStopped(now);
        var carry = new CarryoverCoordinator(sessions, uploads, new ShareQueueRepository(db), prints,
            new Token(), TimeProvider.System, NullLogger<CarryoverCoordinator>.Instance);

        // interrupted is false; the media group then shows as running with one item pending.
        carry.ContinueMedia("ev1", interrupted: false);
        var groups = carry.GetCarryoverBoard().Single().Groups;
        // The board lists media before prints and reports pending, failed and running per group.
        Assert.That(groups.Select(g => (g.Group, g.Pending, g.Failed, g.IsRunning)), Is.EqualTo(new[]
        {
            (CarryoverGroup.Media, 1, 0, true),
            (CarryoverGroup.Prints, 0, 1, false),
        }));
        Assert.That(carry.GetItems("ev1", CarryoverGroup.Media).Single().FileName, Is.EqualTo("a.jpg"));

        // Print all: the failed print is queued again and the print queue drains for the event.
        carry.StartGroup("ev1", CarryoverGroup.Prints);
        // Starting the print group requeues the failed print as active and lists the event for
        // print carry-over.
        Assert.That(prints.CountActive("ev1"), Is.EqualTo(1));
        Assert.That(sessions.ListCarryoverEvents(CarryoverKind.Print, "co"), Is.EqualTo(new[] { "ev1" }));

        // Skip all: the upload is let go and stops draining; the prints stay on the board.
        carry.SkipGroup("ev1", CarryoverGroup.Media);
        // Skipping media removes the event from upload carry-over but leaves the print group on
        // the board.
        Assert.That(sessions.ListCarryoverEvents(CarryoverKind.Upload, "co"), Is.Empty);
        Assert.That(carry.GetCarryoverBoard().Single().Groups.Single().Group, Is.EqualTo(CarryoverGroup.Prints));

        // The last group skipped dismisses the event's carry-over.
        carry.SkipGroup("ev1", CarryoverGroup.Prints);
        Assert.That(carry.GetCarryoverBoard(), Is.Empty);
        // Once no group is left, the event's carry-over state reads dismissed and the board is
        // empty.
        Assert.That(sessions.GetCarryoverState("ev1"), Is.EqualTo("dismissed"));
    }

    [Test]
    public void PreferredLanAddressAndQrPayloads()
    {
        // Loopback, link-local 169.254, and interfaces that are down are all left out of the
        // result.
        var lan = new LanInterfaceResolver(new Nics(
            new(IPAddress.Loopback, NetworkInterfaceType.Loopback, OperationalStatus.Up, true),
            new(IPAddress.Parse("169.254.3.4"), NetworkInterfaceType.Ethernet, OperationalStatus.Up, false),
            new(IPAddress.Parse("10.0.0.9"), NetworkInterfaceType.Ethernet, OperationalStatus.Down, false, true),
            new(IPAddress.Parse("192.168.8.20"), NetworkInterfaceType.Wireless80211, OperationalStatus.Up, false),
            new(IPAddress.Parse("192.168.1.5"), NetworkInterfaceType.Wireless80211, OperationalStatus.Up, false, true)));

        Assert.That(lan.GetLanInterfaces().Select(a => a.ToString()), Is.EqualTo(new[] { "192.168.1.5", "192.168.8.20" }));
        // The preferred address is the first of the resolved LAN addresses.
        var preferred = new NetworkAddressProvider(lan).GetPreferredLanAddress();
        Assert.That(preferred, Is.EqualTo(IPAddress.Parse("192.168.1.5")));

        var qr = new QrCodeBuilder(NullLogger<QrCodeBuilder>.Instance);
        // The ; and : inside the SSID and password are backslash-escaped, Wpa2 is written as
        // T:WPA, and H:false marks the network as not hidden.
        Assert.That(qr.BuildWifiPayload(new WifiCredentials("Booth;1", WifiSecurity.Wpa2, "p:w")),
            Is.EqualTo(@"WIFI:T:WPA;S:Booth\;1;P:p\:w;H:false;;"));
        Assert.That(qr.BuildUrlPayload($"http://{preferred}:8080/"), Is.EqualTo("http://192.168.1.5:8080/"));
        // Only http-style URLs are accepted; an ftp scheme throws.
        Assert.Throws<ArgumentException>(() => qr.BuildUrlPayload("ftp://x/"));
    }

    [Test]
    public async Task StableSizeGateWaitsOutAGrowingFileAndGivesUpOnAGoneOne()
    {
        using var data = new TestData();
        Directory.CreateDirectory(data.Root);
        var path = Path.Combine(data.Root, "a.jpg");
        await File.WriteAllBytesAsync(path, new byte[100]);
        var gate = new StableSizeGate(NullLogger.Instance, TimeProvider.System,
            TimeSpan.FromMilliseconds(300), TimeSpan.FromSeconds(5), TimeSpan.FromMilliseconds(50));

        // Not awaited yet, so the file can grow while the gate is waiting.
        var waiting = gate.WaitForStableSizeAsync(path, CancellationToken.None);
        await Task.Delay(100);
        // The file grows 100 ms into the wait, inside the 300 ms window, so the gate reports the
        // final size of 100+50 bytes.
        await using (var grow = new FileStream(path, FileMode.Append)) grow.Write(new byte[50]);
        Assert.That(await waiting, Is.EqualTo(150));

        // A file that does not exist yields null rather than an exception.
        Assert.That(await gate.WaitForStableSizeAsync(Path.Combine(data.Root, "gone.jpg"), CancellationToken.None), Is.Null);
    }

    [Test]
    public void FolderCopiesAreKeptPerEventAndStop()
    {
        using var data = new TestData();
        var copies = new FolderCopies(data.Paths, NullLogger<FolderCopies>.Instance);
        var copy = copies.Add("ev1", "/mnt/share", [ExportKind.Photos, ExportKind.Prints], alreadyCopied: null);

        // A new instance reading the same paths proves the copy was written to disk, not only held
        // in memory.
        var reread = new FolderCopies(data.Paths, NullLogger<FolderCopies>.Instance);
        Assert.That(reread.CopiesOf("ev1").Single().Kinds, Is.EqualTo(new[] { ExportKind.Photos, ExportKind.Prints }));
        Assert.That(reread.CopiesOf("ev2"), Is.Empty);

        // Stopping by id is also persisted, as a third fresh instance finds no copies for the
        // event.
        reread.StopCopy("ev1", copy.Id);
        Assert.That(new FolderCopies(data.Paths, NullLogger<FolderCopies>.Instance).CopiesOf("ev1"), Is.Empty);
    }
}
