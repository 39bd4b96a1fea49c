using System;
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using SysaVan.Booth.Services.Print;

namespace SysaVan.Booth.ViewModels;

/// <summary>
/// The station's dashboard while an event is live.
/// </summary>
public sealed partial class ActiveEventDashboardViewModel : ObservableObject, IDisposable
{
	/// <summary>Interval between the dashboard's polls.</summary>
	public static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(1);

	/// <summary>
	/// How long the "Print again" feedback shows before reverting.
	/// </summary>
	public static readonly TimeSpan PrintAgainFeedback = TimeSpan.FromSeconds(3);

	/// <summary>
	/// Minimum wait between printer tests; separate from the test timeout even though both are 30
	/// seconds, so either can change without the other.
	/// </summary>
	private static readonly TimeSpan _testCooldown = TimeSpan.FromSeconds(30);
	/// <summary>
	/// How long a printer test may run before it counts as failed.
	/// </summary>
	private static readonly TimeSpan _testTimeout = TimeSpan.FromSeconds(30);
	/// <summary>
	/// How long the "Copied" feedback shows before reverting.
	/// </summary>
	private static readonly TimeSpan _copiedFeedback = TimeSpan.FromSeconds(2);

	// One printer's slice of the print card: its configs, sizes line, current job and queue.
	private sealed record PrinterProjection(
		string WindowsPrinterName,
		IReadOnlyList<PrinterConfig> Configs,
		string SizesLine,
		PrintJobRowViewModel? NowPrinting,
		IReadOnlyList<PrintJobRowViewModel> Jobs,
		System.Windows.Media.ImageSource? NowPrintingPicture = null);
}
