/*
 * Immutable record pairing a home mode with an optional selected event.
 */
using SysaVan.Booth.Models;

namespace SysaVan.Booth.ViewModels;

public sealed record ContinueContext(HomeMode Mode, EventSummary? SelectedEvent);
