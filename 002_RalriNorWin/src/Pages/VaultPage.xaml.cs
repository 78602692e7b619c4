/*
 * Shows the vault's plain password entries as a draggable list and writes a new drag order back to
 * the app state. Refresh builds the rows from AppState.Vault.Items, grouping children under their
 * top-level entry. It is reached from navigation, from a coalesced RefreshState and from the
 * reorder scheduler's callback, and it does nothing while a drag is active or an order is pending.
 * Collection changes and drag completion send id lists to _reorder, and PersistVisualOrder saves
 * the shown order through AppState.ReorderEntries before the rows are rebuilt. A spacer row
 * follows the real rows and is left out of drags, clicks and every id list.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using RalriNor.Core.State;
using RalriNor.Core.Model;
using RalriNor.Core.Sync;

using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using RalriNor.Win.Dialogs;
using RalriNor.Win.Platform;

namespace RalriNor.Win.Pages;

public sealed partial class VaultPage : Page, ICrumbProvider, IStateAware, IRefreshAction
{
    private readonly ReorderScheduler _reorder;
    private readonly ScrollToTop _scrollTop;
    /// <summary>
    /// Lets repeated RefreshState calls before the dispatcher runs collapse into one queued
    /// Refresh.
    /// </summary>
    private bool _refreshQueued;

    public VaultPage()
    {
        InitializeComponent();
        // The callback can run after the page is unloaded, so it only refreshes while IsLoaded is
        // true.
        _reorder = new ReorderScheduler(DispatcherQueue, () =>
        {
            if (IsLoaded) Refresh();
        });
        // Built after InitializeComponent because List and ToTopBtn are XAML elements created
        // there.
        _scrollTop = new ScrollToTop(List, ToTopBtn);
    }

    public List<string> Crumbs() => new() { "密码库" };

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        Refresh();
    }

    protected override void OnNavigatedFrom(NavigationEventArgs e)
    {
        // Flushes the scheduler before leaving, so an order submitted during a drag does not stay
        // pending once the page is gone.
        _reorder.Flush();
        base.OnNavigatedFrom(e);
    }

    private async void OnRefreshClick(object sender, RoutedEventArgs e) =>
        await SyncRefresh.RunAsync(RefreshBtn, RefreshIcon);

    /// <summary>
    /// Runs the same sync routine as the button, but returns the Task so callers can await it.
    /// </summary>
    public Task RefreshNowAsync() => SyncRefresh.RunAsync(RefreshBtn, RefreshIcon);


    public void RefreshState()
    {
        // Busy is checked again inside the queued callback, because a sync can start between the
        // enqueue and the run.
        if (SyncManager.Phase == SyncPhase.Busy) return;
        if (_refreshQueued) return;
        _refreshQueued = true;
        DispatcherQueue.TryEnqueue(() =>
        {
            _refreshQueued = false;
            if (SyncManager.Phase == SyncPhase.Busy) return;
            Refresh();
        });
    }

    private void Refresh()
    {
        // Swapping ItemsSource now would replace the collection under the drag and lose the user's
        // order; the scheduler's callback refreshes once it settles.
        if (_reorder.IsDragging || _reorder.HasPending) return;
        RefreshBtn.Visibility = SyncRefresh.Available ? Visibility.Visible : Visibility.Collapsed;

        var items = AppState.Vault.Items;
        var list = items.Where(i => !i.Deleted && !i.TokenHost && i.Totp == null).ToList();
        // The ids of shown entries, used to find children whose parent is not shown.
        var ids = list.Select(i => i.Id).ToHashSet();

        var rows = new List<Row>();

        // Top-level in their persisted order; their children's user names
        // make up the subtitle. Children of a missing parent still
        // appear, at the end, so none are hidden.
        foreach (var top in list.Where(i => i.ParentId == null).OrderBy(i => i.SortKey))
        {
            // A parent whose children have user names "a", "" and "b" gets the subtitle "a、b". A
            // parent without children shows its own user name.
            var kids = list.Where(k => k.ParentId == top.Id).OrderBy(k => k.SortKey).ToList();
            rows.Add(new Row
            {
                Id = top.Id,
                Title = top.Title.Length == 0 ? "（未命名）" : top.Title,
                Subtitle = kids.Count > 0
                    ? string.Join("、", kids.Select(k => k.Username).Where(u => u.Length > 0))
                    : top.Username,
            });
        }
        foreach (var k in list.Where(i => i.ParentId != null && !ids.Contains(i.ParentId!))
                              .OrderBy(i => i.SortKey))
            rows.Add(new Row { Id = k.Id, Title = k.Title.Length == 0 ? "（未命名）" : k.Title, Subtitle = k.Username });

        EmptyHint.Text = "点击 + 新增第一个密码";
        var hasRows = rows.Count > 0;
        EmptyHint.Visibility = hasRows ? Visibility.Collapsed : Visibility.Visible;
        if (hasRows)
        {
            // The spacer is added only when real rows exist, so an empty vault shows just the
            // hint.
            rows.Add(Row.Spacer());
        }

        // Must run before ItemsSource is replaced, because it reads the order currently on screen.
        PersistVisualOrder(rows);

        // Unchanged data keeps the collection (and its bindings) as is.
        if (List.ItemsSource is ObservableCollection<Row> current && Row.SameList(current, rows))
            return;

        var view = new ObservableCollection<Row>(rows);
        // The ListView reorders this collection during a drag, and the handler reports each new
        // order to the scheduler.
        view.CollectionChanged += OnRowsOrderChanged;
        List.ItemsSource = view;
        RevealPending(view);

        DispatcherQueue.TryEnqueue(() => _scrollTop.Sync());
    }

    private void RevealPending(ObservableCollection<Row> view)
    {
        // The pending id is cleared only when its row is present, so a later refresh can still
        // reveal it.
        var pending = Reveal.PendingPlatformId;
        if (pending == null) return;
        var item = view.FirstOrDefault(r => r.Id == pending);
        if (item == null) return;
        Reveal.PendingPlatformId = null;
        // Deferred and preceded by UpdateLayout, so the new items are laid out before scrolling.
        DispatcherQueue.TryEnqueue(() =>
        {
            List.UpdateLayout();
            List.ScrollIntoView(item, ScrollIntoViewAlignment.Leading);
        });
    }

    private void OnRowsDragStarting(object sender, DragItemsStartingEventArgs e)
    {
        if (e.Items.OfType<Row>().Any(r => r.IsSpacer))
        {
            e.Cancel = true;
            return;
        }
        // Settles any earlier pending order before the new drag begins.
        _reorder.Flush();
        DragTrace.Write("drag-start");
        _reorder.BeginDrag();
    }

    // When the shown order holds the same entries as the data but in a
    // different order, the shown order is the one persisted, if the user reordered it.
    private void PersistVisualOrder(List<Row> rows)
    {
        // Without a drag reorder still pending, the vault's order is the newer one and stands.
        if (!_reorder.HasPending) return;
        if (List.ItemsSource is not ObservableCollection<Row>) return;
        var current = ((ObservableCollection<Row>)List.ItemsSource).Where(r => !r.IsSpacer).Select(r => r.Id).ToList();
        var ordered = rows.Where(r => !r.IsSpacer).Select(r => r.Id).ToList();
        // With shown A,B,C and rebuilt A,C,B, the counts match, the sequences differ and the sets
        // match, so A,B,C is saved. If an entry was added, the counts differ and nothing is
        // written.
        if (current.Count == 0 || current.Count != ordered.Count) return;
        if (current.SequenceEqual(ordered)) return;
        // Both lists are compared after an ordinal sort, so only membership matters, not position.
        var sameSet = current.OrderBy(x => x, StringComparer.Ordinal)
            .SequenceEqual(ordered.OrderBy(x => x, StringComparer.Ordinal));
        if (!sameSet) return;
        AppState.ReorderEntries(current);
    }

    private void OnRowsOrderChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        DragTrace.Write($"collection-changed {e.Action}");
        // Removal/reset passes are not a finished reorder and must not
        // reorder entries.
        if (e.Action is System.Collections.Specialized.NotifyCollectionChangedAction.Remove
            or System.Collections.Specialized.NotifyCollectionChangedAction.Reset)
            return;
        if (sender is not ObservableCollection<Row> current) return;
        // Only add, replace and move events reach here, and each sends the current non-spacer
        // order.
        _reorder.Submit(current.Where(r => !r.IsSpacer).Select(r => r.Id).ToList());
    }

    private void OnReorderCompleted(ListViewBase sender, DragItemsCompletedEventArgs args)
    {
        List<string> ids;
        // If ItemsSource is not the collection, the ids are read from the control's Items instead.
        if (List.ItemsSource is ObservableCollection<Row> current)
            ids = current.Where(r => !r.IsSpacer).Select(r => r.Id).ToList();
        else
            ids = List.Items.OfType<Row>().Where(r => !r.IsSpacer).Select(r => r.Id).ToList();
        DragTrace.Write("drag-end");
        _reorder.EndDrag(ids);
    }

    private void OnItemClick(object sender, ItemClickEventArgs e)
    {
        // Spacer clicks are ignored because the spacer has no entry to open.
        if (e.ClickedItem is Row r && !r.IsSpacer)
            QuietNav.Go(Frame, typeof(ItemDetailPage), r.Id!);
    }

    private void OnNew(object sender, RoutedEventArgs e) =>
        NewItemDialog.ShowAsync(Frame, null, null, false);

    private void OnToTopClick(object sender, RoutedEventArgs e) => _scrollTop.ToTop();

    private void OnRowEnter(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
    {
        if (sender is not Microsoft.UI.Xaml.Controls.Border border) return;
        border.Background = ThemeRes.Brush("CardHoverBrush");
        border.BorderBrush = ThemeRes.Brush("HairLineBrush");
    }

    private void OnRowLeave(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
    {
        if (sender is not Microsoft.UI.Xaml.Controls.Border border) return;
        border.Background = ThemeRes.Brush("CardBackgroundBrush");
        border.BorderBrush = ThemeRes.Brush("HairLineBrush");
    }

    // Re-lay out the items panel when the list's width changes.
    private double _laidOutWidth = double.NaN;

    private void OnListSizeChanged(object sender, SizeChangedEventArgs e)
    {
        // The 0.5 tolerance skips sub-pixel changes. _laidOutWidth starts as NaN, so the
        // difference is NaN, the comparison is false, and the first size always triggers a layout.
        if (Math.Abs(e.NewSize.Width - _laidOutWidth) < 0.5) return;
        _laidOutWidth = e.NewSize.Width;
        // Deferred to the dispatcher, and ItemsPanelRoot may still be null before the panel
        // exists.
        DispatcherQueue.TryEnqueue(() => List.ItemsPanelRoot?.InvalidateMeasure());
    }
}
