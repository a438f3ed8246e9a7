/*
 * Shared base giving view models the toolkit's property-change notification.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace SmartTerminal.ViewModels;

public abstract class ViewModelBase : ObservableObject
{
}
