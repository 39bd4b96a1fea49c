/*
 * Drives one new design from start to end. A shoot runs under a manifest whose studio design has
 * preset id "event-design". Then INewDesignMaker runs in order: PhotoOf, StyleAsync, ComposeAsync,
 * SaveAsync, followed by INewDesignUploads.AddAsync. PhotoOf needs the print's upload row, so the
 * test first waits for the shot to reach the upload queue. The checks are that the saved file sits
 * under NewDesign.FolderName, that it is queued with capture kind "print", and that
 * INewDesignFiles maps its key back to the same path.
 */
using Microsoft.Extensions.DependencyInjection;
using SysaVan.Booth.Models;
using SysaVan.Booth.Services.Capture.NewDesigns;
using SysaVan.Booth.Services.Capture.Session;
using SysaVan.Booth.Services.Capture.Studio;

namespace SysaVan.Booth.UnitTests;

public sealed class NewDesignTests
{
    [Test, CancelAfter(120_000)]
    public async Task A_new_design_of_a_kept_print_is_saved_in_New_designs_and_queued_for_upload(CancellationToken ct)
    {
        using var data = new TestData();
        await using var booth = new EventBooth(data);
        // The `with` expression copies the classic strip's studio under a new preset id, so the
        // event carries its own design.
        var design = ClassicStrip.Load(ClassicStrip.DefaultDirectory).Studio with { PresetId = "event-design" };
        JobRig.Manifest(data.Paths, new SyncManifest { EventId = "ev-1", Capture = new SyncCapture { Studio = design } });
        await using var services = JobRig.Services(booth);
        var watch = Directory.CreateDirectory(Path.Combine(data.Root, "Watch")).FullName;
        await booth.Service.StartAsync("ev-1", watch, ct);
        await JobRig.ShootAsync(services, new HashSet<CaptureActivity>(), ct);
        // Single throws unless the shoot wrote exactly one file ending in _print.jpg.
        var print = Directory.GetFiles(watch, "*_print.jpg").Single();
        // The row must exist before PhotoOf is called, because PhotoOf is passed that row's
        // LocalMediaKey.
        await JobRig.Until(() => booth.Uploads.TryGetByEventAndPath("ev-1", print) is not null, ct);

        // As the New design screen makes one: the photo, the event's own design, the copy, saved and added.
        var maker = services.GetRequiredService<INewDesignMaker>();
        var photo = maker.PhotoOf("ev-1", booth.Uploads.TryGetByEventAndPath("ev-1", print)!.LocalMediaKey, print)!;
        // These casts throw InvalidCastException if the maker returns any result other than Ready
        // or Made, which fails the test at that step.
        var style = (NewDesignStyleResult.Ready)await maker.StyleAsync("ev-1", ct);
        var made = (NewDesignComposed.Made)await maker.ComposeAsync(watch, photo, style.Style, ct);
        var saved = await maker.SaveAsync("ev-1", watch, photo, made.Jpeg, ct);
        Assert.That(await services.GetRequiredService<INewDesignUploads>().AddAsync("ev-1", watch, saved, photo.Role, photo.AiStyle!, ct), Is.True);

        Assert.That(saved, Is.EqualTo(Path.Combine(watch, NewDesign.FolderName, NewDesign.FileNameFor(Path.GetFileName(print)))));
        Assert.That(booth.Uploads.TryGetByEventAndPath("ev-1", saved)?.CaptureKind, Is.EqualTo("print"));
        Assert.That(services.GetRequiredService<INewDesignFiles>().PathOf("ev-1", NewDesign.Key(Path.GetFileName(saved))), Is.EqualTo(saved));
    }
}
