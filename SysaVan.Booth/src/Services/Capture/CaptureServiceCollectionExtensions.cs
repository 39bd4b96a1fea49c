/*
 * Registers the capture screen's services in the container as singletons or hosted services, so
 * each resolves to one shared instance for the app's life. Several concrete types are added once
 * and then exposed under an interface by a factory that fetches that same instance, so callers of
 * the class and of the interface share one object and its state. The host starts the hosted
 * services when it runs. The guest screen's view model is the exception: an injected factory
 * builds a new one on each call.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using SysaVan.Booth.Services.Capture.Flow;
using SysaVan.Booth.Services.Capture.AiPrint;
using SysaVan.Booth.Services.Capture.Kiosk;
using SysaVan.Booth.Services.Capture.Session;
using SysaVan.Booth.Services.Capture.Share;
using SysaVan.Booth.Services.Capture.Studio;
using SysaVan.Booth.Services.Compositing;
using SysaVan.Booth.Services.Upload;
using SysaVan.Booth.ViewModels.Capture;
using SysaVan.Booth.Views.Capture;

namespace SysaVan.Booth.Services.Capture;

/// <summary>The Booth-side capture services.</summary>
public static class CaptureServiceCollectionExtensions
{
    /// <summary>
    /// Registers the capture-screen services: the camera control and worker, the capture output,
    /// the guest screen and its view models, sharing, printing and the AI print.
    /// </summary>
    public static IServiceCollection AddCaptureServices(this IServiceCollection services)
    {
        // Throws ArgumentNullException on a null collection before anything is added.
        ArgumentNullException.ThrowIfNull(services);
        services.AddSingleton<CameraControlSignal>();
        // Forwards to the registered CameraControlSignal. Naming it as the implementation type
        // instead would make the container build a second, separate instance.
        services.AddSingleton<ICameraControl>(sp => sp.GetRequiredService<CameraControlSignal>());
        services.AddSingleton<ICameraWorkerLauncher, CameraWorkerLauncher>();
        services.AddSingleton<ICaptureOutputRepository, CaptureOutputRepository>();
        services.AddSingleton<ICaptureOutputWriter, CaptureOutputWriter>();
        services.AddSingleton<IAiStyleSamples, AiStyleSamples>();
        services.AddSingleton<IEffectiveEventType, EffectiveEventType>();
        services.AddSingleton<BoothHealthMonitor>();
        services.AddSingleton<CaptureStatus>();
        // Same forwarding: ICaptureStatus and CaptureStatus resolve to one object.
        services.AddSingleton<ICaptureStatus>(sp => sp.GetRequiredService<CaptureStatus>());
        services.AddSingleton<IGuestMonitors, WindowsGuestMonitors>();
        services.AddSingleton<GuestDisplays>();
        services.AddSingleton<IGuestDisplay>(sp => sp.GetRequiredService<GuestDisplays>());
        services.AddSingleton<IStudioDesignResolver, StudioDesignResolver>();
        services.AddSingleton<FlowRunner>();
        services.AddSingleton<ICaptureSessionRepository, CaptureSessionRepository>();
        services.AddSingleton<ICaptureAiPrintRepository, CaptureAiPrintRepository>();
        services.AddSingleton<CaptureSessionEngine>();
        services.AddSingleton<IBoomerangComposer, BoomerangComposer>();
        services.AddSingleton<IVideoClipComposer, VideoClipComposer>();
        services.AddSingleton<CaptureStaging>();
        // The generic host starts hosted services in the order they are registered and stops them
        // in reverse, so moving these lines changes that order.
        services.AddHostedService<CameraSupervisor>();
        services.AddHostedService<CaptureEventCamera>();
        services.AddHostedService<CameraProfiles>();
        services.AddSingleton<EdgeSwipes>();
        services.AddSingleton<IGuestWindowHost, GuestWindowHost>();
        // Registered under its own type only. Anything asking for IGuestQrLink gets
        // AiCollectionGuestQrLink instead.
        services.AddSingleton<PlainGuestQrLink>();
        services.AddSingleton<IGuestQrLink, AiCollectionGuestQrLink>();
        services.AddSingleton<GuestQr>();
        services.AddSingleton<GuestPrint>();
        services.AddHostedService<EarlyCloudIds>();
        services.AddSingleton<GuestShare>();
        services.AddSingleton<ICaptureShareLookup, CaptureShareLookup>();
        services.AddSingleton<CaptureShareSender>();
        services.AddSingleton<WaitingAiPrompt>();
        services.AddSingleton<CaptureAiPrintSheet>();
        services.AddHostedService<CaptureAiPrintMaker>();
        services.AddSingleton<ICaptureEventPrinting, CaptureEventPrintingService>();
        services.AddSingleton<SysaVan.Booth.Services.Print.IEventPrintBudget, SysaVan.Booth.Services.Print.EventPrintBudget>();
        services.AddSingleton<SysaVan.Booth.Services.Print.IEventPrintReports, SysaVan.Booth.Services.Print.EventPrintReports>();
        // The factory itself is a singleton, but each call builds a new GuestScreenViewModel and
        // fills its constructor from the root provider. The container does not dispose instances
        // made this way.
        services.AddSingleton<Func<GuestScreenViewModel>>(sp => () => ActivatorUtilities.CreateInstance<GuestScreenViewModel>(sp));
        services.AddSingleton<GuestScreen>();
        // Resolves the singleton GuestScreen, so the instance the host starts and stops is the one
        // injected elsewhere. AddHostedService<GuestScreen>() would create a second one.
        services.AddHostedService(sp => sp.GetRequiredService<GuestScreen>());
        services.AddSingleton<GuestScreenButtonViewModel>();
        // Both interfaces forward to that same GuestScreen, so they act on the instance the host
        // runs.
        services.AddSingleton<IShowOnMyBooth>(sp => sp.GetRequiredService<GuestScreen>());
        services.AddSingleton<IRefreshBetweenSessions>(sp => sp.GetRequiredService<GuestScreen>());
        services.AddSingleton<BoothHealthBannerViewModel>();
        services.AddSingleton<CaptureStartLineSignal>();
        services.AddSingleton<CaptureCardViewModel>();
        services.AddSingleton<ICaptureStartCheck, CaptureStartCheck>();
        services.AddSingleton<CameraSettingsViewModel>();
        services.AddSingleton<CameraCheckViewModel>();
        services.AddSingleton<LiveViewProfiles>();
        services.AddSingleton<IBoothSounds, BoothSounds>();
        // Returns the same collection so calls can be chained.
        return services;
    }
}
