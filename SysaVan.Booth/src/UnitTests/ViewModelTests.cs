/*
 * Checks pairing against the local cloud host, from a code issued by its dashboard endpoint to a
 * stored device token, and the plain rules for pairing codes and sharing PINs.
 */
using System.Net.Http.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using SysaVan.Booth.Services;
using SysaVan.Booth.ViewModels;

namespace SysaVan.Booth.UnitTests;

public class ViewModelTests
{
    [Test]
    public async Task Pairing_a_typed_code_against_the_cloud_saves_the_device_token()
    {
        await using var host = await CloudTestHost.StartAsync();
        using var http = new HttpClient { BaseAddress = host.BaseUrl };
        // The host issues a fresh code and returns it as JSON, read here as a string dictionary
        // under the key code.
        var issued = await (await http.PostAsync("dashboard/pair-codes", null)).Content.ReadFromJsonAsync<Dictionary<string, string>>();
        var vm = host.Make<PairingViewModel>(host.Make<PairingApiClient>(),
            new InstallIdProvider(host.Data.Paths, NullLogger<InstallIdProvider>.Instance), new ExternalUrlOpener());

        // Typed the way staff type it: lower case, with a dash.
        vm.Code = issued!["code"][..3].ToLowerInvariant() + "-" + issued["code"][3..];
        await vm.SubmitCommand.ExecuteAsync(null);

        // The error message is used as the failure text, so a failed pairing shows the reason.
        Assert.That(vm.State, Is.EqualTo(PairingState.Success), vm.ErrorMessage);
        Assert.That(host.Services.GetRequiredService<ITokenStore>().Current?.Token, Is.Not.Empty);
    }

    [Test]
    public void A_pairing_code_is_normalized_and_a_pin_is_four_digits()
    {
        // Spaces and dashes are dropped and the letters upper-cased, so " ab-c2 3d " becomes
        // ABC23D.
        Assert.That(PairingViewModel.NormalizeCode(" ab-c2 3d "), Is.EqualTo("ABC23D"));
        Assert.That(PairingViewModel.NormalizeCode("O0I1"), Is.Empty);
        // A generated PIN always passes the check, while one with a letter in it fails.
        Assert.That(LocalSharingPin.IsValid(LocalSharingPin.Generate()), Is.True);
        Assert.That(LocalSharingPin.IsValid("12a4"), Is.False);
    }
}
