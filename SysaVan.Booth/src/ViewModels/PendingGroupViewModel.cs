/*
 * Turns one carryover group's status and items into display text for an event card, and forwards
 * the card's two buttons to the carryover coordinator. The constructor fixes the title, primary
 * label and count line from the group kind and its pending and failed counts. Primary starts the
 * group's sweep, while SkipAll asks for a destructive confirmation before skipping. Both then
 * invoke the onChanged callback supplied by the owner. Every property is get-only and none raises
 * change notifications, so later state reaches the screen only through that callback.
 */
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SysaVan.Booth.Services;
using SysaVan.Booth.Services.Carryover;

namespace SysaVan.Booth.ViewModels;

/// <summary>
/// One group block within an event card: its own Primary/Skip-all header
/// buttons, the per-group summary line and the group's item list.
/// </summary>
public sealed partial class PendingGroupViewModel : ObservableObject
{
    private readonly ICarryoverCoordinator _coordinator;
    private readonly IConfirmationDialogService _confirm;
    private readonly Action _onChanged;

    public PendingGroupViewModel(
        ICarryoverCoordinator coordinator,
        IConfirmationDialogService confirm,
        Action onChanged,
        string eventId,
        CarryoverGroupStatus status,
        IReadOnlyList<PendingItem> items)
    {
        _coordinator = coordinator;
        _confirm = confirm;
        _onChanged = onChanged;
        EventId = eventId;
        Group = status.Group;
        IsRunning = status.IsRunning;
        // Any group other than MediaPipeline gets the print-job wording.
        Title = Group == CarryoverGroup.MediaPipeline ? "Media & messages" : "Print jobs";
        PrimaryLabel = Group == CarryoverGroup.MediaPipeline ? "Retry all" : "Print all";
        CountLine = BuildCountLine(status.Pending, status.Failed);
        Items = items;
    }

    public string EventId { get; }
    public CarryoverGroup Group { get; }
    public string Title { get; }
    public string PrimaryLabel { get; }

    /// <summary>True while a sweep is running for this group.</summary>
    public bool IsRunning { get; }
    public string CountLine { get; }
    public IReadOnlyList<PendingItem> Items { get; }

    /// <summary>An empty group renders nothing rather than an empty list box.</summary>
    public bool HasItems => Items.Count > 0;

    [RelayCommand]
    private void Primary()
    {
        _coordinator.StartGroup(EventId, Group);
        _onChanged();
    }

    [RelayCommand]
    private void SkipAll()
    {
        // The count is taken from Items, not from the status counts; 1 item reads "1 pending
        // upload and share", and 3 read "3 pending uploads and shares".
        int count = Items.Count;
        string what = Group == CarryoverGroup.MediaPipeline
            ? $"{count} pending upload{(count == 1 ? string.Empty : "s")} and share{(count == 1 ? string.Empty : "s")}"
            : $"{count} pending print{(count == 1 ? string.Empty : "s")}";
        // Declining returns before the coordinator or the onChanged callback is called.
        if (!_confirm.Confirm(
                "Skip all?",
                $"Skips {what} for this event. Photos stay on this PC; skipped items don't resume next time you start the event.",
                confirmLabel: "Skip all",
                destructive: true))
        {
            return;
        }

        _coordinator.SkipGroup(EventId, Group);
        _onChanged();
    }

    private static string BuildCountLine(int pending, int failed)
    {
        var parts = new List<string>(2);
        if (pending > 0)
        {
            parts.Add($"{pending} pending");
        }

        if (failed > 0)
        {
            parts.Add($"{failed} failed");
        }

        // Pending 2 and failed 1 give "2 pending · 1 failed"; when neither is above zero, the line
        // reads "Finishing…".
        return parts.Count == 0
            ? "Finishing…"
            : string.Join(" · ", parts);
    }
}
