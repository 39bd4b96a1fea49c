/*
 * Pairs a guest monitor with its display label and a current-selection flag.
 */
using SysaVan.Booth.Services.Capture;

namespace SysaVan.Booth.ViewModels.Capture;

public sealed record GuestDisplayChoice(GuestMonitor Monitor, string Label, bool IsCurrent);
