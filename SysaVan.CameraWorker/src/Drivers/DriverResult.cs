namespace SysaVan.CameraWorker.Drivers;

/// <summary>Outcome of a driver operation: Ok / Failed (with code and message) / Busy (operation already underway).</summary>
internal class DriverResult
{
    /// <summary>The shared success value for operations that return no payload.</summary>
    public static readonly DriverResult Ok = new(DriverStatus.Ok, null, null);

    /// <summary>The shared busy result for operations that return no payload.</summary>
    public static readonly DriverResult Busy = new(DriverStatus.Busy, "busy", "The camera is busy");

    /// <summary>
    /// Protected so results come only from Ok, Busy, Fail or the generic subclass.
    /// </summary>
    protected DriverResult(DriverStatus status, string? code, string? message)
    {
        // Code and message stay null for success; Busy and Fail set them.
        Status = status;
        Code = code;
        Message = message;
    }

    /// <summary>The operation result category.</summary>
    public DriverStatus Status { get; }

    /// <summary>The failure code.</summary>
    public string? Code { get; }

    /// <summary>The failure message intended for diagnostics.</summary>
    public string? Message { get; }

    /// <summary>Whether the driver operation completed successfully.</summary>
    public bool IsOk => Status == DriverStatus.Ok;

    /// <summary>Whether the driver rejected the operation as busy.</summary>
    public bool IsBusy => Status == DriverStatus.Busy;

    /// <summary>Create a failed result with a code and message.</summary>
    /// <param name="code">The failure code.</param>
    /// <param name="message">The diagnostic message.</param>
    /// <returns>The failed operation result.</returns>
    public static DriverResult Fail(string? code, string? message) =>
        new(DriverStatus.Failed, code, message);
}
