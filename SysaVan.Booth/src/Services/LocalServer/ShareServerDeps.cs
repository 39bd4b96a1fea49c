/*
 * Bundles the upload-queue publisher, share waker, settings store and device share API client into
 * one positional record with value equality.
 */
using SysaVan.Booth.Services.Share;
using SysaVan.Booth.Services.Upload;

namespace SysaVan.Booth.Services.LocalServer;

public sealed record ShareServerDeps(
    IUploadQueuePublisher Publisher,
    IShareRelayWaker ShareWaker,
    ISettingsStore SettingsStore,
    IDeviceShareApiClient DeviceShareApi);
