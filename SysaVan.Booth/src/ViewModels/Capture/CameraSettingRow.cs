using CommunityToolkit.Mvvm.ComponentModel;
using SysaVan.CameraWorker.Ipc;

namespace SysaVan.Booth.ViewModels.Capture;

/// <summary>
/// One adjustable camera setting as the capture screen shows it: the reading off the
/// hardware ("Manual", "1/250") and a combo that steps the camera's allowed values.
/// </summary>
public sealed partial class CameraSettingRow : ObservableObject
{
    /// <summary>
    /// Called with this row and the picked hardware value; deciding whether the pick sticks, and
    /// calling Revert if not, is left to the caller.
    /// </summary>
    private readonly Action<CameraSettingRow, string> _picked;

    /// <summary>True while the row is being filled from the hardware: picking is how a user
    /// sets the current value, anything else is the widget settling on what the camera
    /// reports.</summary>
    private bool _showing;

    /// <summary>True when the camera offers no allowed values for this setting.</summary>
    [ObservableProperty] private bool _isReadOnly;
    /// <summary>Combo's choice. A pick that differs from <see cref="Value"/> is passed on to
    /// the camera.</summary>
    [ObservableProperty] private CameraSettingOption? _selected;

    internal CameraSettingRow(string name, string label, Action<CameraSettingRow, string> picked)
    {
        Name = name;
        Label = label;
        _picked = picked;
    }

    public string Name { get; }

    public string Label { get; }

    /// <summary>The reading as the camera last reported it.</summary>
    public string Value { get; private set; } = string.Empty;
    /// <summary>What the combo shows: the hardware's allowed list, seeded with the live value
    /// so the picker always displays what the camera reported — a camera that omits its own
    /// value from the list doesn't leave the combo on an unrelated first item.</summary>
    [ObservableProperty] private IReadOnlyList<CameraSettingOption> _options = [];

    /// <summary>Screen-reader reading: "ISO, Manual" — keyboard focus on a frozen combo
    /// announces nothing on its own.</summary>
    public override string ToString() =>
        Selected is { } picked ? $"{Label}, {picked.Name}" : Label;

    /// <summary>Shows the camera's reading of this setting.</summary>
    internal void Show(CameraProperty reading)
    {
        // Set before any property changes so the Selected assignment below is treated as settling,
        // not as a pick; the finally clears it even if a setter throws.
        _showing = true;
        try
        {
            Value = reading.Value;
            IsReadOnly = reading.Allowed.Count == 0;
            // Seed the list with the live value so the picker can display it: a camera that
            // omits its own value from allowed would otherwise leave the combo on an unrelated
            // first item. Dedupes on exact string, so a camera whose live value is already
            // present gets the allowed list unchanged.
            var list = (reading.Allowed.Contains(reading.Value, StringComparer.Ordinal)
                    ? reading.Allowed
                    : [reading.Value, .. reading.Allowed])
                .Select(OptionOf).ToList();
            // Options is replaced only when the contents differ; the records compare by value, so
            // an unchanged reading keeps the same list and the combo is not rebuilt.
            if (!Options.SequenceEqual(list)) Options = list;
            // A fresh option equal by value to the list entry, so the combo finds it as a record
            // match.
            Selected = OptionOf(reading.Value);
        }
        finally { _showing = false; }
    }

    /// <summary>Puts the combo back on the reading it was showing when a pick doesn't
    /// stick.</summary>
    internal void Revert()
    {
        // Guarded like Show so moving back to the old reading is not sent to the camera as a new
        // pick.
        _showing = true;
        try { Selected = OptionOf(Value); }
        finally { _showing = false; }
    }

    /// <summary>A combo row for one hardware value.</summary>
    private CameraSettingOption OptionOf(string value) =>
        new(value, CameraValueNames.Of(Name, value));

    partial void OnSelectedChanged(CameraSettingOption? value)
    {
        // Only a user pick reaches the camera: changes made while showing or reverting, a cleared
        // choice, and a pick equal to the current reading are all dropped.
        if (!_showing && value is not null && !string.Equals(value.Value, Value, StringComparison.Ordinal))
            _picked(this, value.Value);
    }
}

/// <summary>One combo entry: <see cref="Value"/> is what asks the camera for the setting,
/// <see cref="Name"/> is what the row shows.</summary>
public sealed record CameraSettingOption(string Value, string Name)
{
    public override string ToString() => Name;
}
