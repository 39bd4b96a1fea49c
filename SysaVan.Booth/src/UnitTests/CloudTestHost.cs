/*
 * Starts the test cloud's web app on a free loopback port and builds a separate service provider
 * whose HTTP clients point at it. Port 0 lets the server choose a port, and the real address is
 * read back from the server's address feature. Tests pair the booth and create events through
 * dashboard routes, then build booth classes with Make, which combines registered services with
 * explicit arguments. Disposal closes the booth provider first, then the web app, then the test
 * data.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.Configuration;
using System.Net.Http.Json;
using Microsoft.Extensions.DependencyInjection;
using SysaVan.Booth.Models;
using SysaVan.Booth.Services;
using SysaVan.Booth.Services.Storage;
using SysaVan.Booth.Services.Upload;
using SysaVan.Cloud.StandIn;

namespace SysaVan.Booth.UnitTests;

/// <summary>
/// The stand-in cloud on a free 127.0.0.1 port, and the booth's HTTP wiring pointed at it as
/// App.ConfigureBoothServices wires it (named clients, bearer and status handlers).
/// </summary>
internal sealed class CloudTestHost : IAsyncDisposable
{
    private CloudTestHost(WebApplication app, Uri baseUrl, ServiceProvider services, TestData data)
    {
        App = app;
        BaseUrl = baseUrl;
        Services = services;
        Data = data;
    }

    public WebApplication App { get; }
    /// <summary>
    /// Looked up from the app's services on every access, so it is the same state the cloud's
    /// routes change.
    /// </summary>
    public CloudState Cloud => App.Services.GetRequiredService<CloudState>();
    public Uri BaseUrl { get; }
    public ServiceProvider Services { get; }
    public TestData Data { get; }

    public static async Task<CloudTestHost> StartAsync()
    {
        var app = StandInCloud.Build(["--urls", "http://127.0.0.1:0"]);
        await app.StartAsync();
        // The address comes back without a trailing slash, and adding one makes relative routes
        // such as dashboard/events resolve under it.
        var baseUrl = new Uri(app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First() + "/");

        var data = new TestData();
        var services = new ServiceCollection().AddLogging();
        services.AddSingleton<IAppPaths>(data.Paths);
        // An empty configuration, so anything read from it gets no configured value.
        services.AddSingleton<IConfiguration>(new ConfigurationBuilder().Build());
        services.AddSingleton(TimeProvider.System);
        services.AddSingleton<BoothNotificationBus>();
        services.AddSingleton<SubscriptionStatusService>();
        services.AddSingleton<SignInStatusService>();
        services.AddSingleton<ITokenStore, MemoryTokens>();
        // The install id is fixed at install-1, matching the id PairAsync sends when pairing.
        services.AddSingleton<IAuthHeaderProvider>(sp => new AuthHeaderProvider(sp.GetRequiredService<ITokenStore>(), () => "install-1"));
        services.AddSingleton<SysaVan.Booth.Services.Connectivity.IHealthApiClient, SysaVan.Booth.Services.Connectivity.HealthApiClient>();
        services.AddTransient<AuthTokenHandler>();
        services.AddTransient<BoothHttpStatusHandler>();
        // These named clients carry no token, so calls through them go out unauthenticated.
        foreach (var name in new[] { "SysaVan.Pairing", "SysaVan.Health", "SysaVan.S3Upload", "SysaVan.S3Download" })
            services.AddHttpClient(name, c => c.BaseAddress = baseUrl);
        // Only the authenticated client gets the handlers. AuthTokenHandler runs outermost, and
        // BoothHttpStatusHandler sits between it and the network, so it sees each response first.
        services.AddHttpClient("SysaVan.Authenticated", c => c.BaseAddress = baseUrl)
            .AddHttpMessageHandler<AuthTokenHandler>()
            .AddHttpMessageHandler<BoothHttpStatusHandler>();
        return new CloudTestHost(app, baseUrl, services.BuildServiceProvider(), data);
    }

    /// <summary>A booth class built from the wiring above.</summary>
    public T Make<T>(params object[] args) => ActivatorUtilities.CreateInstance<T>(Services, args);

    /// <summary>Pairs the booth with a code the dashboard issued; the token lands in the token store.</summary>
    public async Task<PairResponse> PairAsync()
    {
        using var http = new HttpClient { BaseAddress = BaseUrl };
        // The dashboard issues a pair code, and pairing with it must succeed. The cast to
        // PairResult.Ok throws if it is refused, failing the test during setup.
        var issued = await (await http.PostAsync("dashboard/pair-codes", null)).Content.ReadFromJsonAsync<Dictionary<string, string>>();
        var paired = (PairResult.Ok)await Make<PairingApiClient>().PairAsync(issued!["code"], "install-1", "Booth 1", default);
        // The saved token carries the device and company ids, so the authenticated client and the
        // heartbeat can find it.
        await Services.GetRequiredService<ITokenStore>().SaveAsync(new DeviceTokenInfo(
            paired.Response.Device.Id, paired.Response.Device.CompanyId, "Booth 1", paired.Response.Token, DateTimeOffset.UtcNow));
        return paired.Response;
    }

    public async Task<string> CreateEventAsync(object body)
    {
        using var http = new HttpClient { BaseAddress = BaseUrl };
        var created = await (await http.PostAsJsonAsync("dashboard/events", body)).Content.ReadFromJsonAsync<Dictionary<string, string>>();
        return created!["id"];
    }

    /// <summary>
    /// Closes the booth provider before the web app, and deletes the test data last.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await Services.DisposeAsync();
        await App.DisposeAsync();
        Data.Dispose();
    }

    /// <summary>
    /// Holds the token in memory only. Clear sets it to null, and later loads then return null.
    /// </summary>
    private sealed class MemoryTokens : ITokenStore
    {
        public DeviceTokenInfo? Current { get; private set; }
        public Task<DeviceTokenInfo?> LoadAsync(CancellationToken cancellationToken = default) => Task.FromResult(Current);
        public Task SaveAsync(DeviceTokenInfo token, CancellationToken cancellationToken = default) { Current = token; return Task.CompletedTask; }
        public Task ClearAsync(CancellationToken cancellationToken = default) { Current = null; return Task.CompletedTask; }
    }
}

/// <summary>The running event's gate, as EventSessionService answers with one active event.</summary>
internal sealed class OneEventGate(string eventId) : IUploadEngineGate
{
    /// <summary>
    /// Incremented with Interlocked and read with Volatile, because service threads call the gate
    /// while the test polls Asked.
    /// </summary>
    private int _asked;

    /// <summary>A shut gate allows no drain, as while the booth is signed out.</summary>
    public bool Shut { get; set; }

    public int Asked => Volatile.Read(ref _asked);

    /// <summary>
    /// Always names this event as active, and allows draining only while the gate is open.
    /// </summary>
    public bool IsDrainingAllowed(out string? reason, out string? activeEventId) { reason = null; activeEventId = eventId; return !Shut; }

    /// <summary>
    /// Counts every call. A shut gate answers with the reason "signed out" and no event, an open
    /// one with this event, and the carryover list is always empty.
    /// </summary>
    public DrainTargets GetDrainTargets(CarryoverKind kind)
    {
        Interlocked.Increment(ref _asked);
        return Shut ? new("signed out", null, []) : new(null, eventId, []);
    }

    public void OnCarryoverDrained(CarryoverKind kind, string eventId) { }
}
