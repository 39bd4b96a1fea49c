using SysaVan.Booth.Services.Capture.Studio;

namespace SysaVan.Booth.Services.Capture.NewDesigns;

/// <summary>The result of composing one event photo with the event's design: its bytes, or why it can't be made.</summary>
public abstract record NewDesignComposed
{
    /// <summary>The photo composed.</summary>
    /// <param name="Jpeg">The finished photo, ready to write.</param>
    /// <param name="LookNotSaved">True when the guest's own look was used but couldn't be written into the session: a rebuilt photo won't carry that look.</param>
    public sealed record Made(byte[] Jpeg, bool LookNotSaved) : NewDesignComposed;

    /// <summary>A photo that couldn't be composed.</summary>
    /// <param name="Why">What can't be done, worded for the logs.</param>
    public sealed record NotMade(string Why) : NewDesignComposed;
}
