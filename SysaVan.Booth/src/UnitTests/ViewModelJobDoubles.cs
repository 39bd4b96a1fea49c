using Microsoft.Extensions.Logging.Abstractions;
using SysaVan.Booth.Models;
using SysaVan.Booth.Services;
using SysaVan.Booth.Services.Storage;
using SysaVan.Booth.Services.Sync;
using SysaVan.Booth.ViewModels;
using SysaVan.Booth.Services.Print;

namespace SysaVan.Booth.UnitTests;

/// <summary>The folder dialog: answers the folder the test picked.</summary>
internal sealed class PicksFolder(string? folder) : IFolderPicker
{
    public string? PickFolder(string? initialDirectory, string title) => folder;
}

/// <summary>The operator's yes to every question; the titles asked are kept.</summary>
internal sealed class SaysYes : IConfirmationDialogService
{
    public readonly List<string> Asked = [];
    public bool Confirm(string title, string message, string confirmLabel, bool destructive = false, string? cancelLabel = null)
    {
        Asked.Add(title);
        return true;
    }

    public void Inform(string title, string message) => Asked.Add(title);
    public bool OfferUpdate(string title, string message) => false;
}

/// <summary>A spooler whose printers are all ready.</summary>
internal sealed class ReadySpooler : ISpoolerGateway
{
    public SpoolerQueueSnapshot? TryGetQueueSnapshot(string windowsPrinterName) => new(0, PrinterReachability.Ready, null);
    public string? TryGetPortName(string windowsPrinterName) => "USB001";
    public bool? IsJobPresent(string windowsPrinterName, string documentName) => false;
    public bool TryCancelJob(string windowsPrinterName, string documentName) => false;
}

internal static class ViewModelJob
{
    /// <summary>The UI thread, run inline.</summary>
    public static readonly Func<Action, Task> Inline = a => { a(); return Task.CompletedTask; };

    public static string Folder(TestData data, string name) => Directory.CreateDirectory(Path.Combine(data.Root, name)).FullName;

    /// <summary>An event's photo (a.jpg) and print (b.jpg) in its folder, saved a minute ago, with their upload rows.</summary>
    public static UploadQueueRepository EventFiles(IDeviceDatabase db, string folder)
    {
        var uploads = new UploadQueueRepository(db);
        foreach (var (name, kind) in new[] { ("a.jpg", (string?)null), ("b.jpg", "print") })
        {
            var path = Path.Combine(folder, name);
            File.WriteAllBytes(path, [1, 2, 3]);
            File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddMinutes(-1));
            uploads.TryEnqueue("ev-1", name, path, 3, "image/jpeg", 600, 400, null, kind, DateTimeOffset.UtcNow);
        }
        return uploads;
    }

    /// <summary>The online wizard for event ev-1 over the booth's session; printers and drivers are Windows' (none here).</summary>
    public static OnlineWizardViewModel OnlineWizard(EventBooth booth, string pickedFolder) =>
        new(booth.Service, new PicksFolder(pickedFolder),
            new JsonFileSettingsStore(booth.Data.Paths, NullLogger<JsonFileSettingsStore>.Instance),
            new SyncManifestStore(booth.Data.Paths, NullLogger<SyncManifestStore>.Instance), new PrinterConfigRepository(booth.Data.OpenDatabase()),
            new InstalledPrintersProvider(), new GdiPrintJobSubmitter(), new SaysYes(), booth.Sessions, new ReadySpooler(),
            new WinspoolPrinterDriverSettings(), new AutoPrintWakeSignal(), new ExternalUrlOpener(), TimeProvider.System,
            NullLogger<OnlineWizardViewModel>.Instance)
        {
            Context = new ContinueContext(HomeMode.Online, new EventSummary("ev-1", "Party", new DateOnly(2025, 5, 1), EventType.Share, null)),
        };
}
