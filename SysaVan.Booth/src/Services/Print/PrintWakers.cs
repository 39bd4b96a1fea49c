namespace SysaVan.Booth.Services.Print;

/// <summary>Wakes the print worker (PrintWorkerWakeSignal).</summary>
public interface IPrintWorkerWaker
{
    void Wake();
}

/// <summary>Wakes the auto-print pass (AutoPrintWakeSignal): printers or an event's print choices changed.</summary>
public interface IAutoPrintWaker
{
    void Wake();
}

/// <summary>The auto-print pass's wake: raised on the caller's thread; with no subscriber a wake is lost.</summary>
public sealed class AutoPrintWakeSignal : IAutoPrintWaker
{
    public event EventHandler? WakeRequested;

    public void Wake() => WakeRequested?.Invoke(this, EventArgs.Empty);
}

/// <summary>The print button's enqueue path (PrintRequestEnqueuer).</summary>
public interface IPrintRequestEnqueuer
{
    PrintEnqueueResult Enqueue(
        string eventId,
        IReadOnlyList<PrinterConfig> effectiveConfigs,
        IReadOnlyList<string> localMediaKeys,
        int copies,
        bool spread,
        bool withinEventLimit = false);
}
