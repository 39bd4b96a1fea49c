/*
 * Checks the settings file round trip. JsonFileSettingsStore gives defaults when no file exists,
 * and BoothModeBootReader reads the mode straight from the same file at boot. After a save, the
 * boot reader and a fresh store both see the new mode. InstallIdProvider must write a GUID once
 * and return that same value from a new instance.
 */
using Microsoft.Extensions.Logging.Abstractions;
using SysaVan.Booth.Models;
using SysaVan.Booth.Services;
using SysaVan.Booth.Services.OfflineStation;

namespace SysaVan.Booth.UnitTests;

public class SettingsTests
{
    [Test]
    public async Task Settings_MissingFileGivesDefaults_SavedModeIsReadBackAtBoot()
    {
        using var data = new TestData();
        var store = new JsonFileSettingsStore(data.Paths, NullLogger<JsonFileSettingsStore>.Instance);
        var loaded = await store.LoadAsync();
        Assert.That(loaded.Mode, Is.EqualTo(BoothMode.Online));
        Assert.That(BoothModeBootReader.ReadFromSettingsFile(data.Paths), Is.EqualTo(BoothMode.Online));

        await store.SaveAsync(loaded with { Mode = BoothMode.OfflineStation });
        // The saved JSON spells the mode in snake case, and both readers map it back to
        // OfflineStation.
        Assert.That(File.ReadAllText(data.Paths.SettingsBlobPath), Does.Contain("\"offline_station\""));
        Assert.That(BoothModeBootReader.ReadFromSettingsFile(data.Paths), Is.EqualTo(BoothMode.OfflineStation));
        Assert.That((await new JsonFileSettingsStore(data.Paths, NullLogger<JsonFileSettingsStore>.Instance).LoadAsync()).Mode,
            Is.EqualTo(BoothMode.OfflineStation));

        // A mode this build doesn't know falls back to Online, never to the offline station.
        File.WriteAllText(data.Paths.SettingsBlobPath, """{ "mode": "air_station" }""");
        Assert.That(BoothModeBootReader.ReadFromSettingsFile(data.Paths), Is.EqualTo(BoothMode.Online));
    }

    [Test]
    public async Task InstallId_IsMadeOnceAndKept()
    {
        using var data = new TestData();
        var first = await new InstallIdProvider(data.Paths, NullLogger<InstallIdProvider>.Instance).GetOrCreateAsync();
        // A second provider over the same paths reads the stored id instead of making a new one.
        var again = await new InstallIdProvider(data.Paths, NullLogger<InstallIdProvider>.Instance).GetOrCreateAsync();
        Assert.That(Guid.TryParse(first, out _), Is.True);
        Assert.That(again, Is.EqualTo(first));
    }
}
