/*
 * Gives the tracked-activities grid its own header sorting. On load it keeps the DataContext as
 * the dashboard view model. A header click sorts the grid's collection view by that column's sort
 * path, one column at a time.
 */
using System.ComponentModel;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Serilog;
using BelbeTec.ViewModels;
using Avalonia.Threading;
using Avalonia.Input;
using System.Linq;
using Avalonia.Collections;
using Avalonia.VisualTree;
namespace BelbeTec.UserControls;

public partial class TrackedActivities : UserControl
{
    static readonly ILogger _log = Log.ForContext<TrackedActivities>();
    DashboardViewModel Vm { get; set; }

    public TrackedActivities()
    {
        InitializeComponent();
    }

    private void UserControl_Loaded(object? sender, RoutedEventArgs e)
    {
        // The cast throws if DataContext is another type.
        Vm = (DashboardViewModel)DataContext;
    }

  
    private void DataGrid_Sorting(object? sender, DataGridColumnEventArgs e)
    {
        var field = e.Column?.SortMemberPath;
        _log.Debug("Header clicked, SortMemberPath {Path}", field);
        // Returning leaves e.Handled false for columns without a sort path.
        if (string.IsNullOrEmpty(field)) return;
        if (dgSimple.CollectionView is not DataGridCollectionView view || !view.CanSort)
        {
            _log.Debug("Not sortable: CollectionView is {CollectionViewType}", dgSimple.CollectionView?.GetType().Name ?? "null");
            return;
        }
        var dir = ListSortDirection.Ascending;
        var cur = view.SortDescriptions.FirstOrDefault();
        // A click on the column already sorted ascending sorts it descending. Any other click
        // sorts ascending, so a third click on X restores ascending.
        if (cur != null && cur.PropertyPath == field && cur.Direction == ListSortDirection.Ascending)
            dir = ListSortDirection.Descending;
        // Clearing first leaves a single sort description.
        view.SortDescriptions.Clear();
        view.SortDescriptions.Add(DataGridSortDescription.FromPath(field, dir));
        _log.Debug("Applied sort {Path} {Direction}", field, dir);
        // Marking the event handled keeps the grid from applying its own sort as well.
        e.Handled = true;
    }
}
