namespace SysaVan.Booth.Services;

/// <summary>
/// App-wide notices between services and the shell: the subscription or the sign-in came back,
/// the booth was unpaired or revoked, the device record changed. Handlers may run off the UI thread.
/// </summary>
public sealed class BoothNotificationBus
{
    public event EventHandler? SubscriptionRecovered;
    public event EventHandler? SignInRecovered;
    public event EventHandler? Unpaired;
    public event EventHandler? DeviceRevoked;
    public event EventHandler? DeviceMetadataChanged;

    public void PublishSubscriptionRecovered() => SubscriptionRecovered?.Invoke(this, EventArgs.Empty);
    public void PublishSignInRecovered() => SignInRecovered?.Invoke(this, EventArgs.Empty);
    public void PublishUnpaired() => Unpaired?.Invoke(this, EventArgs.Empty);
    public void PublishDeviceRevoked() => DeviceRevoked?.Invoke(this, EventArgs.Empty);
    public void PublishDeviceMetadataChanged() => DeviceMetadataChanged?.Invoke(this, EventArgs.Empty);
}
