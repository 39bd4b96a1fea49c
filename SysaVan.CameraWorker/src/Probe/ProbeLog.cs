using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using SysaVan.CameraWorker.Diagnostics;
using SysaVan.CameraWorker.Drivers.Canon;

namespace SysaVan.CameraWorker.Probe;

/// <summary>
///     The probe's own <see cref="WorkerLog" />: every line is echoed as it is written, and the warnings
///     and errors among them are kept as <see cref="Problems" />.
/// </summary>
internal sealed class ProbeLog
{
    private readonly List<string> _problems = [];

    public ProbeLog(TextWriter echo, System.TimeProvider time)
    {
        // The log writes through the keeping writer, so warnings and errors are gathered as a side
        // effect of normal logging.
        Worker = new WorkerLog(new KeepingWriter(echo, _problems), time);
    }

    public WorkerLog Worker { get; }

    /// <summary>
    /// A copy is returned under the same lock the writer takes, so readers never see the list while
    /// a line is being added.
    /// </summary>
    public IReadOnlyList<string> Problems { get { lock (_problems) return _problems.ToArray(); } }

    /// <summary>
    ///     Writes every line to the echo and keeps the warning and error lines.
    /// </summary>
    private sealed class KeepingWriter(TextWriter echo, List<string> kept) : TextWriter
    {
        public override Encoding Encoding => echo.Encoding;

        /// <summary>
        /// Every other write path of TextWriter ends in this single-character overload, so all text
        /// still reaches the echo.
        /// </summary>
        public override void Write(char value) => echo.Write(value);

        public override void WriteLine(string? value)
        {
            echo.WriteLine(value);
            // Only whole lines passed to WriteLine(string) are checked; text written in pieces is
            // echoed but never kept.
            if (value is not null && (value.Contains("[WRN]", StringComparison.Ordinal)
                || value.Contains("[ERR]", StringComparison.Ordinal)))
                lock (kept) kept.Add(value);
        }

        public override void Flush() => echo.Flush();
    }
}
