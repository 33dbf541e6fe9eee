/*
 * Common base for view models, providing change notification through ObservableObject.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace renronix.ViewModels;

public abstract class ViewModelBase : ObservableObject { }
