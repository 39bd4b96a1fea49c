namespace SysaVan.Booth.ViewModels.Capture;

/// <summary>One entry in the Preferences hardware-orientation list. Value is the wire form
/// (landscape/portraitGripUp/portraitGripDown/upsideDown); Label is what the UI shows.</summary>
public sealed record CameraMountChoice(string Value, string Label)
{
    /// <summary>Label for a cfg value. Unknown values show as "Landscape".</summary>
    public static string LabelOf(string mount) => mount switch
    {
        "landscape" => "Landscape",
        "portraitGripUp" => "Portrait, grip up",
        "portraitGripDown" => "Portrait, grip down",
        "upsideDown" => "Upside down",
        _ => "Landscape"
    };

    /// <summary>
    /// WPF combo boxes and lists render an item through ToString when no template is set, so
    /// returning Label keeps the raw wire value off screen.
    /// </summary>
    public override string ToString() => Label;
}
