/*
 * Empty observable view model whose only behavior is inherited change notification.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace SysaVan.Booth.ViewModels;

public sealed class LoadingViewModel : ObservableObject { }
