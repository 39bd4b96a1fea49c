namespace SysaVan.CameraWorker.Drivers.Canon;

/// <summary>
/// What an SDK call means once you strip away what it reported, so the driver switches on
/// a plain meaning rather than remembering which numbers mean what.
/// </summary>
internal enum EdsOutcome
{
    /// <summary>It worked.</summary>
    Ok,

    /// <summary>
    /// The camera was genuinely busy and the instruction can simply be sent again; worth retrying.
    /// Distinct from <see cref="InUse" />.
    /// </summary>
    Busy,

    /// <summary>The camera cannot take the instruction just now; try again later.</summary>
    NotReady,

    /// <summary>The camera has gone, or never answered: unplugged or off.</summary>
    Gone,

    /// <summary>
    /// Some other process owns the camera. Retrying will not help; be plain about the cause.
    /// </summary>
    InUse,

    /// <summary>There is no card to receive the photo.</summary>
    NoCard,

    /// <summary>Autofocus could not lock.</summary>
    FocusFailed,

    /// <summary>The camera does not do what was asked; it will never work on this camera.</summary>
    Unsupported,

    /// <summary>Something else; there is no more useful guidance to give.</summary>
    Failed
}
