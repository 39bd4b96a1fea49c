using System;

namespace SysaVan.Booth.Services.Capture;
/// <summary>
/// A camera command's failure answer: the worker's error code rides along in
/// <see cref="Code"/> (for example <c>notReady</c> when no camera service is running).
/// </summary>
public sealed class CameraCommandException : Exception
{
    public string Code
    {
        get;
    }

    public CameraCommandException(string code, string message)
        : base(message)
    {
        // Code is kept apart from Message so callers can branch on the worker's code, such as
        // notReady, without parsing text.
        Code = code;
    }
}
