/*
 * Describes one node in a tree of page-row filters, with a predicate, a severity, child nodes and
 * a count that notifies bound views.
 */
using System;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;

namespace renronix.Models;

public sealed partial class FilterNode : ObservableObject
{
    public required string Label { get; init; }
    public Func<PageRow, bool> Predicate { get; init; }
    public Severity Severity { get; init; } = Severity.Info;
    public ObservableCollection<FilterNode> Children { get; } = new();
    /// <summary>
    /// The toolkit generates a public Count property from this field, which raises a change
    /// notification when set.
    /// </summary>
    [ObservableProperty] private int _count;
}
