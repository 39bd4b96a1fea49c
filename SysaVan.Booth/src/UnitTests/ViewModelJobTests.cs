/*
 * Drives the booth's view models through their own commands, against real services on a throw-away
 * data folder or a local cloud host. The wizards are stepped with ContinueOrStart, and the tests
 * then check what the event service is running. The pending board, export dialog and folder-copy
 * card are checked through the text, counts and files they produce. Work the card does in the
 * background is polled for until it is known, so that the test never finishes while that work
 * still reads the data folder.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using SysaVan.Booth.Models;
using SysaVan.Booth.Services;
using SysaVan.Booth.Services.Carryover;
using SysaVan.Booth.Services.Export;
using SysaVan.Booth.Services.Network;
using SysaVan.Booth.Services.Network.Models;
using SysaVan.Booth.Services.Print;
using SysaVan.Booth.Services.Storage;
using SysaVan.Booth.Services.Sync;
using SysaVan.Booth.Services.Variants;
using SysaVan.Booth.ViewModels;
using static SysaVan.Booth.UnitTests.ViewModelJob;

namespace SysaVan.Booth.UnitTests;

/// <summary>The view models' jobs, driven through their own commands against the real services.</summary>
public class ViewModelJobTests
{
    [Test]
    public async Task Online_wizard_starts_the_event_on_the_picked_folder()
    {
        using var data = new TestData();
        await using var booth = new EventBooth(data);
        var folder = Folder(data, "photos");
        // The wizard is built by the shared helper around this booth and the photos folder.
        var wizard = OnlineWizard(booth, folder);
        ContinueContext? started = null;
        // The start request carries the context the home screen would act on, and it is captured
        // here to be checked.
        wizard.StartEventRequested += (_, c) => started = c;

        await wizard.InitializeAsync();
        wizard.ChangeFolderCommand.Execute(null);
        // No manifest yet, so no printing step: the folder step goes straight to Ready.
        await wizard.ContinueOrStartCommand.ExecuteAsync(null);
        Assert.That(wizard.CurrentStep, Is.EqualTo(OnlineWizardStep.Ready));
        // On Ready, continuing starts the event rather than moving to another step.
        await wizard.ContinueOrStartCommand.ExecuteAsync(null);

        // ErrorMessage is passed as the failure message, so a refused start says why.
        Assert.That(started?.SelectedEvent?.Id, Is.EqualTo("ev-1"), wizard.ErrorMessage);
        // Besides raising the request, the service itself is running ev-1 on that folder.
        Assert.That((booth.Service.CurrentEventId, booth.Service.CurrentWatchFolder), Is.EqualTo(("ev-1", folder)));
    }

    [Test]
    public async Task Offline_wizard_starts_an_offline_event_with_the_saved_network_and_a_typed_password()
    {
        using var data = new TestData();
        await using var booth = new EventBooth(data);
        var folder = Folder(data, "photos");
        var settings = new JsonFileSettingsStore(data.Paths, NullLogger<JsonFileSettingsStore>.Instance);
        // The saved defaults give the wizard a watch folder and a WPA2 network called BoothNet
        // marked to save its password.
        await settings.SaveAsync(new BoothSettings { Offline = new OfflineSettings { DefaultWatchFolder = folder,
            DefaultWifi = new OfflineWifiDefaults { Ssid = "BoothNet", Security = WifiSecurity.Wpa2, SavePassword = true } } });
        var wizard = new OfflineWizardViewModel(booth.Service, new PicksFolder(null), settings,
            new NetshWifiInfoProvider(NullLogger<NetshWifiInfoProvider>.Instance),
            new OfflineWifiPasswordStore(data.Paths, NullLogger<OfflineWifiPasswordStore>.Instance), booth.Modes, TimeProvider.System,
            NullLogger<OfflineWizardViewModel>.Instance);
        ContinueContext? started = null;
        wizard.StartOfflineEventRequested += (_, c) => started = c;

        await wizard.InitializeAsync();
        // netsh isn't here: the picker opens on no networks rather than failing.
        await wizard.OpenNetworkPickerCommand.ExecuteAsync(null);
        Assert.That((wizard.IsPickerOpen, wizard.HasNoNetworks, wizard.ErrorMessage), Is.EqualTo((true, true, (string?)null)));
        wizard.BackCommand.Execute(null);
        // No password was saved (DPAPI is Windows'), so it is typed.
        wizard.WifiPassword = "secret123";
        // Three continues walk the remaining steps, and the last one raises the start.
        for (var i = 0; i < 3; i++) await wizard.ContinueOrStartCommand.ExecuteAsync(null);

        Assert.That(started?.Mode, Is.EqualTo(HomeMode.Offline), wizard.ErrorMessage);
        // The offline event is named from today's local date, the same way the assertion builds
        // it.
        Assert.That((booth.Service.CurrentOfflineEventName, booth.Service.CurrentWatchFolder),
            Is.EqualTo(($"Local Event - {DateTime.Now:yyyy-MM-dd}", folder)));
    }

    [Test]
    public async Task Home_lists_the_stopped_events_by_their_synced_names_and_says_when_the_subscription_lapsed()
    {
        await using var host = await CloudTestHost.StartAsync();
        // Pairing gives the booth a device token, so Home can ask the cloud for its event list.
        await host.PairAsync();
        await using var booth = new EventBooth(host.Data);
        var folder = Folder(host.Data, "photos");
        // Each event is started and stopped straight away, so both end up as stopped sessions with
        // the same folder.
        foreach (var id in new[] { "ev-1", "offline-local-1" })
        {
            await booth.Service.StartAsync(id, folder, CancellationToken.None);
            await booth.Service.StopAsync(TimeSpan.Zero, CancellationToken.None);
        }
        // Only ev-1 gets a synced manifest, with the name Party.
        var manifests = JobRig.Manifest(host.Data.Paths, new SyncManifest { EventId = "ev-1", Name = "Party" });
        // Print photos needs WPF's imaging to be built; Home only hands it the row picked.
        var home = new HomeViewModel(host.Make<DeviceEventsApiClient>(), null!, null!, booth.Sessions, manifests,
            host.Services.GetRequiredService<ITokenStore>(), NullLogger<HomeViewModel>.Instance, TimeProvider.System);

        await home.InitializeAsync();

        // The list order isn't checked. The event with no manifest is shown as Previous event.
        Assert.That(home.PastEvents.Select(e => (e.EventId, e.Name, e.WatchFolder)),
            Is.EquivalentTo(new[] { ("offline-local-1", "Previous event", folder), ("ev-1", "Party", folder) }));
        Assert.That(home.PastEvents.Select(e => e.EndedLine), Has.All.StartWith("Ended "));
        // The stand-in answers an unpaid booth's event list with 402.
        Assert.That(home.ListProblem, Does.Contain("subscription has lapsed"));
    }

    [Test]
    public async Task Pending_board_shows_a_stopped_events_uploads_and_a_group_continues_then_is_skipped()
    {
        using var data = new TestData();
        await using var booth = new EventBooth(data);
        var folder = Folder(data, "photos");
        await booth.Service.StartAsync("ev-1", folder, CancellationToken.None);
        // One upload is queued while ev-1 runs, so after the stop the event still has one pending
        // media item.
        booth.Uploads.TryEnqueue("ev-1", "k1", Path.Combine(folder, "a.jpg"), 5, "image/jpeg", 600, 400, null, null, DateTimeOffset.UtcNow);
        await booth.Service.StopAsync(TimeSpan.Zero, CancellationToken.None);
        var db = data.OpenDatabase();
        // The board reads the sessions and upload queue of the booth, with share and print queues
        // on a database opened over the same data folder.
        var carryover = new CarryoverCoordinator(booth.Sessions, booth.Uploads, new ShareQueueRepository(db), new PrintQueueRepository(db),
            new DpapiTokenStore(data.Paths, NullLogger<DpapiTokenStore>.Instance), TimeProvider.System, NullLogger<CarryoverCoordinator>.Instance);
        // It records every question the board asks, so the wording of the confirmation can be
        // checked.
        var confirm = new SaysYes();
        var board = new PendingQueueViewModel(carryover, new SyncManifestStore(data.Paths, NullLogger<SyncManifestStore>.Instance),
            confirm, NullLogger<PendingQueueViewModel>.Instance, TimeProvider.System, Inline);

        board.OpenCommand.Execute(null);
        Assert.That((board.Summary, board.SelectedEvent?.EventId, board.MediaGroup?.CountLine, board.MediaGroup?.Items.Single().FileName),
            Is.EqualTo(("1 media pending", "ev-1", "1 pending", "a.jpg")));

        // Continuing the media group marks uploads as carried over for ev-1.
        board.MediaGroup!.PrimaryCommand.Execute(null);
        Assert.That(booth.Sessions.GetCarryoverKinds("ev-1"), Does.Contain(CarryoverKind.Upload));
        // Skipping all asks once. After that nothing is left, so the board reports no work and
        // closes.
        board.MediaGroup!.SkipAllCommand.Execute(null);
        Assert.That((confirm.Asked.Single(), board.HasWork, board.IsOpen), Is.EqualTo(("Skip all?", false, false)));
    }

    [Test]
    public async Task Export_copies_the_ticked_kinds_of_an_event_into_the_picked_folder()
    {
        using var data = new TestData();
        var db = data.OpenDatabase();
        var folder = Folder(data, "photos");
        var stick = Folder(data, "stick");
        // The exporter writes under the picked folder, into a folder named after the event's
        // folder and then one folder for each kind.
        var export = new ExportPhotosViewModel(new EventExportSource(EventFiles(db, folder), new VariantMediaRepository(db)),
            new EventExporter(TimeProvider.System, NullLogger<EventExporter>.Instance), new PicksFolder(stick),
            NullLogger<ExportPhotosViewModel>.Instance);

        await export.OpenAsync("ev-1", folder, "Party");
        // With Photos unticked, only the print files are copied. Here that is the single file
        // b.jpg.
        export.Kinds.Single(k => k.Kind == ExportKind.Photos).IsChecked = false;
        export.ChooseCommand.Execute(null);
        await export.ExportCommand.ExecuteAsync(null);

        Assert.That(export.Footer, Is.EqualTo("Exported 1 file"));
        // The result is <picked>/photos/Prints/b.jpg, and nothing else is written.
        Assert.That(Directory.GetFiles(stick, "*", SearchOption.AllDirectories), Is.EqualTo(new[] { Path.Combine(stick, "photos", "Prints", "b.jpg") }));
    }

    [Test]
    public async Task Folder_copy_is_added_for_new_photos_only_and_stopped()
    {
        using var data = new TestData();
        var db = data.OpenDatabase();
        var folder = Folder(data, "photos");
        var share = Folder(data, "share");
        var copies = new FolderCopies(data.Paths, NullLogger<FolderCopies>.Instance);
        var card = new FolderCopiesViewModel(copies, new EventExportSource(EventFiles(db, folder), new VariantMediaRepository(db)),
            new PicksFolder(share), NullLogger<FolderCopiesViewModel>.Instance, null, Inline);

        card.Open("ev-1", folder);
        // Turning the copy on starts counting the photos already taken.
        card.IsCopyOn = true;
        // The photos taken so far are counted off the UI thread.
        for (var i = 0; i < 100 && !card.IsPhotosSoFarKnown; i++) await Task.Delay(20);
        card.ChooseFolderCommand.Execute(null);
        // With only new photos, the photos already taken are entered in the copy's ledger as done,
        // not copied.
        card.OnlyNewPhotos = true;
        await card.AddCommand.ExecuteAsync(null);

        var copy = card.Rows.Single().Copy;
        // The copy gets the share folder and both kinds, listed Prints first.
        Assert.That((card.PhotosSoFarCount, copy.Folder, string.Join(",", copy.Kinds)), Is.EqualTo((2, share, "Prints,Photos")));
        // Only new photos: the two already taken count as copied.
        Assert.That(copies.LedgerOf("ev-1", copy).All(), Has.Count.EqualTo(2));
        // Stopping the row removes the copy from the store as well as from the card.
        card.StopCommand.Execute(card.Rows.Single());
        Assert.That((card.HasCopies, copies.CopiesOf("ev-1").Count), Is.EqualTo((false, 0)));
    }

    [Test]
    public async Task Online_wizard_refuses_a_missing_folder_and_an_event_while_another_runs()
    {
        using var data = new TestData();
        await using var booth = new EventBooth(data);
        // The path is built but the folder is never created, so the first continue finds nothing
        // there.
        var folder = Path.Combine(data.Root, "photos");
        var wizard = OnlineWizard(booth, folder);
        await wizard.InitializeAsync();
        wizard.ChangeFolderCommand.Execute(null);

        await wizard.ContinueOrStartCommand.ExecuteAsync(null);
        // The wizard stays on the folder step and names the missing folder on a second line.
        Assert.That((wizard.CurrentStep, wizard.ErrorMessage), Is.EqualTo((OnlineWizardStep.SelectFolder, "That folder does not exist:" + Environment.NewLine + folder)));

        Directory.CreateDirectory(folder);
        // A different event is started directly on the service before the wizard tries to start
        // its own.
        await booth.Service.StartAsync("ev-0", folder, CancellationToken.None);
        await wizard.ContinueOrStartCommand.ExecuteAsync(null);
        // The first continue reaches Ready and the second tries the start, which is refused while
        // ev-1 is not started and ev-0 keeps running.
        await wizard.ContinueOrStartCommand.ExecuteAsync(null);
        Assert.That((wizard.ErrorMessage, booth.Service.CurrentEventId), Is.EqualTo(
            ("Another event is already running on this booth. Stop it first, then restart this one.", "ev-0")));
    }

    [Test]
    public async Task Export_and_folder_copies_refuse_the_events_own_folder()
    {
        using var data = new TestData();
        var db = data.OpenDatabase();
        var folder = Folder(data, "photos");
        // The card's picker returns a folder inside the event's own folder.
        var inside = Folder(data, "photos/copies");
        var source = new EventExportSource(EventFiles(db, folder), new VariantMediaRepository(db));
        // The export's picker returns the data root, the folder that holds the event's folder.
        var export = new ExportPhotosViewModel(source, new EventExporter(TimeProvider.System, NullLogger<EventExporter>.Instance),
            new PicksFolder(data.Root), NullLogger<ExportPhotosViewModel>.Instance);
        var card = new FolderCopiesViewModel(new FolderCopies(data.Paths, NullLogger<FolderCopies>.Instance), source,
            new PicksFolder(inside), NullLogger<FolderCopiesViewModel>.Instance, null, Inline);

        // The root would put the export at <root>/photos: the event's own folder.
        await export.OpenAsync("ev-1", folder, "Party");
        export.ChooseCommand.Execute(null);
        card.Open("ev-1", folder);
        card.AddAnotherCommand.Execute(null);
        card.ChooseFolderCommand.Execute(null);

        // Both picks are turned down. The picked folder stays null and an error is set on each.
        Assert.That((export.Picked, export.PickError is null, card.AddFolder, card.AddError is null), Is.EqualTo(((string?)null, false, (string?)null, false)));
        // The card counts the event's photos on its own task; it reads the database, which goes with the data folder.
        for (var i = 0; i < 100 && !card.IsPhotosSoFarKnown; i++) await Task.Delay(20);
    }
}
