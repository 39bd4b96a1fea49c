namespace SysaVan.CameraWorker.Drivers;

/// <summary>Operation result carrying a typed payload on success.</summary>
/// <typeparam name="T">The payload type for successful operations.</typeparam>
internal sealed class DriverResult<T> : DriverResult
{
    /// <summary>
    /// Private constructor keeps payloads limited to Success; busy and failed results always carry
    /// default.
    /// </summary>
    private DriverResult(DriverStatus status, T? value, string? code, string? message)
        : base(status, code, message) => Value = value;

    /// <summary>The successful operation payload; default for failures and busy rejections.</summary>
    public T? Value { get; }

    /// <summary>Create a successful result with its payload.</summary>
    /// <param name="value">The operation payload.</param>
    /// <returns>The successful driver result.</returns>
    public static DriverResult<T> Success(T value) =>
        new(DriverStatus.Ok, value, null, null);

    /// <summary>Create a busy rejection that intentionally has no payload.</summary>
    /// <returns>The busy driver result.</returns>
    public static new DriverResult<T> Busy() =>
        new(DriverStatus.Busy, default, "busy", "The camera is busy");

    /// <summary>Create a failed result with the same code/message contract as the non-generic result.</summary>
    /// <param name="code">The failure code.</param>
    /// <param name="message">The diagnostic message.</param>
    /// <returns>The failed driver result.</returns>
    public static new DriverResult<T> Fail(string? code, string? message) =>
        new(DriverStatus.Failed, default, code, message);
}
