/*
 * Shows the vault's live TOTP host items as a drag-reorderable list, one row per host, with its
 * children's usernames as the subtitle. Refresh rebuilds rows from AppState.Vault, but skips the
 * rebuild while a drag is in progress or a reorder is pending, and only replaces the view when
 * ids, titles or subtitles differ. Drag and collection events feed the ReorderScheduler: each
 * settled collection change submits the current id order, and drag completion ends the drag with
 * the final order. State notifications collapse into one queued refresh per dispatcher pass and
 * are ignored while sync is busy.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Navigation;
using RalriNor.Core.State;
using RalriNor.Win.Dialogs;
using RalriNor.Win.Platform;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Threading.Tasks;

namespace RalriNor.Win.Pages;

/// <summary>动态口令 供应器分组。</summary>
public sealed partial class TotpPage : Page, ICrumbProvider, IStateAware, IRefreshAction
{
    private readonly ReorderScheduler _reorder;
    private readonly ScrollToTop _scrollTop;
    /// <summary>
    /// Set while a refresh sits on the dispatcher queue, so repeated RefreshState calls before it
    /// runs add nothing more.
    /// </summary>
    private bool _refreshQueued;
    /// <summary>
    /// NaN makes the first SizeChanged always pass the width check, because Math.Abs(width - NaN)
    /// is NaN and NaN &lt; 0.5 is false.
    /// </summary>
    private double _laidOutWidth = double.NaN;

    public TotpPage()
    {
        InitializeComponent();

        // The callback refreshes only while the page is loaded, so a scheduler callback after
        // unload leaves the rows alone.
        _reorder = new ReorderScheduler(DispatcherQueue, () =>
        {
            if (IsLoaded) Refresh();
        });

        _scrollTop = new ScrollToTop(List, ToTopBtn);
    }

    // 根级页：crumbs() 永远返回自己（没有更深的层级在此页可见）。
    public List<string> Crumbs() => ["动态令牌"];

    public Task RefreshNowAsync()
    {
        var root = App.Root;
        // Uses the root's crumb-based refresh when App.Root exists, and otherwise runs SyncRefresh
        // directly.
        return root is not null ? root.RefreshViaCrumbAsync() : SyncRefresh.RunAsync();
    }

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        Refresh();
    }

    protected override void OnNavigatedFrom(NavigationEventArgs e)
    {
        // Flush runs before the base handler, so any pending reorder is dealt with while this page
        // is still current.
        _reorder.Flush();
        base.OnNavigatedFrom(e);
    }

    // ── 状态变化：同步中不刷新；同一帧内多次通知合并为一次 ──

    public void RefreshState()
    {
        if (Core.Sync.SyncManager.Phase == Core.Sync.SyncPhase.Busy) return;
        if (_refreshQueued) return;
        _refreshQueued = true;
        DispatcherQueue.TryEnqueue(() =>
        {
            _refreshQueued = false;
            // Phase is checked again because sync may have turned busy between enqueueing and
            // running.
            if (Core.Sync.SyncManager.Phase == Core.Sync.SyncPhase.Busy) return;
            Refresh();
        });
    }

    private static Style Sty(string key) => (Style)Application.Current.Resources[key];

    private void Refresh()
    {
        // 拖拽中 / 还有提交没落到 vault 的本地视图：不重建行。
        if (_reorder.IsDragging || _reorder.HasPending) return;

        // A host counts as top-level when its parent is null or not live. For example, a TOTP item
        // whose parent was deleted becomes its own row.
        var all = AppState.Vault.Items.Where(i => !i.Deleted).ToList();
        var liveIds = all.Select(i => i.Id).ToHashSet();
        // 供应器 = TOTP 宿主（内嵌 totp 或类型 tokenHost），自身未在其它宿主下存活。
        var hosts = all
            .Where(i => (i.TokenHost || i.Totp is not null)
                        && (i.ParentId is null || !liveIds.Contains(i.ParentId)))
            .OrderBy(i => i.SortKey)
            .ToList();

        var rows = new List<Row>();
        foreach (var host in hosts)
        {
            var children = AppState.Vault.Items
                .Where(a => !a.Deleted && a.ParentId == host.Id)
                .OrderBy(a => a.SortKey)
                .ToList();
            // Example: children with usernames "a", "" and "b" give "a、b". With no children, a
            // TOTP host shows its username or "1 个令牌". A tokenHost without a TOTP shows nothing.
            var sub = children.Count > 0
                ? string.Join("、", children.Select(a => a.Username).Where(u => u.Length > 0))
                : host.Totp is not null ? (host.Username.Length > 0 ? host.Username : "1 个令牌") : "";
            rows.Add(new Row
            {
                Id = host.Id,
                Title = host.Title.Length == 0 ? "（未命名）" : host.Title,
                Subtitle = sub,
            });
        }

        EmptyHint.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        // 末尾占位行，为悬浮按钮留出空间。
        if (rows.Count > 0) rows.Add(Row.Spacer());

        // This runs before SameList. If the new rows hold the same ids as the view in a different
        // order while a drag reorder is pending, the view's order is written back to the vault.
        PersistVisualOrder(rows);

        // The comparison includes the spacer, whose id is constant, so it never forces a rebuild
        // by itself.
        if (List.ItemsSource is ObservableCollection<Row> cur && Row.SameList(cur, rows))
        {
            // 行集没变：不重建。
            return;
        }

        var view = new ObservableCollection<Row>(rows);
        // Each rebuild gets a new collection with its own handler, so drag moves are seen only on
        // the current view.
        view.CollectionChanged += OnRowsOrderChanged;
        List.ItemsSource = view;
        RevealPending(view);

        // Queued so the scroll-to-top button syncs after the new ItemsSource has been applied.
        DispatcherQueue.TryEnqueue(() => _scrollTop.Sync());
    }

    /// <summary>详情页设的 PendingPlatformId：该行已在视图中时消费，并滚到该行。</summary>
    private void RevealPending(ObservableCollection<Row> view)
    {
        if (Reveal.PendingPlatformId is not { } pid) return;
        var row = view.FirstOrDefault(r => r.Id == pid);
        // The pending id is left set, so a later Refresh can still find and consume it.
        if (row is null) return;     // 快照里还没有这条（竞态）——消费在下一轮 Refresh
        Reveal.PendingPlatformId = null;
        // 下一拍：让 ListView 先完成虚拟化再定位
        DispatcherQueue.TryEnqueue(() =>
        {
            List.UpdateLayout();
            List.ScrollIntoView(row);
        });
    }

    // ── 拖排 ──

    private void OnRowsDragStarting(object sender, DragItemsStartingEventArgs e)
    {
        // 占位行不可拖。
        if (e.Items.OfType<Row>().Any(r => r.IsSpacer))
        {
            e.Cancel = true;
            return;
        }

        // Any earlier pending reorder is flushed before this drag begins, so the two orders never
        // mix.
        _reorder.Flush();
        DragTrace.Write("drag-start");
        _reorder.BeginDrag();
    }

    private void PersistVisualOrder(List<Row> rows)
    {
        // Without a drag reorder still pending, the vault's order is the newer one and stands.
        if (!_reorder.HasPending) return;
        if (List.ItemsSource is not ObservableCollection<Row> cur) return;
        var curIds = cur.Where(r => !r.IsSpacer).Select(r => r.Id).ToList();
        var newIds = rows.Where(r => !r.IsSpacer).Select(r => r.Id).ToList();
        // Example: the view [a,b,c] against the vault [c,a,b] is the same set in a new order, so
        // the vault is reordered to [a,b,c]. The view [a,b] against the vault [a,b,c] returns
        // without writing.
        if (curIds.Count == 0 || curIds.Count != newIds.Count) return;        // 新增/删除：列集变了
        if (curIds.SequenceEqual(newIds)) return;                              // 只更新内容
        if (!curIds.OrderBy(x => x, StringComparer.Ordinal)
                .SequenceEqual(newIds.OrderBy(x => x, StringComparer.Ordinal))) return; // 防御
        AppState.ReorderEntries(curIds);
    }

    private void OnRowsOrderChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        DragTrace.Write($"collection-changed {e.Action}");
        // 移除 / 重置是中间态：等插回后再提交顺序。
        if (e.Action is NotifyCollectionChangedAction.Remove or NotifyCollectionChangedAction.Reset) return;
        if (sender is not ObservableCollection<Row> view) return;
        _reorder.Submit(view.Where(r => !r.IsSpacer).Select(r => r.Id).ToList());
    }

    private void OnReorderCompleted(ListViewBase sender, DragItemsCompletedEventArgs args)
    {
        // Falls back to List.Items when ItemsSource is not the page's observable collection.
        var ids = List.ItemsSource is ObservableCollection<Row> view
            ? view.Where(r => !r.IsSpacer).Select(r => r.Id).ToList()
            : List.Items.OfType<Row>().Where(r => !r.IsSpacer).Select(r => r.Id).ToList();
        DragTrace.Write("drag-end");
        _reorder.EndDrag(ids);
    }

    private void OnItemClick(object sender, ItemClickEventArgs e)
    {
        // Spacer rows are clickable cells but open nothing.
        if (e.ClickedItem is not Row r || r.IsSpacer) return;
        QuietNav.Go(Frame, typeof(ItemDetailPage), r.Id);
    }

    private async void OnAdd(object sender, RoutedEventArgs e)
    {
        // The list is refreshed only when the dialog's primary button closed it.
        var r = await NewItemDialog.ShowAsync(Frame, null, tokenHost: true);
        if (r == ContentDialogResult.Primary) Refresh();
    }

    private void OnToTopClick(object sender, RoutedEventArgs e) => _scrollTop.ToTop();

    private void OnRowEnter(object sender, PointerRoutedEventArgs e)
    {
        if (sender is not Border b) return;
        b.Background = ThemeRes.Brush("CardHoverBrush");
        b.BorderBrush = ThemeRes.Brush("HairLineBrush");
    }

    private void OnRowLeave(object sender, PointerRoutedEventArgs e)
    {
        if (sender is not Border b) return;
        b.Background = ThemeRes.Brush("CardBackgroundBrush");
        b.BorderBrush = ThemeRes.Brush("HairLineBrush");
    }

    /// <summary>列表宽度真正变化时重新测量行。</summary>
    private void OnListSizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Changes under half a pixel, such as from 400 to 400.3, do not trigger a remeasure.
        if (Math.Abs(e.NewSize.Width - _laidOutWidth) < 0.5) return;
        _laidOutWidth = e.NewSize.Width;
        // Queued so the panel remeasures after the current size-change pass has finished.
        DispatcherQueue.TryEnqueue(() => List.ItemsPanelRoot?.InvalidateMeasure());
    }
}

/// <summary>列表行：普通行或悬浮按钮占位行。</summary>
public sealed class Row
{
    public string Id { get; init; } = "";
    public string Title { get; init; } = "";
    public string Subtitle { get; init; } = "";
    public bool IsSpacer { get; init; }

    public Visibility SubVisible => Subtitle.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
    public Visibility CardVisibility => IsSpacer ? Visibility.Collapsed : Visibility.Visible;
    public Visibility SpacerVisibility => IsSpacer ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// All spacers share one fixed id, so SameList treats two spacers as equal.
    /// </summary>
    public static Row Spacer() => new() { Id = "__fab_spacer__", IsSpacer = true };
    /// <summary>
    /// The check is order-sensitive and compares only Id, Title and Subtitle. Lists of different
    /// lengths differ at once.
    /// </summary>
    public static bool SameList(IReadOnlyList<Row> a, IReadOnlyList<Row> b)
    {
        if (a.Count != b.Count) return false;
        for (var i = 0; i < a.Count; i++)
        {
            if (a[i].Id != b[i].Id || a[i].Title != b[i].Title || a[i].Subtitle != b[i].Subtitle)
                return false;
        }
        return true;
    }
}
