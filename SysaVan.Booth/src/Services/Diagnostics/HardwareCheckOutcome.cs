/*
 * The three results a hardware check step can report: passed, failed or not run.
 */
namespace SysaVan.Booth.Services.Diagnostics;

public enum HardwareCheckOutcome
{
    Pass,
    Fail,
    Skipped,
}
