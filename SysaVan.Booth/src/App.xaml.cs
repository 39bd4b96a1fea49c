/*
 * Starts and stops the booth's WPF application. On startup it handles a relaunch-task run, builds
 * configuration, starts Sentry and then Serilog, and claims a named mutex so only one copy runs
 * per data folder. A second launch signals the first copy through a named event and exits. The
 * owning copy builds a generic host whose service collection wires the booth's services, view
 * models and hosted workers, then shows the main window and listens for those signals. Crash
 * handlers are hooked before the host is built; on exit the clean-exit mark is written, the host
 * is stopped while the dispatcher pumps, and logging, Sentry, the event and the mutex are
 * released.
 */
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using SysaVan.Booth.Services;
using SysaVan.Booth.Services.Capture;
using SysaVan.Booth.Services.Capture.Kiosk;
using SysaVan.Booth.Services.Capture.Share;
using SysaVan.Booth.Services.Diagnostics;
using SysaVan.Booth.Services.EventSession;
using SysaVan.Booth.Services.OfflineStation;
using SysaVan.Booth.Services.Print;
using SysaVan.Booth.Services.Storage;
using SysaVan.Booth.Services.LocalServer;
using SysaVan.Booth.Services.Discovery;
using SysaVan.Booth.Services.Export;
using SysaVan.Booth.Services.FileWatcher;
using SysaVan.Booth.Services.Media;
using SysaVan.Booth.Services.Share;
using SysaVan.Booth.Services.Imaging;
using SysaVan.Booth.Services.Logging;
using SysaVan.Booth.Services.Capture.NewDesigns;
using SysaVan.Booth.Services.Carryover;
using SysaVan.Booth.Services.Connectivity;
using SysaVan.Booth.Services.LocalMediaKey;
using SysaVan.Booth.Services.Network;
using SysaVan.Booth.Services.Sync;
using SysaVan.Booth.Services.Upload;
using SysaVan.Booth.Services.Updates;
using SysaVan.Booth.Services.Variants;
using SysaVan.Booth.ViewModels;
using SysaVan.Booth.Views;
using Sentry;
using Serilog;
using Serilog.Events;
using Serilog.Sinks.File;

namespace SysaVan.Booth;

public partial class App : Application
{
    /// <summary>
    /// The Local\ prefix scopes the name to the current Windows logon session.
    /// SideBySideInstance.ObjectName derives the name actually used from this one and the
    /// data-folder override, so a side-by-side copy claims a different mutex.
    /// </summary>
    private const string SingleInstanceMutexName = "Local\\SysaVan.Booth.SingleInstance";
    /// <summary>
    /// StartBooth compares this case-insensitively against every argument. When it is present, the
    /// main window is built but not shown, and a later signal on the show-window event brings it
    /// forward.
    /// </summary>
    public const string StartMinimizedArgument = "--start-minimized";
    /// <summary>
    /// Base name only; _showWindowEventName holds the per-instance name derived from it.
    /// </summary>
    private const string ShowWindowEventName = "Local\\SysaVan.Booth.ShowWindow";

    /// <summary>
    /// Created already owned in OnStartup by the first instance and held for the process lifetime.
    /// It is released in OnExit only when _singleInstanceOwned is true.
    /// </summary>
    private static Mutex? _singleInstanceMutex;
    /// <summary>
    /// True only when this process created the mutex. It gates the clean-exit mark and the mutex
    /// release in OnExit, because a second launch owns neither.
    /// </summary>
    private static bool _singleInstanceOwned;
    /// <summary>
    /// Auto-reset event created by the owning instance after its window exists; other launches open
    /// it by name and set it.
    /// </summary>
    private static EventWaitHandle? _showWindowEvent;
    /// <summary>
    /// Thread-pool registration that runs the show-window callback on each set of the event;
    /// unregistered in OnExit before the event is disposed.
    /// </summary>
    private static RegisteredWaitHandle? _showWindowWait;
    /// <summary>
    /// Replaced in OnStartup with the per-instance name before it is used, both to open an existing
    /// event and to create a new one.
    /// </summary>
    private static string _showWindowEventName = ShowWindowEventName;

    /// <summary>
    /// Null when no Sentry DSN is configured. Whether it is null also decides whether the Serilog
    /// Sentry sink is added.
    /// </summary>
    private IDisposable? _sentryHandle;
    /// <summary>
    /// Stays null for relaunch-task, second-instance and hardware-check runs and when StartBooth
    /// throws before building it. OnExit then has no host to stop.
    /// </summary>
    private IHost? _host;
    /// <summary>
    /// Set only after the mutex is owned and the hardware-check branch has been passed, so only a
    /// booth run can write the clean-exit mark.
    /// </summary>
    private string? _dataDirectory;
    /// <summary>
    /// True once a session end was not cancelled. It keeps a Windows logoff or shutdown from
    /// writing the clean-exit mark.
    /// </summary>
    private bool _windowsSessionEnding;

    // Shown when the app has to close after a fatal error.
    internal const string FatalNoticeText =
        "SysaVan hit a problem and had to close. Open SysaVan again; a running event " +
        "picks up where it stopped.";

    // Two fatal exits can race (the dispatcher handler and the AppDomain handler can both
    // fire for one failure): one notice is enough.
    private static int _fatalNoticeShown;

    /// <summary>
    /// OnDispatcherUnhandledException asks this guard whether to absorb a UI exception and whether
    /// to show a toast. The guard is told that startup is complete only after StartBooth returns
    /// without throwing.
    /// </summary>
    private readonly UiExceptionGuard _uiExceptionGuard = new(TimeProvider.System);

    /// <summary>
    /// Resolved services from the app's host. Available after <see cref="OnStartup"/>
    /// finishes building the host (i.e. from MainWindow construction onward).
    /// </summary>
    public IServiceProvider Services => _host?.Services
        ?? throw new InvalidOperationException("Host has not been built yet.");

