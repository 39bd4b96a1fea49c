/*
 * Wraps the winspool DocumentProperties API to check and edit a printer driver's DEVMODE settings.
 * IsCompatible compares a stored blob's header with the driver's current default, which
 * ReadDefault reads. ShowDialog sizes the buffer and opens the driver's dialog, seeding it with
 * the stored blob only when that blob is compatible. It then reports whether OK produced different
 * bytes. Every opened printer handle and allocated buffer is released in a finally block.
 */
using System.Runtime.InteropServices;

namespace SysaVan.Booth.Services.Print;

/// <summary>A printer driver's own settings (its DEVMODE): the driver's dialog, and whether a stored blob still fits.</summary>
public interface IPrinterDriverSettings
{
    /// <summary>Whether <paramref name="devMode"/> has the shape of the installed driver's settings.</summary>
    bool IsCompatible(string windowsPrinterName, byte[] devMode);

    /// <summary>Opens the driver's settings dialog, starting from <paramref name="devMode"/> when it fits.</summary>
    DriverSettingsCapture ShowDialog(string windowsPrinterName, byte[]? devMode);
}

/// <summary>Over winspool's DocumentProperties.</summary>
public sealed class WinspoolPrinterDriverSettings : IPrinterDriverSettings
{
    /// <summary>
    /// The mode flags and the dialog's OK result as DocumentProperties defines them: write the
    /// output buffer, prompt with the dialog, and read the input buffer.
    /// </summary>
    private const int DmOutBuffer = 2;
    private const int DmInPrompt = 4;
    private const int DmInBuffer = 8;
    private const int IdOk = 1;

    public bool IsCompatible(string windowsPrinterName, byte[] devMode)
    {
        // A blob whose header claims more bytes than it holds is cut short, so it is rejected
        // before the driver is asked.
        if (!DevModeHeader.TryParse(devMode, out var stored) || stored.TotalLength > devMode.Length)
        {
            return false;
        }

        // A driver that cannot be read just now proves nothing against the blob.
        var current = ReadDefault(windowsPrinterName);
        return current is null || (DevModeHeader.TryParse(current, out var driver) && driver.SameShapeAs(stored));
    }

    public DriverSettingsCapture ShowDialog(string windowsPrinterName, byte[]? devMode)
    {
        if (!OpenPrinter(windowsPrinterName, out var printer, IntPtr.Zero))
        {
            return new(DriverSettingsCaptureOutcome.Failed, null, $"Couldn't open \"{windowsPrinterName}\" (error {Marshal.GetLastWin32Error()}).");
        }

        IntPtr output = IntPtr.Zero, input = IntPtr.Zero;
        try
        {
            // Called with no buffers and mode 0, DocumentProperties returns the DEVMODE size the
            // driver needs. That size is used for the output buffer.
            var size = DocumentProperties(IntPtr.Zero, printer, windowsPrinterName, IntPtr.Zero, IntPtr.Zero, 0);
            if (size <= 0)
            {
                return new(DriverSettingsCaptureOutcome.Failed, null, "The printer driver didn't give its settings.");
            }

            output = Marshal.AllocHGlobal(size);
            var mode = DmOutBuffer | DmInPrompt;
            // A stored blob that no longer fits the driver is not passed in, so the dialog starts
            // from the driver's defaults instead. IsCompatible opens the printer a second time
            // while this handle is still open.
            if (devMode is not null && IsCompatible(windowsPrinterName, devMode))
            {
                input = Marshal.AllocHGlobal(devMode.Length);
                Marshal.Copy(devMode, 0, input, devMode.Length);
                mode |= DmInBuffer;
            }

            // The active window becomes the dialog's owner, and the call returns once the user
            // closes the dialog.
            var answer = DocumentProperties(GetActiveWindow(), printer, windowsPrinterName, output, input, mode);
            if (answer < 0)
            {
                return new(DriverSettingsCaptureOutcome.Failed, null, "The printer settings dialog didn't open.");
            }

            var captured = new byte[size];
            // The whole buffer of size bytes is copied, so the captured blob has the length the
            // driver reported.
            Marshal.Copy(output, captured, 0, size);
            // Cancel, or OK on what was there, changes nothing.
            return answer != IdOk || (devMode is not null && captured.AsSpan().SequenceEqual(devMode))
                ? new(DriverSettingsCaptureOutcome.Unchanged, null, "Settings unchanged.")
                : new(DriverSettingsCaptureOutcome.Saved, captured, "Settings saved.");
        }
        finally
        {
            if (input != IntPtr.Zero) Marshal.FreeHGlobal(input);
            if (output != IntPtr.Zero) Marshal.FreeHGlobal(output);
            // Reached on every return after a successful open, so the handle is closed even when
            // the result is a failure.
            ClosePrinter(printer);
        }
    }

    /// <summary>The driver's default DEVMODE; null when the printer cannot be read.</summary>
    private static byte[]? ReadDefault(string windowsPrinterName)
    {
        try
        {
            if (!OpenPrinter(windowsPrinterName, out var printer, IntPtr.Zero))
            {
                return null;
            }

            try
            {
                var size = DocumentProperties(IntPtr.Zero, printer, windowsPrinterName, IntPtr.Zero, IntPtr.Zero, 0);
                if (size <= 0)
                {
                    return null;
                }

                var buffer = Marshal.AllocHGlobal(size);
                try
                {
                    // Without the prompt flag no dialog appears; the driver just writes its
                    // default settings into the buffer.
                    if (DocumentProperties(IntPtr.Zero, printer, windowsPrinterName, buffer, IntPtr.Zero, DmOutBuffer) < 0)
                    {
                        return null;
                    }

                    var bytes = new byte[size];
                    Marshal.Copy(buffer, bytes, 0, size);
                    return bytes;
                }
                finally
                {
                    Marshal.FreeHGlobal(buffer);
                }
            }
            finally
            {
                ClosePrinter(printer);
            }
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            return null;
        }
    }

    /// <summary>
    /// SetLastError lets ShowDialog report Marshal.GetLastWin32Error after a failed open.
    /// </summary>
    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool OpenPrinter(string printerName, out IntPtr printer, IntPtr defaults);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool ClosePrinter(IntPtr printer);

    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int DocumentProperties(IntPtr hwnd, IntPtr printer, string deviceName,
        IntPtr devModeOutput, IntPtr devModeInput, int mode);

    [DllImport("user32.dll")]
    private static extern IntPtr GetActiveWindow();
}