    /// <summary>
    /// Order matters here. The relaunch-task check comes first, configuration before Sentry, and
    /// Sentry before Serilog. The mutex is claimed before the file logger is built, so a second
    /// instance never builds it. The crash handlers are hooked before the host. Each early exit
    /// calls Shutdown and then returns, because Shutdown does not stop this method from carrying
    /// on.
    /// </summary>
    protected override void OnStartup(StartupEventArgs e)
    {
        // A run for the relaunch task is handled before touch input, mutexes, Serilog,
        // Sentry, or anything else starts.
        if (RelaunchCheck.RunForTask(e.Args, SingleInstanceMutexName))
        {
            // Without this return the rest of startup would run in a process that is shutting
            // down.
            Shutdown();
            return;
        }

        // Enumerate the touch screens early; the result is logged once Serilog exists.
        TouchInput.FindTouchScreens();

        // When the variable is missing the environment is Production, so
        // appsettings.Production.json is the optional overlay. The same name goes to Sentry and to
        // the log enricher.
        var env = Environment.GetEnvironmentVariable("DOTNET_ENVIRONMENT") ?? "Production";
        // Later sources win: SYSAVAN_ environment variables override the environment file, which
        // overrides appsettings.json. The prefix is stripped and a double underscore becomes a
        // colon, so SYSAVAN_Api__BaseUrl sets Api:BaseUrl.
        var config = new ConfigurationBuilder()
            .SetBasePath(AppContext.BaseDirectory)
            .AddJsonFile("appsettings.json", optional: false, reloadOnChange: false)
            .AddJsonFile($"appsettings.{env}.json", optional: true, reloadOnChange: false)
            .AddEnvironmentVariables(prefix: "SYSAVAN_")
            .Build();

        // Sentry must initialise before Serilog so the Sentry Serilog sink can capture
        // warnings, errors, and uncaught exceptions. SentryPrivacy scrubs events and
        // breadcrumbs before they are sent.
        _sentryHandle = InitializeSentry(config, env);

        // A side-by-side copy of SysaVan gets its own data folder and named objects.
        var dataDirectoryOverride = SideBySideInstance.DataDirectoryOverride(
            Environment.GetEnvironmentVariable("SYSAVAN_DATA_DIR"));
        // Set before the existing-instance branch opens the event by this name and before
        // StartBooth creates it, so both sides agree on the name.
        _showWindowEventName = SideBySideInstance.ObjectName(ShowWindowEventName, dataDirectoryOverride);
        // If another process already holds this name, createdNew comes back false and the initial
        // ownership request is not granted. That result is stored directly in
        // _singleInstanceOwned.
        _singleInstanceMutex = new Mutex(
            initiallyOwned: true,
            name: SideBySideInstance.ObjectName(SingleInstanceMutexName, dataDirectoryOverride),
            createdNew: out _singleInstanceOwned);
        if (!_singleInstanceOwned)
        {
            // A relaunch that finds SysaVan already running has nothing to do.
            if (RelaunchCheck.IsRelaunched(e.Args))
            {
                Shutdown();
                return;
            }

            // A hardware check requested while another instance runs is refused with a report.
            if (HardwareCheckOptions.IsRequested(e.Args))
            {
                // The refusal report goes to the data folder this run would have used, built with
                // the same override.
                HardwareCheckRunner.WriteRefused(
                    HardwareCheckOptions.Parse(e.Args, new AppPaths(dataDirectoryOverride).DataDirectory, DateTimeOffset.Now));
                // Exit code 2 marks a refused check, distinct from the code 1 used by startup
                // failures and by RunHardwareCheck's default.
                Shutdown(exitCode: 2);
                return;
            }

            // Setting the first instance's auto-reset event releases its registered wait once,
            // which calls ShowMainWindow over there. The handle is disposed at once because this
            // process is about to exit.
            if (EventWaitHandle.TryOpenExisting(_showWindowEventName, out var showWindowEvent))
            {
                using (showWindowEvent)
                {
                    showWindowEvent.Set();
                }
            }
            else
            {
                // The first instance may be closing, or not have registered yet: say something.
                MessageBox.Show(
                    "SysaVan is already running. Open it from the system tray or taskbar.",
                    "SysaVan",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }

            // Reached both after signalling and after the message box, with exit code 0.
            Shutdown();
            return;
        }

        // From here on this process owns the mutex. The paths use the same override as the named
        // objects, so logs and data go to the side-by-side folder when one is set.
        var paths = new AppPaths(dataDirectoryOverride);
        // The log folder is created if it is missing. The Sentry sink is added only when Sentry
        // was initialised above.
        Log.Logger = BuildSerilogLogger(paths.LogsDirectory, env, _sentryHandle != null);

        Log.Information(
            "SysaVan starting up. Version {Version}, environment {Environment}, sentry {SentryEnabled}",
            AppVersion.Current,
            env,
            _sentryHandle != null);

        if (dataDirectoryOverride != null)
        {
            Log.Warning(
                "Side-by-side instance: data folder {DataDirectory} ({Variable})",
                dataDirectoryOverride,
                "SYSAVAN_DATA_DIR");
        }

        // Logged once Serilog exists so the run's trace carries the enumeration.
        TouchInput.Found?.WriteTo(Log.Logger);

        // A hardware check in the owning instance replaces the booth. The clean-exit mark, the
        // crash handlers and the host are all skipped.
        if (HardwareCheckOptions.IsRequested(e.Args))
        {
            // RunHardwareCheck is async void, so control returns here at its first await and the
            // dispatcher keeps running until its finally calls Shutdown.
            RunHardwareCheck(HardwareCheckOptions.Parse(e.Args, paths.DataDirectory, DateTimeOffset.Now), config, paths);
            return;
        }

        // The clean-exit mark is cleared at start and written again on a deliberate exit,
        // so the relaunch task can tell a crash from a closed app.
        _dataDirectory = paths.DataDirectory;
        // A false result is only logged and startup carries on.
        if (!RelaunchCheck.ClearCleanExit(paths.DataDirectory))
        {
            Log.Warning(
                "Couldn't clear the clean-exit mark; the relaunch task won't restart SysaVan after a crash");
        }

        if (RelaunchCheck.IsRelaunched(e.Args))
        {
            Log.Information("Started by the relaunch task: a capture event was running when SysaVan stopped");
        }

        // Hook the crash paths before the host or the UI exist, so a failure building either
        // is logged and shown rather than vanishing.
        DispatcherUnhandledException += OnDispatcherUnhandledException;
        // Covers exceptions on threads other than the UI thread, including those that end the
        // process.
        AppDomain.CurrentDomain.UnhandledException += OnAppDomainUnhandledException;
        // Catches faulted tasks nobody awaited; they are only logged.
        TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;

        try
        {
            // Building the host, resolving the window, showing it and the forced test crash all
            // throw into the catch below.
            StartBooth(e, config, paths);
        }
        catch (Exception ex)
        {
            // The guard is never marked complete on this path, and the return skips it.
            ExitAfterStartupFailure(ex);
            return;
        }

        _uiExceptionGuard.MarkStartupComplete();
    }

    /// <summary>
    /// Runs the hardware check through a logger factory built over the existing Serilog logger. The
    /// check's own exit code is used when it finishes. Shutdown sits in finally, so the app exits
    /// however the check ends.
    /// </summary>
    private async void RunHardwareCheck(
        HardwareCheckOptions options,
        IConfigurationRoot config,
        AppPaths paths)
    {
        // Stays 1 when the check throws, so an error still gives a failure code.
        var exitCode = 1;

        try
        {
            // The factory is disposed when the try block ends, after the awaited check has
            // finished.
            using var loggers = LoggerFactory.Create(logging => logging.AddSerilog(Log.Logger));
            var result = await HardwareCheckRunner.RunAsync(
                options,
                config,
                paths,
                loggers,
                CancellationToken.None);
            // Whatever code the runner's result carries becomes the process exit code.
            exitCode = result.ExitCode;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Hardware check: stopped by an error; see the report folder {Folder}", options.ReportFolder);
        }
        finally
        {
            Shutdown(exitCode);
        }
    }

    /// <summary>
    /// Builds and starts the host, then shows or holds back the main window. After that it wires
    /// the second-launch listener, the sign-in-again handler and the background work that needs the
    /// shell view model. Any throw propagates to OnStartup's catch.
    /// </summary>
    private void StartBooth(
        StartupEventArgs e,
        IConfigurationRoot config,
        AppPaths paths)
    {
        // Test escape hatch for the Sentry pipeline, triggered by an environment variable.
        if (Environment.GetEnvironmentVariable("SYSAVAN_FORCE_CRASH") == "1")
        {
            // Set SYSAVAN_FORCE_CRASH to 1 to exercise the crash path end to end.
            Log.Information("SYSAVAN_FORCE_CRASH=1 detected; throwing test exception to validate the Sentry pipeline");
            Sentry.SentrySdk.ConfigureScope(scope =>
            {
                scope.SetTag("test", "force-crash");
            });
            // The tag set just above marks the resulting event as a test. The throw reaches
            // ExitAfterStartupFailure, whose Log.Fatal gets to Sentry through the Serilog sink
            // when Sentry is on.
            throw new InvalidOperationException("Sentry pipeline smoke-test crash (SYSAVAN_FORCE_CRASH=1)");
        }

        // Read straight from the settings file before the host exists, because BuildHost passes it
        // into the BoothModeStore registration.
        var bootMode = BoothModeBootReader.ReadFromSettingsFile(paths);
        Log.Information("Booth boot mode: {Mode}", bootMode);

        _host = BuildHost(config, paths, bootMode);
        // The tag source is assigned before Start, so events raised while hosted services start
        // already carry it. The services behind it are resolved now, but their values are read
        // only when an event is built.
        SentryScopeTags.Source = BoothTagsFor(_host.Services);
        // The synchronous Start blocks the UI thread until every hosted service's StartAsync has
        // returned.
        _host.Start();

        // Raises the Startup event only after the host is running.
        base.OnStartup(e);

        // Matches the argument in any letter case and at any position in the list.
        var launchedMinimized = e.Args.Any(arg => string.Equals(arg, StartMinimizedArgument, StringComparison.OrdinalIgnoreCase));

        TouchScrolling.KeepWindowsStill();

        // Both the window and its view model are container singletons, so later resolves return
        // these same objects.
        var mainWindow = _host.Services.GetRequiredService<MainWindow>();
        var shellVm = _host.Services.GetRequiredService<MainWindowViewModel>();
        mainWindow.DataContext = shellVm;
        // The window becomes the application's main window even when it stays hidden.
        MainWindow = mainWindow;

        if (!launchedMinimized)
        {
            mainWindow.Show();
        }
        else
        {
            Log.Information("Launched with {Argument}; suppressing initial main window", StartMinimizedArgument);
        }

        // Keep listening after the initial window is live so a second launch only needs to signal this instance.
        _showWindowEvent = new EventWaitHandle(
            initialState: false,
            mode: EventResetMode.AutoReset,
            name: _showWindowEventName);
        // The event starts unsignalled and auto-resets, so each set from another launch releases
        // the wait once. With no timeout and executeOnlyOnce false, the registration re-arms after
        // every signal. The callback runs on a thread-pool thread, not the UI thread.
        _showWindowWait = ThreadPool.RegisterWaitForSingleObject(
            _showWindowEvent,
            static (state, _) =>
            {
                // The lambda is static, so the view model arrives through the state argument
                // instead of a capture.
                var shellViewModel = (MainWindowViewModel)state!;
                Log.Information("Second launch detected; bringing the main window forward");
                shellViewModel.ShowMainWindow();
            },
            shellVm,
            Timeout.Infinite,
            executeOnlyOnce: false);

        // Kick off async init after the window is shown.
        _ = shellVm.InitializeAsync();

        // A credential the server refused while the booth was running sends the station
        // back through sign-in.
        _host.Services.GetRequiredService<SignInStatusService>().SignInAgainRequested += (_, _) =>
            shellVm.ShowSignInAgainAsync();

        // After boot, check if the previous run left a row marked running and end it cleanly so the next event can start.
        _ = Task.Run(() => EndEventLeftRunningAsync(_host.Services));
    }

    /// <summary>
    /// Logs the failure as fatal, shows a message built from the exception, and exits with code 1.
    /// A failure to show the message is only logged, so the shutdown still happens.
    /// </summary>
    private void ExitAfterStartupFailure(Exception ex)
    {
        Log.Fatal(ex, "SysaVan could not start");

        try
        {
            MessageBox.Show(
                StartupFailureMessage.For(ex),
                "SysaVan",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
        catch (Exception showEx)
        {
            Log.Warning(showEx, "Failed to show the startup-failure message");
        }

        Shutdown(exitCode: 1);
    }

    // Ends an event a previous run left with status 'running' (a crash, or a shutdown
    // that skipped the normal end), so the next event can start.
    private static async Task EndEventLeftRunningAsync(IServiceProvider services)
    {
        try
        {
            // Runs on a thread-pool thread through StartBooth's Task.Run, so its await uses
            // ConfigureAwait(false) and nothing here touches the UI.
            var sessions = services.GetRequiredService<IEventSessionService>();
            var ended = await sessions.EndLeftRunningAsync(CancellationToken.None).ConfigureAwait(false);
            // A null result means no event was left running, and nothing is logged.
            if (ended is not null)
            {
                Log.Information(
                    "Launch: event {EventId} was still running when the booth closed; it's ended, Home shows",
                    ended);
            }
        }
        catch (Exception ex)
        {
            // Swallowed after logging, so the fire-and-forget task never faults.
            Log.Error(ex, "Launch: ending the event left running failed");
        }
    }

    /// <summary>
    /// base.OnSessionEnding raises the SessionEnding event, where a handler may set Cancel. The
    /// flag is read only after that, so a cancelled logoff does not count as a session end.
    /// </summary>
    protected override void OnSessionEnding(SessionEndingCancelEventArgs e)
    {
        base.OnSessionEnding(e);
        _windowsSessionEnding = !e.Cancel;
    }

    /// <summary>
    /// Runs for every Shutdown, including relaunch-task, second-instance and hardware-check exits.
    /// The checks on each step keep runs that never reached the booth from writing the mark or
    /// stopping a host.
    /// </summary>
    protected override void OnExit(ExitEventArgs e)
    {
        Log.Information("SysaVan shutting down with exit code {ExitCode}", e.ApplicationExitCode);

        // Only deliberate exits write the clean-exit mark; the relaunch task keys off it
        // to bring SysaVan back after a crash. Skipped at session end so Windows
        // shutting everything down doesn't count as closing SysaVan.
        if (_singleInstanceOwned && !_windowsSessionEnding && _dataDirectory is not null)
        {
            try
            {
                RelaunchCheck.MarkCleanExit(_dataDirectory);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                Log.Warning(ex, "Couldn't write the clean-exit mark");
            }
        }

        // Copied into a local so the background stop works on the host as it was when exit began.
        var host = _host;
        // The host is stopped on a thread-pool thread while the UI thread sits in a nested
        // dispatcher frame. Blocking the UI thread with a plain wait would stall any stop step
        // that needs the dispatcher. PushFrame keeps processing messages until the finally clears
        // Continue.
        var pumpFrame = new DispatcherFrame();
        _ = Task.Run(async () =>
        {
            try
            {
                if (host is not null)
                {
                    // StopAsync cancels its token after two seconds. Disposing afterwards releases
                    // the container's singletons.
                    await host.StopAsync(TimeSpan.FromSeconds(2)).ConfigureAwait(false);
                    // DisposeAsync is preferred when the host supports it, so async-disposable
                    // services are released properly.
                    if (host is IAsyncDisposable asyncDisposable)
                        await asyncDisposable.DisposeAsync().ConfigureAwait(false);
                    else
                        host.Dispose();
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error stopping host");
            }
            finally
            {
                // In finally so the frame ends even when stopping throws; otherwise PushFrame
                // would never return and exit would hang.
                pumpFrame.Continue = false;
            }
        });
        // Pump the dispatcher until the host stop + DI dispose finish, so hosted services
        // release before the process exits.
        Dispatcher.PushFrame(pumpFrame);

        // Serilog is flushed only after the host has stopped, so the services' own shutdown lines
        // are written. Disposing the Sentry handle afterwards flushes its queue.
        Log.CloseAndFlush();
        _sentryHandle?.Dispose();
        // Unregistered before the event is disposed, so the thread pool stops waiting on a handle
        // that is about to close.
        _showWindowWait?.Unregister(null);
        _showWindowWait = null;
        _showWindowEvent?.Dispose();
        _showWindowEvent = null;
        // Only the instance that created the mutex releases it.
        if (_singleInstanceOwned)
        {
            try
            {
                // ReleaseMutex works only on the thread that owns the mutex, which here is the UI
                // thread that created it in OnStartup. ApplicationException means this thread does
                // not hold it.
                _singleInstanceMutex?.ReleaseMutex();
            }
            catch (ApplicationException)
            {
                // The owning thread already released it; nothing to do on shutdown.
            }
            _singleInstanceMutex?.Dispose();
            _singleInstanceMutex = null;
        }

        base.OnExit(e);
    }

    // Boot mode question gets answered before the host begins: the host's
    // synchronous constructors see the mode read from the settings file.
    private static IHost BuildHost(IConfigurationRoot config, IAppPaths paths, BoothMode bootMode)
    {
        // CreateApplicationBuilder adds its own default configuration sources and logging
        // providers; the next lines remove both.
        var builder = Host.CreateApplicationBuilder();
        // The sources are cleared so the host uses only the configuration built in OnStartup, with
        // the same files, environment and SYSAVAN_ prefix.
        builder.Configuration.Sources.Clear();
        // Adds the prebuilt configuration as a single source, so keys resolve the same inside
        // services as they did in OnStartup.
        builder.Configuration.AddConfiguration(config);

        builder.Logging.ClearProviders();
        // Every ILogger<T> the container hands out writes through the same Serilog logger, with
        // its file sink and, when on, its Sentry sink.
        builder.Logging.AddSerilog(Log.Logger);

        ConfigureBoothServices(builder.Services, builder.Configuration, paths, bootMode);
        return builder.Build();
    }

    // Application wiring, on the host's own builder APIs.
    internal static IServiceCollection ConfigureBoothServices(
        IServiceCollection services,
        IConfiguration config,
        IAppPaths paths,
        BoothMode bootMode = BoothMode.Online)
    {
        // Registers the instance that was passed in, so services share the paths OnStartup built.
        // The method returns the same collection, and bootMode is Online when it is omitted.
        services.AddSingleton(paths);
        services.AddSingleton<IInstallIdProvider, InstallIdProvider>();
        services.AddSingleton<ITokenStore, DpapiTokenStore>();
        services.AddSingleton<ISettingsStore, JsonFileSettingsStore>();
        services.AddSingleton<IOfflineWifiPasswordStore, OfflineWifiPasswordStore>();
        services.AddSingleton<IExternalUrlOpener, ExternalUrlOpener>();
        services.AddSingleton<IFolderPicker, OpenFolderDialogPicker>();
        services.AddSingleton<IFolderLauncher, ExplorerFolderLauncher>();
        services.AddSingleton<IConfirmationDialogService, StyledConfirmationDialogService>();
        services.AddSingleton<IAutoStartProvider, RegistryRunKeyAutoStartProvider>();
        services.AddSingleton(TimeProvider.System);
        services.AddSingleton<IClipboardService, WpfClipboardService>();
        services.AddSingleton<IFileSaveDialogService, WpfFileSaveDialogService>();
        services.AddSingleton<IQrCodeRenderer, QrCoderQrCodeRenderer>();

        // System tray icon + toast notifier.
        services.AddSingleton<TaskbarIconRegistry>();
        services.AddSingleton<IToastNotifier, TaskbarIconToastNotifier>();
        services.AddHostedService<TrayIconHostedService>();
        services.AddSingleton<BoothNotificationBus>();
        services.AddSingleton<SubscriptionStatusService>();
        services.AddSingleton<SignInStatusService>();

        // Bearer attachment for the authenticated booth client: the current token plus the installation id from
        // the shared InstallIdProvider.
        services.AddSingleton<IAuthHeaderProvider>(sp =>
        {
            var tokens = sp.GetRequiredService<ITokenStore>();
            var installIds = sp.GetRequiredService<IInstallIdProvider>();
            // When AuthHeaderProvider invokes this delegate, it blocks on the install-id lookup
            // and returns the id synchronously.
            return new AuthHeaderProvider(tokens, () => installIds.GetOrCreateAsync(CancellationToken.None).GetAwaiter().GetResult());
        });
        // Message handlers are registered as transient because the HTTP client factory builds a
        // fresh handler pipeline per handler lifetime and must not reuse instances.
        services.AddTransient<AuthTokenHandler>();
        services.AddTransient<BoothHttpStatusHandler>();

        // Periodically report the device's state.
        services.AddHostedService<HeartbeatHostedService>();

        // When Api:BaseUrl is missing, a built-in default is used. A missing or empty timeout
        // means 30 seconds.
        var apiBase = config["Api:BaseUrl"] ?? "https://api.booth-cloud.example";
        var requestTimeoutSeconds = config.GetValue<int?>("Api:RequestTimeoutSeconds") ?? 30;
        // Every client below sends this user agent, carrying AppVersion.Current.
        var userAgent = $"SysaVan-Windows/{AppVersion.Current}";

        services.AddHttpClient("SysaVan.Pairing", client =>
        {
            // A base address without a trailing slash loses its last path segment when combined
            // with a relative request path, so the slash is added here.
            client.BaseAddress = new Uri(EnsureTrailingSlash(apiBase));
            client.Timeout = TimeSpan.FromSeconds(requestTimeoutSeconds);
            client.DefaultRequestHeaders.UserAgent.ParseAdd(userAgent);
            client.DefaultRequestHeaders.Accept.Add(
                new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
        });

        // Handlers run in the order they are added: AuthTokenHandler sees each request first, then
        // BoothHttpStatusHandler, then the primary handler. Responses pass back through them in
        // reverse.
        services.AddHttpClient("SysaVan.Authenticated", client =>
        {
            client.BaseAddress = new Uri(EnsureTrailingSlash(apiBase));
            client.Timeout = TimeSpan.FromSeconds(requestTimeoutSeconds);
            client.DefaultRequestHeaders.UserAgent.ParseAdd(userAgent);
            client.DefaultRequestHeaders.Accept.Add(
                new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
        })
        .AddHttpMessageHandler<AuthTokenHandler>()
        .AddHttpMessageHandler<BoothHttpStatusHandler>();

        // The health client has its own short timeout, 3 seconds by default, no JSON Accept
        // header, and none of the auth handlers.
        var healthTimeoutSeconds = config.GetValue<int?>("Connectivity:ProbeTimeoutSeconds") ?? 3;
        services.AddHttpClient("SysaVan.Health", client =>
        {
            client.BaseAddress = new Uri(EnsureTrailingSlash(apiBase));
            client.Timeout = TimeSpan.FromSeconds(healthTimeoutSeconds);
            client.DefaultRequestHeaders.UserAgent.ParseAdd(userAgent);
        });

        services.AddSingleton<IPairingApiClient, PairingApiClient>();
        services.AddSingleton<SysaVan.Booth.Services.Connectivity.IHealthApiClient, SysaVan.Booth.Services.Connectivity.HealthApiClient>();
        services.AddSingleton<IDeviceEventsApiClient, DeviceEventsApiClient>();

        // No base address is set, so each request needs an absolute URI. The timeout is fixed at
        // 15 seconds.
        services.AddHttpClient("SysaVan.Updates", client =>
        {
            client.Timeout = TimeSpan.FromSeconds(15);
            client.DefaultRequestHeaders.UserAgent.ParseAdd(userAgent);
        });
        services.AddSingleton<UpdateNotice>();
        services.AddSingleton<UpdateCheckService>();
        // The concrete type is registered once, and the hosted-service registration forwards to it
        // through GetRequiredService. The instance the app resolves is therefore the one the host
        // starts and stops. Registering the type twice would build two copies.
        services.AddHostedService<UpdateCheckService>(sp => sp.GetRequiredService<UpdateCheckService>());

        services.AddSingleton<ConnectivityService>();
        services.AddSingleton<IConnectivityProvider>(sp => sp.GetRequiredService<ConnectivityService>());
        services.AddHostedService<ConnectivityService>(sp => sp.GetRequiredService<ConnectivityService>());

        // Registered through a factory, so the database opens on the first resolve, not at
        // registration.
        services.AddSingleton<IDeviceDatabase>(sp => DeviceDatabase.Open(
            sp.GetRequiredService<IAppPaths>(),
            sp.GetRequiredService<ILogger<DeviceDatabase>>(),
            sp.GetRequiredService<ILogger<SchemaMigrator>>()));
        services.AddSingleton<IUploadQueueRepository, UploadQueueRepository>();
        services.AddSingleton<IShareQueueRepository, ShareQueueRepository>();
        services.AddSingleton<IEventSessionRepository, EventSessionRepository>();
        services.AddSingleton<IPrintQueueRepository, PrintQueueRepository>();
        services.AddSingleton<IPrinterConfigRepository, PrinterConfigRepository>();
        services.AddSingleton<IRemovedMediaRepository, RemovedMediaRepository>();
        services.AddSingleton<IRemovedMediaApplier, RemovedMediaApplier>();
        services.AddSingleton<ICarryoverCoordinator, CarryoverCoordinator>();
        services.AddTransient<PendingQueueViewModel>();

        services.AddSingleton<IFfprobeDimensionExtractor, FfprobeDimensionExtractor>();
        services.AddSingleton<ILocalMediaKeyComputer, LocalMediaKeyComputer>();

        services.AddSingleton<IWatchFolderService, WatchFolderService>();

        services.AddSingleton<UploadQueueObserver>();
        services.AddSingleton<IUploadQueueObserver>(sp => sp.GetRequiredService<UploadQueueObserver>());
        services.AddSingleton<UploadQueuePublisher>();
        services.AddSingleton<IUploadQueuePublisher>(sp => sp.GetRequiredService<UploadQueuePublisher>());

        services.AddSingleton<EventSessionService>();
        services.AddSingleton<IEventSessionService>(sp => sp.GetRequiredService<EventSessionService>());
        // One EventSessionService instance answers both as the event session service and as the
        // upload engine's gate.
        services.AddSingleton<IUploadEngineGate>(sp => sp.GetRequiredService<EventSessionService>());

        // The mode read before the host existed is passed in as the store's starting mode.
        services.AddSingleton<IBoothModeStore>(sp => new BoothModeStore(
            sp.GetRequiredService<ISettingsStore>(),
            sp.GetRequiredService<IEventSessionService>(),
            bootMode,
            sp.GetRequiredService<ILogger<BoothModeStore>>()));
        // The Func resolves the store at call time, so consumers can take it without resolving it
        // during their own construction.
        services.AddSingleton<Func<IBoothModeStore>>(sp => () => sp.GetRequiredService<IBoothModeStore>());

        services.AddSingleton<IHeartbeatStateProvider, HeartbeatStateProvider>();

        services.AddSingleton<IDeviceMediaApiClient, DeviceMediaApiClient>();
        services.AddSingleton<UploadUrlAsks>();
        services.AddSingleton<IConnectionTestService, ConnectionTestService>();
        services.AddSingleton<IDeviceShareApiClient, DeviceShareApiClient>();

        // Media transfers get five-minute timeouts and no base address, so each request carries a
        // full URI.
        services.AddHttpClient("SysaVan.S3Upload", client =>
        {
            client.Timeout = TimeSpan.FromMinutes(5);
            client.DefaultRequestHeaders.UserAgent.ParseAdd(userAgent);
        });
        services.AddSingleton<IS3UploadClient, S3UploadClient>();
        services.AddHttpClient("SysaVan.S3Download", client =>
        {
            client.Timeout = TimeSpan.FromMinutes(5);
            client.DefaultRequestHeaders.UserAgent.ParseAdd(userAgent);
        });

        services.AddSingleton<UploadThroughputTracker>();
        services.AddSingleton<IUploadThroughputProvider>(sp => sp.GetRequiredService<UploadThroughputTracker>());

        services.AddSingleton<UploadEngineWakeSignal>();
        services.AddSingleton<IUploadEngineWaker>(sp => sp.GetRequiredService<UploadEngineWakeSignal>());
        services.AddHostedService<UploadEngineHostedService>();

        services.AddSingleton<ShareRelayWakeSignal>();
        services.AddSingleton<IShareRelayWaker>(sp => sp.GetRequiredService<ShareRelayWakeSignal>());
        services.AddHostedService<ShareRelayHostedService>();
        services.AddHostedService<SharePiiPurgerHostedService>();

        services.AddSingleton<PrintWorkerWakeSignal>();
        services.AddSingleton<IPrintWorkerWaker>(sp => sp.GetRequiredService<PrintWorkerWakeSignal>());
        services.AddSingleton<AutoPrintWakeSignal>();
        services.AddSingleton<IAutoPrintWaker>(sp => sp.GetRequiredService<AutoPrintWakeSignal>());
        services.AddSingleton<IPrintRequestEnqueuer, PrintRequestEnqueuer>();
        services.AddTransient<PrintPhotosViewModel>();

        services.AddSingleton<EventExportSource>();
        services.AddSingleton<EventExporter>();
        services.AddTransient<ExportPhotosViewModel>();

        services.AddSingleton<IFolderCopies, FolderCopies>();
        services.AddSingleton<FolderCopier>();
        services.AddSingleton<FolderCopyService>();
        services.AddSingleton<IFolderCopyStatuses>(sp => sp.GetRequiredService<FolderCopyService>());
        services.AddHostedService(sp => sp.GetRequiredService<FolderCopyService>());
        services.AddTransient<FolderCopiesViewModel>();

        services.AddSingleton<INewDesignFiles, NewDesignFiles>();
        services.AddSingleton<INewDesignMaker, NewDesignMaker>();
        services.AddSingleton<INewDesignUploads, NewDesignUploads>();
        services.AddTransient<NewDesignViewModel>();

        services.AddSingleton<ISpoolerGateway, SystemPrintingSpoolerGateway>();
        services.AddSingleton<IPrintJobSubmitter, GdiPrintJobSubmitter>();
        services.AddSingleton<IInstalledPrintersProvider, InstalledPrintersProvider>();
        services.AddSingleton<IPrinterDriverSettings, WinspoolPrinterDriverSettings>();
        services.AddHostedService<PrintWorkerHostedService>();
        services.AddHostedService<AutoPrintHostedService>();

        services.AddCaptureServices();

        services.AddSingleton<ISyncManifestStore, SyncManifestStore>();
        services.AddSingleton<IDeviceSyncApiClient, DeviceSyncApiClient>();
        services.AddSingleton<IBrandingAssetDownloader, BrandingAssetDownloader>();
        // ActivatorUtilities fills the other constructor arguments from the container, while the
        // Func<bool> is passed explicitly. That function reads SubscriptionStatusService's
        // IsLapsed each time it is called.
        services.AddSingleton<ISyncService>(sp => ActivatorUtilities.CreateInstance<RealSyncService>(
            sp,
            new Func<bool>(() => sp.GetRequiredService<SubscriptionStatusService>().IsLapsed)));
        services.AddSingleton<EventVersionSignal>();
        services.AddSingleton<EventRefreshSignal>();
        services.AddHostedService<RunningEventRefresh>();

        services.AddSingleton<IDeviceMediaVariantsApiClient, DeviceMediaVariantsApiClient>();
        services.AddSingleton<IVariantMediaRepository, VariantMediaRepository>();
        services.AddSingleton<IMediaVariantDownloader, MediaVariantDownloader>();

        services.AddSingleton<IDeviceMediaTransformFailuresApiClient, DeviceMediaTransformFailuresApiClient>();
        services.AddSingleton<ITransformFailureStore, TransformFailureStore>();

        services.AddSingleton<IDeviceAiVideoStatesApiClient, DeviceAiVideoStatesApiClient>();

        services.AddSingleton<IDiagnosticsExporter, DiagnosticsExporter>();

        services.AddSingleton<MainWindowViewModel>();
        services.AddTransient<LoadingViewModel>();
        services.AddSingleton<HomeViewModel>();
        services.AddTransient<PairingViewModel>();
        services.AddSingleton<SettingsViewModel>();
        services.AddTransient<OnlineWizardViewModel>();
        services.AddTransient<OfflineWizardViewModel>();
        services.AddTransient<SetupGuideViewModel>();
        // Settings' printer editor and auto-print card; they log through a plain ILogger, as when the
        // wizard and the dashboard make their own.
        services.AddTransient(sp => ActivatorUtilities.CreateInstance<PrinterConfigEditorViewModel>(
            sp, sp.GetRequiredService<ILogger<PrinterConfigEditorViewModel>>()));
        services.AddTransient(sp => ActivatorUtilities.CreateInstance<EventAutoPrintCardViewModel>(
            sp, sp.GetRequiredService<ILogger<EventAutoPrintCardViewModel>>()));

        // Network profile detection
        services.AddSingleton<ComFirewallProfileReader>();
        services.AddSingleton<IFirewallProfileReader, NlmNetworkProfileReader>();
        services.AddSingleton<NetworkProfileMonitorService>();
        services.AddSingleton<INetworkProfileProvider>(sp => sp.GetRequiredService<NetworkProfileMonitorService>());
        services.AddHostedService(sp => sp.GetRequiredService<NetworkProfileMonitorService>());
        services.AddSingleton<IWifiInfoProvider, NetshWifiInfoProvider>();
        services.AddSingleton<INetworkAddressProvider, NetworkAddressProvider>();
        services.AddSingleton<IQrCodeBuilder, QrCodeBuilder>();
        services.AddTransient<ActiveEventDashboardViewModel>();
        services.AddTransient<OfflineActiveDashboardViewModel>();

        services.AddSingleton<TrayIconViewModel>();

        // Each factory resolves at call time. The transient view models come out new on every
        // call, while HomeViewModel and SettingsViewModel come back as the same singleton each
        // time.
        services.AddSingleton<Func<LoadingViewModel>>(sp => () => sp.GetRequiredService<LoadingViewModel>());
        services.AddSingleton<Func<HomeViewModel>>(sp => () => sp.GetRequiredService<HomeViewModel>());
        services.AddSingleton<Func<PairingViewModel>>(sp => () => sp.GetRequiredService<PairingViewModel>());
        services.AddSingleton<Func<SettingsViewModel>>(sp => () => sp.GetRequiredService<SettingsViewModel>());
        services.AddSingleton<Func<OnlineWizardViewModel>>(sp => () => sp.GetRequiredService<OnlineWizardViewModel>());
        services.AddSingleton<Func<OfflineWizardViewModel>>(sp => () => sp.GetRequiredService<OfflineWizardViewModel>());
        services.AddSingleton<Func<ActiveEventDashboardViewModel>>(sp => () => sp.GetRequiredService<ActiveEventDashboardViewModel>());
        services.AddSingleton<Func<OfflineActiveDashboardViewModel>>(sp => () => sp.GetRequiredService<OfflineActiveDashboardViewModel>());
        services.AddSingleton<Func<SetupGuideViewModel>>(sp => () => sp.GetRequiredService<SetupGuideViewModel>());

        // A singleton, so the window StartBooth shows is the one any later resolve returns.
        services.AddSingleton<MainWindow>();

        // Local HTTP relay server + mDNS advertiser.
        services.AddSingleton<INetworkInterfaceEnumerator, SystemNetworkInterfaceEnumerator>();
        services.AddSingleton<ILanInterfaceResolver, LanInterfaceResolver>();
        services.AddSingleton<KestrelEndpointInfo>();
        services.AddSingleton<IKestrelEndpointInfo>(sp => sp.GetRequiredService<KestrelEndpointInfo>());
        services.AddSingleton<LocalStationAddress>();
        services.AddSingleton<MediaFeedSignal>();
        services.AddSingleton<IMediaFeedSignal>(sp => sp.GetRequiredService<MediaFeedSignal>());
        services.AddSingleton<IStationSessionStore, SqliteStationSessionStore>();
        services.AddSingleton<IVideoFrameExtractor, FfmpegVideoFrameExtractor>();
        services.AddSingleton<IThumbnailGenerator, ImageSharpThumbnailGenerator>();
        services.AddSingleton<ThumbnailCache>();
        services.AddSingleton<IThumbnailCache>(sp => sp.GetRequiredService<ThumbnailCache>());
        // One ThumbnailCache instance serves both the cache and the media-source interfaces.
        services.AddSingleton<IMediaSourceResolver>(sp => sp.GetRequiredService<ThumbnailCache>());
        services.AddSingleton<IPhotoImageLoader, PhotoImageLoader>();
        services.AddSingleton<IBlurhashEncoder, BlurhashEncoder>();
        services.AddSingleton<ITrialStampService, TrialStampService>();
        services.AddSingleton<ITrialWatermarkState, TrialWatermarkState>();
        services.AddHostedService<TrialStampWarmer>();
        services.AddSingleton<ICaptureEnabledState, CaptureEnabledState>();
        services.AddSingleton<MediaServerDeps>();
        services.AddSingleton<ShareServerDeps>();
        services.AddSingleton<PrintServerDeps>();
        // Hosted services start in the order they are registered, so the local server starts after
        // the workers above and before the mDNS advertiser.
        services.AddHostedService<KestrelHostedService>();
        services.AddSingleton<IMdnsAdvertiser, MakaretuMdnsAdvertiser>();
        services.AddHostedService<MdnsAdvertiserHostedService>();

        services.AddHostedService<MediaVariantsPollingService>();

        return services;
    }

    // Stamped onto every Sentry event. Read lazily at send time rather than captured
    // now, since none of these are known until a pairing, an event, a connectivity
    // probe, or the upload queue has run.
    internal static Func<IEnumerable<KeyValuePair<string, string?>>> BoothTagsFor(IServiceProvider services)
    {
        // Each service is resolved once with GetService, so a missing registration gives null
        // instead of throwing. The returned function then reads current values from these
        // instances every time it runs.
        var tokens = services.GetService<ITokenStore>();
        var session = services.GetService<IEventSessionService>();
        var mode = services.GetService<IBoothModeStore>();
        var connectivity = services.GetService<IConnectivityProvider>();
        var queue = services.GetService<IUploadQueueObserver>();
        // A fresh array is built on each call. A tag is null when its provider is missing or its
        // value is not yet known.
        return () => new KeyValuePair<string, string?>[]
        {
            new("device_id", tokens?.Current?.DeviceId),
            new("company_id", tokens?.Current?.CompanyId),
            new("event_id", session?.CurrentEventId),
            new("booth_mode", mode?.Current.ToString()),
            // "No provider" and "offline" are different answers worth telling apart.
            new("online", connectivity is null ? null : connectivity.IsOnline ? "yes" : "no"),
            // Same "no provider" vs "zero" split as above.
            new("uploads_waiting", queue?.Current.UploadActive.ToString(System.Globalization.CultureInfo.InvariantCulture)),
            new("uploads_failed", queue?.Current.UploadFailed.ToString(System.Globalization.CultureInfo.InvariantCulture)),
            new("shares_waiting", queue?.Current.ShareActive.ToString(System.Globalization.CultureInfo.InvariantCulture)),
        };
    }

    /// <summary>
    /// Skips Sentry entirely when Sentry:Dsn is missing or blank. Otherwise the returned handle is
    /// disposed in OnExit.
    /// </summary>
    private static IDisposable? InitializeSentry(IConfigurationRoot config, string environment)
    {
        // A whitespace-only DSN counts as missing.
        var dsn = config["Sentry:Dsn"];
        if (string.IsNullOrWhiteSpace(dsn))
        {
            return null;
        }

        return SentrySdk.Init(o =>
        {
            o.Dsn = dsn;
            o.Release = AppVersion.Current;
            // Sentry:Environment, when set, overrides the name taken from DOTNET_ENVIRONMENT.
            o.Environment = config["Sentry:Environment"] ?? environment;
            o.AutoSessionTracking = true;
            // Keeps the SDK from attaching user data on its own; scrubbing is left to the
            // SentryPrivacy callbacks.
            o.SendDefaultPii = false;
            o.AttachStacktrace = true;
            o.SetBeforeSend(SentryPrivacy.BeforeSend);
            o.SetBeforeBreadcrumb(SentryPrivacy.BeforeBreadcrumb);
        });
    }

    /// <summary>
    /// Creates the log folder and writes a daily rolling file through the scrubbing formatter.
    /// booth-.log gets the date inserted into its name, and a file also rolls at 50 MiB (52,428,800
    /// bytes). The retention limit of 14 counts size-rolled files too, so heavy logging keeps fewer
    /// than 14 days.
    /// </summary>
    private static Serilog.Core.Logger BuildSerilogLogger(string logsDir, string environment, bool sentryEnabled)
    {
        Directory.CreateDirectory(logsDir);

        // Quiet the noisy sources before the enrichers and sinks are added.
        var configuration = SerilogNoiseFilter.ApplyQuietSources(new LoggerConfiguration()
            .MinimumLevel.Information())
            .Enrich.FromLogContext()
            .Enrich.WithProperty("Application", "SysaVan.Booth")
            .Enrich.WithProperty("Version", AppVersion.Current)
            .Enrich.WithProperty("Environment", environment)
            .WriteTo.File(
                formatter: ScrubbingTextFormatter.Default(),
                path: Path.Combine(logsDir, "booth-.log"),
                rollingInterval: RollingInterval.Day,
                retainedFileCountLimit: 14,
                fileSizeLimitBytes: 50L * 1024 * 1024,
                rollOnFileSizeLimit: true);

        if (sentryEnabled)
        {
            // Information and above become breadcrumbs, while only Error and Fatal become Sentry
            // events.
            configuration = configuration.WriteTo.Sentry(o =>
            {
                o.MinimumBreadcrumbLevel = LogEventLevel.Information;
                o.MinimumEventLevel = LogEventLevel.Error;
                o.InitializeSdk = false; // already initialised above
            });
        }

        return configuration.CreateLogger();
    }

    /// <summary>
    /// Appends a slash only when one is missing: a base ending in /v1 becomes /v1/, so a request
    /// for devices resolves to /v1/devices instead of /devices.
    /// </summary>
    private static string EnsureTrailingSlash(string baseUrl)
        => baseUrl.EndsWith('/') ? baseUrl : baseUrl + "/";

    private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        // The guard decides both whether this exception is absorbed and whether a toast goes with
        // it.
        if (_uiExceptionGuard.ShouldHandle(e.Exception, out var showToast))
        {
            Log.Error(e.Exception, "Unhandled exception on a screen; booth kept running");
            // Marking it handled keeps the dispatcher and the booth running.
            e.Handled = true;

            if (showToast)
            {
                try
                {
                    // The toast is optional: the host may be null, and the notifier may be
                    // missing.
                    _host?.Services.GetService<IToastNotifier>()
                        ?.Show("Something went wrong", "The event keeps running.");
                }
                catch (Exception toastEx)
                {
                    Log.Warning(toastEx, "Failed to show the screen-error toast");
                }
            }

            return;
        }

        // Handled stays false on this path, so WPF rethrows after this handler and the process
        // ends. The AppDomain handler may then run too.
        Log.Fatal(e.Exception, "Unhandled exception on the WPF UI dispatcher");
        // Surface the crash to the operator too: without this a booth in unattended use
        // just quietly stops.
        ShowFatalNoticeOnce();
        // Blocks the UI thread for up to five seconds so Sentry can send the fatal event before
        // the process ends.
        SentrySdk.FlushAsync(TimeSpan.FromSeconds(5)).GetAwaiter().GetResult();
    }

    /// <summary>
    /// Logs the failure, shows the notice only when the runtime is terminating, flushes Sentry, and
    /// closes Serilog on terminating failures.
    /// </summary>
    private static void OnAppDomainUnhandledException(object sender, UnhandledExceptionEventArgs e)
    {
        if (e.ExceptionObject is Exception ex)
        {
            Log.Fatal(ex, "Unhandled exception on a non-UI thread (terminating: {IsTerminating})", e.IsTerminating);
        }
        else
        {
            // ExceptionObject can be something other than an Exception, so it is logged as a
            // property instead.
            Log.Fatal("Unhandled non-Exception object on a non-UI thread: {Exception}", e.ExceptionObject);
        }

        // A non-terminating failure is only logged and flushed; no dialog is shown.
        if (e.IsTerminating)
        {
            // The process is about to exit: tell the operator what happened.
            ShowFatalNoticeOnce();
        }

        // Even on non-terminating unhandled exceptions (background threads, ThreadPool), block on the flush so the event lands before the runtime continues.
        SentrySdk.FlushAsync(TimeSpan.FromSeconds(5)).GetAwaiter().GetResult();

        // On a terminating exception we must close Serilog here. OnExit doesn't run on
        // unhandled terminal exceptions, and without CloseAndFlush the file/Sentry
        // sinks stay buffered and the fatal's stack trace is lost.
        if (e.IsTerminating)
        {
            // Runs after the Sentry flush, so the sinks' last events are written before the
            // process ends.
            Log.CloseAndFlush();
        }
    }

    /// <summary>
    /// Set once the first notice closes or fails, and never reset. Any later caller therefore
    /// returns at once instead of blocking.
    /// </summary>
    private static readonly ManualResetEventSlim _fatalNoticeDone = new(initialState: false);

    private static void ShowFatalNoticeOnce()
    {
        // Exactly one caller shows the notice; a second fatal event waits for it to close
        // rather than flushing mid-dialog.
        if (Interlocked.Exchange(ref _fatalNoticeShown, 1) == 1)
        {
            // Another caller is showing the notice; wait until it closes.
            _fatalNoticeDone.Wait();
            return;
        }

        try
        {
            // The exception's thread may not be able to raise a dialog: show it on a
            // dedicated STA thread.
            var dialogThread = new Thread(() =>
            {
                try
                {
                    MessageBox.Show(
                        FatalNoticeText,
                        "SysaVan",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error,
                        MessageBoxResult.OK,
                        MessageBoxOptions.DefaultDesktopOnly);
                }
                catch
                {
                    // No desktop (a service style session): a dialog cannot be shown,
                    // and the original failure still needs to reach the log and Sentry.
                }
            });
            // MessageBox needs an STA thread, and the fatal handlers may run on MTA threads such
            // as thread-pool threads.
            dialogThread.SetApartmentState(ApartmentState.STA);
            dialogThread.Start();
            // Join blocks the calling handler until the operator dismisses the dialog, so the
            // flush and exit wait for it.
            dialogThread.Join();
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Failed to show the crash notice");
        }
        finally
        {
            // In finally, so waiting callers are released even when the dialog thread could not
            // start.
            _fatalNoticeDone.Set();
        }
    }

    /// <summary>
    /// Logged at Error and not treated as fatal; the app keeps running.
    /// </summary>
    private static void OnUnobservedTaskException(object? sender, UnobservedTaskExceptionEventArgs e)
    {
        Log.Error(e.Exception, "Unobserved task exception");
        // Marks the exception observed, so the runtime treats it as handled even where unobserved
        // task exceptions are set to end the process.
        e.SetObserved();
    }
}
