/*
 * Shows one vault entry (the platform) and its child entries as a list of cards. Child entries
 * appear as credential cards, or as live TOTP token cards when the platform is a token host or has
 * its own TOTP config. Refresh looks up the platform in AppState.Vault by _platformId, rebuilds
 * every card into an ObservableCollection bound to Cards, and records each TOTP card's controls in
 * _live, which a 250 ms DispatcherTimer repaints. Drag reordering runs through ReorderScheduler:
 * drag start, collection changes and drag end each hand it ids. Refresh refuses to rebuild while a
 * drag or an unsaved move is pending. RefreshState merges outside change notices into one deferred
 * Refresh per dispatcher tick and waits while sync is Busy.
 */
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.UI.Dispatching;
using RalriNor.Core.Crypto;
using Windows.ApplicationModel.DataTransfer;
using RalriNor.Core.Model;
using RalriNor.Core.State;
using RalriNor.Core.Sync;
using RalriNor.Core.Util;
using RalriNor.Win.Controls;
using RalriNor.Win.Dialogs;
using RalriNor.Win.Pages;
using RalriNor.Win.Platform;

namespace RalriNor.Win.Pages;

public sealed partial class ItemDetailPage : Page, ICrumbProvider, IStateAware, IRefreshAction
{
    /// <summary>
    /// The entry shown. It stays null until Refresh finds it, which is why Crumbs falls back to a
    /// lookup by _platformId.
    /// </summary>
    VaultItem? _platform;
    /// <summary>
    /// Always the parent platform's id. OnNavigatedTo swaps a child's id for its ParentId.
    /// </summary>
    string _platformId = "";
    /// <summary>
    /// Copied from the platform on each Refresh. When it is non-empty, AccountCard leaves out
    /// per-account URL rows, and OnOpenPlatformUrl opens it.
    /// </summary>
    string _platformUrl = "";

    /// <summary>
    /// One entry per TOTP card built by the latest Refresh. It is cleared on every rebuild, so the
    /// timer only paints controls that are still in the tree.
    /// </summary>
    readonly List<LiveCode> _live = new();
    /// <summary>
    /// Groups the controls of one token card with its config, so UpdateTotpCodes can repaint it
    /// without searching the visual tree.
    /// </summary>
    sealed class LiveCode
    {
        public required TextBlock Code { get; init; }
        public required TextBlock Secs { get; init; }
        public required Microsoft.UI.Xaml.Shapes.Path Arc { get; init; }
        public required TotpConfig Cfg { get; init; }
        /// <summary>
        /// The TOTP time step last rendered. The start value of -1 forces the first paint to
        /// compute a code; after that the code text changes only when the step advances.
        /// </summary>
        public long LastStep { get; set; } = -1;
    }
    /// <summary>
    /// Maps each list card to its entry id. The footer spacer and the platform's own token card are
    /// not keys, so every id projection over the bound collection skips them.
    /// </summary>
    readonly Dictionary<Border, string> _cardIds = new();
    // Set before navigating here to auto-scroll to that account's card.
    public static string? PendingAccountId;
    /// <summary>
    /// The spacer that always sits last in the list. Drag start cancels any drag that includes it.
    /// </summary>
    Border? _footerCard;
    /// <summary>
    /// True when the platform is a token host or has its own Totp. It picks the card type, the
    /// child filter, the labels and the add flow.
    /// </summary>
    bool _tokenDomain;
    DispatcherTimer? _codeTimer;
    readonly ReorderScheduler _reorder;
    /// <summary>
    /// Starts at NaN so the first SizeChanged never passes the 0.5 px equality test (any difference
    /// with NaN is NaN) and always triggers a re-measure.
    /// </summary>
    double _laidOutWidth = double.NaN;
    /// <summary>
    /// Set while a Refresh is queued on the dispatcher. It lets a burst of RefreshState calls
    /// collapse into one rebuild.
    /// </summary>
    bool _refreshQueued;

    public ItemDetailPage()
    {
        InitializeComponent();
        // The scheduler's callback rebuilds only while the page is loaded, so a late save after
        // navigating away does not touch unloaded controls.
        _reorder = new ReorderScheduler(DispatcherQueue, () => { if (IsLoaded) Refresh(); });
    }

    // Crumbs after Home: the vault or token list, then this platform's title.
    public List<string> Crumbs()
    {
        var plat = _platform ?? VaultModel.EntryById(AppState.Vault, _platformId);
        // The `== true` comparison sends a null platform to the vault label.
        string basePage = plat?.TokenHost == true ? "动态令牌" : "密码库";
        return new List<string> { basePage, TitleOf(plat) };
    }

    // Same refresh as the crumb bar's.
    public Task RefreshNowAsync()
        => App.Root?.RefreshViaCrumbAsync() ?? SyncRefresh.RunAsync();

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        // A parameter that is not a string gives an empty id, which matches no entry.
        string incomingId = e.Parameter as string ?? "";
        var incoming = VaultModel.EntryById(AppState.Vault, incomingId);
        // Example: with an account id whose ParentId is "p1", the page shows "p1". An unknown id,
        // or a top-level one with no parent, is kept as the platform id.
        _platformId = incoming?.ParentId ?? incomingId;
        Refresh();
        // Repaint timer — the TOTP countdown and arc must tick on time.
        if (_codeTimer == null)
        {
            // Created once per page instance and reused across navigations. A quarter-second tick
            // keeps the seconds digit within 250 ms of each real boundary.
            _codeTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
            _codeTimer.Tick += (_, _) => UpdateTotpCodes();
        }
        // Started after Refresh has filled _live, so the first tick already has cells to paint.
        _codeTimer.Start();
    }

    protected override void OnNavigatedFrom(NavigationEventArgs e)
    {
        // Stopping the timer stops repainting cards that are no longer visible.
        _codeTimer?.Stop();
        // Flush commits a move made just before leaving; otherwise the pending order would never
        // reach the vault.
        _reorder.Flush();
        base.OnNavigatedFrom(e);
    }

    public void RefreshState()
    {
        if (SyncManager.Phase == SyncPhase.Busy) return; // dialogs are pumping — defer
        if (_refreshQueued) return; // one rebuild per dispatcher tick, however many intents land
        // The flag is cleared inside the callback, before the Busy check, so a deferred refresh
        // can be queued again by the next notice.
        _refreshQueued = true;
        DispatcherQueue.TryEnqueue(() =>
        {
            _refreshQueued = false;
            if (SyncManager.Phase == SyncPhase.Busy) return; // a dialog opened meanwhile — defer again
            Refresh();
        });
    }

    void Refresh()
    {
        // Never rebuild the cards mid-drag or with a move not yet on disk — that would
        // snap the card pane back to the old order.
        if (_reorder.IsDragging || _reorder.HasPending) return;
        // Looked up fresh each time, because sync or another page may have replaced or removed the
        // entry.
        _platform = VaultModel.EntryById(AppState.Vault, _platformId);
        if (_platform == null)
        {
            // Going back is queued rather than done at once, so the frame is not changed in the
            // middle of this refresh.
            DispatcherQueue.TryEnqueue(() => { if (Frame.CanGoBack) Frame.GoBack(); });
            return;
        }
        _tokenDomain = _platform.TokenHost || _platform.Totp != null;
        PlatformTitle.Text = TitleOf(_platform);
        _platformUrl = _platform.Url;
        PlatformUrlText.Text = _platform.Url;
        // Empty URL hides the card.
        PlatformUrlCard.Visibility = _platform.Url.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        App.Root?.RebuildCrumbs();
        // Keeps children of this platform that are not soft-deleted and whose TOTP presence
        // matches the domain. A token platform therefore lists only TOTP entries, and a credential
        // platform only the others. They are ordered by SortKey.
        var children = AppState.Vault.Items
            .Where(i => i.ParentId == _platformId && !i.Deleted && (i.Totp != null) == _tokenDomain)
            .OrderBy(i => i.SortKey)
            .ToList();
        // This runs before the old cards are cleared, so a drag reorder the vault has not yet
        // recorded is saved before the rebuild replaces it; any other difference is the vault's
        // newer order, which the cards are built in.
        PersistVisualOrder(children.Select(a => a.Id).ToList());
        // All three are cleared together. Stale cards left in _live or _cardIds would keep being
        // painted, or would map to ids.
        _live.Clear();
        _cardIds.Clear();
        OwnTokenHost.Children.Clear();
        // The platform's own token card goes in a separate host outside the list. It is not in
        // _cardIds and cannot be dragged.
        if (_platform.Totp != null) OwnTokenHost.Children.Add(TokenCard(_platform));
        var cards = new List<Border>();
        foreach (var acc in children)
        {
            // Every child card gets the same kind in one rebuild, chosen by _tokenDomain.
            var card = _tokenDomain ? TokenCard(acc) : AccountCard(acc);
            _cardIds[card] = acc.Id;
            cards.Add(card);
        }
        // Max-scroll spacer: the last card can sit at the top of the viewport, under the bar.
        _footerCard = FooterSpace();
        cards.Add(_footerCard);
        // The cards are bound through an ObservableCollection so reorders show up as collection changes.
        var source = new System.Collections.ObjectModel.ObservableCollection<Border>(cards);
        // The handler is attached after the collection is built from the list, so filling it
        // raises no change events and submits no reorder.
        source.CollectionChanged += OnCardsOrderChanged;
        Cards.ItemsSource = source;
        // Scroll on the next dispatcher tick, once the list has been arranged.
        if (PendingAccountId is { } focusId)
        {
            // Cleared even when no card matches, so a stale id never scrolls a later page.
            PendingAccountId = null;
            var target = cards.FirstOrDefault(c => _cardIds.TryGetValue(c, out var id) && id == focusId);
            // Deferred to the next tick because the ListView has not laid out the new items yet.
            if (target != null) DispatcherQueue.TryEnqueue(() => Cards.ScrollIntoView(target));
        }
        AccountLabel.Text = _tokenDomain ? "令牌" : "账号";
        EmptyHint.Text = _tokenDomain ? "还没有令牌" : "还没有账号";
        var fabTip = _tokenDomain ? "添加令牌" : "添加账号";
        ToolTipService.SetToolTip(Fab, fabTip);
        AutomationProperties.SetName(Fab, fabTip);
        AccountLabel.Visibility = children.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        // The empty hint is also hidden when the platform carries its own token, since that card
        // fills the page.
        EmptyHint.Visibility = (children.Count == 0 && _platform.Totp == null) ? Visibility.Visible : Visibility.Collapsed;
        // Paints at once instead of waiting up to 250 ms. New cells have LastStep -1, so codes are
        // computed right away.
        UpdateTotpCodes();
    }

    void OnCardsDragStarting(object sender, DragItemsStartingEventArgs args)
    {
        // The footer is a spacer only; letting it move would put real cards after it.
        if (_footerCard != null && args.Items.Contains(_footerCard))
        {
            args.Cancel = true;
            return;
        }
        // Commit any pending move before a new drag begins.
        _reorder.Flush();
        DragTrace.Write("drag-start");
        // From here until EndDrag, IsDragging blocks Refresh.
        _reorder.BeginDrag();
    }

    // The bound collection can lag the vault, so `fresh` may be out of order with it. Apply the
    // visual order only when the user reordered it and it is a genuine permutation of `fresh` — a
    // stale subset shares elements but not shape.
    void PersistVisualOrder(List<string> fresh)
    {
        // Without a drag reorder still pending, the vault's order is the newer one and stands.
        if (!_reorder.HasPending) return;
        // Before the first Refresh there is no bound collection, so there is nothing to persist.
        if (Cards.ItemsSource is not System.Collections.ObjectModel.ObservableCollection<Border> cards) return;
        var current = cards.Select(b => _cardIds.TryGetValue(b, out var id) ? id : null)
            .Where(id => id != null).Select(id => id!).ToList();
        // A count mismatch means entries were added or removed since the cards were built, so the
        // shown order is not a reorder of `fresh`.
        if (current.Count == 0 || current.Count != fresh.Count) return;
        // Same order means nothing to save.
        if (current.SequenceEqual(fresh)) return;
        // Sorted comparison checks that both lists hold the same ids. Example: current [a,c,b]
        // against fresh [a,b,c] sorts equal on both sides, so the order a,c,b is saved. Against
        // fresh [a,b,d] it does not, so it is dropped.
        if (!current.OrderBy(x => x, StringComparer.Ordinal).SequenceEqual(fresh.OrderBy(x => x, StringComparer.Ordinal))) return;
        // Saved in the order currently shown, so the rebuild that follows keeps the user's
        // arrangement.
        AppState.ReorderEntries(current);
    }

    // Reorders that mutate the bound collection directly are relayed through the scheduler.
    void OnCardsOrderChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        DragTrace.Write($"collection-changed {e.Action}");
        // Remove and Reset leave a partial or emptied list, so only the following Add or Move
        // carries an order worth submitting.
        if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Remove
            || e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Reset) return;
        // Only the collection bound by Refresh raises this event.
        if (sender is not System.Collections.ObjectModel.ObservableCollection<Border> bound) return;
        _reorder.Submit(bound.Select(b => _cardIds.TryGetValue(b, out var id) ? id : null)
            .Where(id => id != null).Select(id => id!).ToList());
    }

    /// <summary>
    /// Its 76 px height matches the max-scroll spacer rule stated in Refresh.
    /// </summary>
    Border FooterSpace() => new() { Height = 76 };

    void OnCardsReordered(ListViewBase sender, DragItemsCompletedEventArgs args)
    {
        // Falls back to the ListView's own items if ItemsSource is not the collection Refresh
        // bound.
        var items = Cards.ItemsSource is System.Collections.ObjectModel.ObservableCollection<Border> cards
            ? cards : Cards.Items.OfType<Border>();
        var ids = items.Select(b => _cardIds.TryGetValue(b, out var id) ? id : null)
            .Where(id => id != null).Select(id => id!).ToList();
        DragTrace.Write("drag-end");
        // EndDrag receives the final id order. Saving it is left to the scheduler, which later
        // calls back into Refresh.
        _reorder.EndDrag(ids);
    }

    // MARK: cards

    Border TokenCard(VaultItem acc)
    {
        var head = new Grid { ColumnSpacing = 8 };
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        head.Children.Add(new TextBlock
        {
            Text = TitleOf(acc), FontSize = 15, FontWeight = FontWeights.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center,
        });
        var cardActions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top };
        // Themed icon buttons: accent edit, danger trash.
        var cardEditBtn = Icon("\uE70F", "编辑", null, "AccentTextFillColorPrimaryBrush");
        cardEditBtn.Click += async (_, _) =>
        {
            // The edited entry is passed along; this handler does not refresh, so the card updates
            // only through the page's state notifications.
            await TotpDialogs.ShowEditorAsync(XamlRoot, _platformId, acc);
        };
        cardActions.Children.Add(cardEditBtn);
        var cardDeleteBtn = Icon("\uE74D", "删除", null, "DangerBrush");
        cardDeleteBtn.Click += (_, _) => DeleteAccount(acc);
        cardActions.Children.Add(cardDeleteBtn);
        Grid.SetColumn(cardActions, 1);
        head.Children.Add(cardActions);

        var inner = new StackPanel { Spacing = 2 };
        inner.Children.Add(head);
        // The username line is added only when there is one, so cards without it stay compact.
        if (acc.Username.Length > 0) inner.Children.Add(new TextBlock
        {
            Text = acc.Username, FontSize = 13, Opacity = 0.6, TextTrimming = TextTrimming.CharacterEllipsis,
        });

        // Placeholder text until UpdateTotpCodes paints the first code.
        var code = new TextBlock
        {
            Text = "------", FontSize = 26, FontWeight = FontWeights.SemiBold,
            FontFamily = AppFont.Text, VerticalAlignment = VerticalAlignment.Center,
        };
        // The track ellipse, progress arc and seconds text share one grid cell, so they stack
        // centred on each other.
        var countdownRing = new Grid { Width = 34, Height = 34, VerticalAlignment = VerticalAlignment.Center };
        countdownRing.Children.Add(new Ellipse
        {
            Width = 34, Height = 34, StrokeThickness = 3,
            Stroke = ThemeRes.Brush("HairLineBrush"),
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
        });
        // The arc has no Data here. Each tick replaces it with a new ArcGeometry.
        var arc = new Microsoft.UI.Xaml.Shapes.Path
        {
            Width = 34, Height = 34, StrokeThickness = 3,
            StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
        };
        countdownRing.Children.Add(arc);
        var secs = new TextBlock
        {
            FontSize = 10, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
        };
        countdownRing.Children.Add(secs);
        var codeRow = new Grid { Margin = new Thickness(0, 6, 0, 0) };
        codeRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        codeRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var codeStack = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12, VerticalAlignment = VerticalAlignment.Center };
        codeStack.Children.Add(code);
        codeStack.Children.Add(countdownRing);
        codeRow.Children.Add(codeStack);
        var copyBtn = CopyCodeLink(acc);
        Grid.SetColumn(copyBtn, 1);
        codeRow.Children.Add(copyBtn);
        inner.Children.Add(codeRow);

        // Cards whose entry has no Totp get no live cell, so their code keeps the placeholder.
        if (acc.Totp != null) _live.Add(new LiveCode { Code = code, Secs = secs, Arc = arc, Cfg = acc.Totp });
        return new Border
        {
            Style = St("Card"),
            Margin = new Thickness(0, 0, 20, 10),
            Padding = new Thickness(16, 12, 12, 12),
            Child = inner,
        };
    }

    // Copy button on the code row — one click copies the current code.
    Button CopyCodeLink(VaultItem acc)
    {
        var glyph = new FontIcon { Glyph = "\uE8C8", FontSize = 14 };
        var btn = new Button
        {
            Style = St("LinkButton"), Width = 32, Height = 32, Padding = new Thickness(0), Content = glyph,
            VerticalAlignment = VerticalAlignment.Center,
        };
        ToolTipService.SetToolTip(btn, "复制验证码");
        DispatcherTimer? reset = null;   // hoisted: a re-click restarts the back-off, not forks it
        btn.Click += (_, _) =>
        {
            // Read at click time, so an edit made since the card was built is used.
            var cfg = acc.Totp;
            if (cfg == null) return;
            // Computed from the current time rather than read from the text block, so the copied
            // code is right even if the timer has not repainted yet.
            string? code = Totp.Code(cfg, Time.NowMs());
            if (code == null) return;            // no valid code
            // With no root window nothing is copied, and the button shows the failure glyph.
            bool ok = App.Root != null && ClipboardService.CopySecret(App.Root, code);
            // Stops the previous timer, so an earlier revert cannot cut a new 1.2 s feedback
            // short.
            reset?.Stop();
            glyph.Glyph = ok ? "\uE73E" : "\uE711";
            glyph.Foreground = ThemeRes.Brush(ok ? "SuccessBrush" : "DangerBrush");
            // The success or failure glyph stays for 1.2 s, then the copy glyph returns.
            var back = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1200) };
            reset = back;
            back.Tick += (_, _) =>
            {
                back.Stop();
                glyph.Glyph = "\uE8C8";
                glyph.ClearValue(FontIcon.ForegroundProperty);   // back to the inherited brush
            };
            back.Start();
        };
        return btn;
    }

    // Credential card: title row, username row, password row (reveal + copy), then optional
    // history, URL and note rows.
    Border AccountCard(VaultItem acc)
    {
        var cardStack = new StackPanel { Spacing = 10 };
        var titleRow = new Grid();
        titleRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        titleRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        titleRow.Children.Add(new TextBlock { Text = TitleOf(acc), Style = (Style)Resources["CardTitle"] });
        var cardActions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2, HorizontalAlignment = HorizontalAlignment.Right };
        var cardEditBtn = Icon("\uE70F", "编辑", null, "AccentTextFillColorPrimaryBrush");
        // The edit dialog gets the account's own ParentId and its id as editId.
        cardEditBtn.Click += (_, _) => NewItemDialog.ShowAsync(Frame, acc.ParentId, editId: acc.Id);
        cardActions.Children.Add(cardEditBtn);
        // DeleteAccount still confirms, so a small trash is not one-click.
        var cardDeleteBtn = Icon("\uE74D", "删除", null, "DangerBrush");
        cardDeleteBtn.Click += (_, _) => DeleteAccount(acc);
        cardActions.Children.Add(cardDeleteBtn);
        Grid.SetColumn(cardActions, 1);
        titleRow.Children.Add(cardActions);
        cardStack.Children.Add(titleRow);
        cardStack.Children.Add(CopyRow("账号", acc.Username));
        // An empty password shows a dash with no reveal or copy buttons.
        cardStack.Children.Add(acc.Password.Length > 0 ? SecretRow("密码", acc.Password) : LabeledRow("密码", Dash()));
        if (acc.PwHistory.Count > 0) cardStack.Children.Add(HistoryRow(acc));
        // The per-account URL is shown only when the platform has no URL of its own.
        if (acc.Url.Length > 0 && _platformUrl.Length == 0) cardStack.Children.Add(UrlRow(acc.Url));
        if (acc.Note.Length > 0) cardStack.Children.Add(NoteRow(acc.Note));
        return new Border
        {
            Style = St("Card"),
            Margin = new Thickness(0, 0, 20, 10),
            Child = cardStack,
        };
    }

    // One tick paints every live countdown.
    void UpdateTotpCodes()
    {
        if (_live.Count == 0) return;
        long now = Time.NowMs();
        foreach (var cell in _live)
        {
            // Period is clamped to at least 1 second, so zero or negative periods cannot divide by
            // zero.
            long periodMs = Math.Max(1, cell.Cfg.Period) * 1000L;
            long step = now / periodMs;
            if (step != cell.LastStep)
            {
                cell.LastStep = step;
                // The code is computed at the start of the step, so every tick in one step gives
                // the same code. A null result means the key cannot be used, and is shown in the
                // danger brush.
                string? c = Totp.Code(cell.Cfg, step * periodMs);
                cell.Code.Text = c ?? "密钥无效";
                cell.Code.Foreground = ThemeRes.Brush(c == null ? "DangerBrush" : "TextFillColorPrimaryBrush");
            }
            // Example: Period 30, now 1,000,012,345 ms. periodMs is 30000, the step is 33333 and
            // the remainder is 22345, so remainMs is 7655. The text shows 8, the tone is accent
            // (more than 5000 ms) and the arc fraction is 0.255.
            long remainMs = periodMs - now % periodMs;
            cell.Secs.Text = ((long)Math.Ceiling(remainMs / 1000.0)).ToString();
            // The last 5 seconds of a step turn both the digits and the arc to the danger brush.
            var tone = ThemeRes.Brush(remainMs <= 5000 ? "DangerBrush" : "AccentTextFillColorPrimaryBrush");
            cell.Secs.Foreground = tone;
            cell.Arc.Stroke = tone;
            // A radius of 15.5 plus half of the 3 px stroke equals 17, half of 34, so the arc
            // stroke stays inside the ring's box.
            cell.Arc.Data = ArcGeometry(34, 15.5, (double)remainMs / periodMs);
        }
    }

    // Proportional countdown arc: clockwise from 12 o'clock, `fraction` of the circle.
    static Geometry ArcGeometry(double size, double radius, double fraction)
    {
        // t = 0 maps to -π/2, which is the top because screen y points down. Growing t moves
        // clockwise.
        double Angle(double t) => -Math.PI / 2 + 2 * Math.PI * t;
        // A zero or negative fraction draws nothing.
        if (fraction <= 0) return Geometry.Empty;
        double center = size / 2;
        Windows.Foundation.Point At(double t) =>
            new(center + radius * Math.Cos(Angle(t)), center + radius * Math.Sin(Angle(t)));
        // An arc whose start and end points coincide renders nothing, so a near-full fraction is
        // drawn as a whole circle instead.
        if (fraction >= 0.9999)
            return new EllipseGeometry { Center = new Windows.Foundation.Point(center, center), RadiusX = radius, RadiusY = radius };
        var figure = new PathFigure { StartPoint = At(0), IsClosed = false };
        // Example: fraction 0.25 ends at angle 0, the point (32.5, 17), which is three o'clock.
        // IsLargeArc switches on above half, so the longer way round is drawn.
        figure.Segments.Add(new ArcSegment
        {
            Point = At(fraction), Size = new Windows.Foundation.Size(radius, radius),
            IsLargeArc = fraction > 0.5, SweepDirection = SweepDirection.Clockwise,
        });
        return new PathGeometry { Figures = { figure } };
    }

    void OnOpenPlatformUrl(object sender, RoutedEventArgs e)
    {
        if (_platformUrl.Length > 0) External.OpenUrl(_platformUrl);
    }

    /// <summary>
    /// async void because it is called from click handlers. Nothing awaits it.
    /// </summary>
    async void DeleteAccount(VaultItem acc)
    {
        // Confirm, like deleting a platform.
        var dlg = new ContentDialog
        {
            XamlRoot = XamlRoot, Title = _tokenDomain ? "删除此令牌？" : "删除此账号？",
            Content = _tokenDomain ? "该令牌将进入回收站，同步后其他设备也会删除。" : "该账号将进入回收站，同步后其他设备也会删除。",
            PrimaryButtonText = "删除", CloseButtonText = "取消",
        };
        // Any result other than the primary button, including closing the dialog, cancels.
        if (await DialogTracker.ShowTrackedAsync(dlg) != ContentDialogResult.Primary) return;
        AppState.SoftDelete(acc.Id);
        // Rebuilt directly, so the card disappears without waiting for a state notice.
        Refresh();
    }

    async void OnAddAccount(object sender, RoutedEventArgs e)
    {
        if (_tokenDomain)
        {
            // Rebuilds only when the token dialog reports a token was added.
            if (await TotpDialogs.AddTokenAsync(XamlRoot, _platformId)) Refresh();
            return;
        }
        // Credential accounts are added through NewItemDialog under this platform. The page is not
        // refreshed here.
        await NewItemDialog.ShowAsync(Frame, _platformId);
    }

    void OnEditPlatform(object sender, RoutedEventArgs e)
        => QuietNav.Go(Frame, typeof(ItemEditPage), _platformId);

    async void OnDeletePlatform(object sender, RoutedEventArgs e)
    {
        var dlg = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = "删除此平台？",
            Content = _tokenDomain ? "平台及其下所有令牌将进入回收站，同步后其他设备也会删除。"
                                   : "平台及其下所有账号将进入回收站，同步后其他设备也会删除。",
            PrimaryButtonText = "删除",
            CloseButtonText = "取消",
        };
        if (await DialogTracker.ShowTrackedAsync(dlg) != ContentDialogResult.Primary) return;
        // Only the platform's id is passed to SoftDelete.
        AppState.SoftDelete(_platformId);
        // The page leaves right away instead of refreshing; a refresh would also go back, once the
        // platform lookup fails.
        if (Frame.CanGoBack) Frame.GoBack();
    }

    // MARK: field grid rows

    FrameworkElement HistoryRow(VaultItem acc)
    {
        var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        // Shows only the count. The passwords themselves appear in the dialog.
        content.Children.Add(new TextBlock { Text = $"{acc.PwHistory.Count} 条", VerticalAlignment = VerticalAlignment.Center });
        content.Children.Add(new FontIcon
        {
            Glyph = "\uE76C", FontSize = 11, Opacity = .5, VerticalAlignment = VerticalAlignment.Center,
        });
        var open = new Button { Style = St("LinkButton"), Content = content, HorizontalAlignment = HorizontalAlignment.Left };
        open.Click += (_, _) => ShowHistory(acc);
        return LabeledRow("历史密码", open);
    }

    void ShowHistory(VaultItem acc)
    {
        var stack = new StackPanel { Spacing = 12 };
        foreach (var rec in acc.PwHistory)
            stack.Children.Add(LabeledRow(Time.Stamp(rec.At), SecretValue(rec.Pw), 128));
        var dlg = new ContentDialog
        {
            XamlRoot = XamlRoot, Title = "历史密码", Content = stack, CloseButtonText = "关闭",
        };
        // The dialog is not awaited; ShowHistory returns as soon as it opens.
        DialogTracker.ShowTrackedAsync(dlg);
    }

    FrameworkElement CopyRow(string label, string value)
    {
        // An empty value shows a dash and gets no copy button.
        if (value.Length == 0) return LabeledRow(label, Dash());
        var text = new TextBlock { Text = value, Style = St("ValueText"), TextWrapping = TextWrapping.Wrap };
        return LabeledRow(label, ValueWithButtons(text, CopyBtn(value)));
    }

    FrameworkElement SecretRow(string label, string value)
        => LabeledRow(label, SecretValue(value));

    FrameworkElement SecretValue(string value)
    {
        // Every secret starts masked, including on each rebuild.
        var text = new TextBlock { Text = Masked(), Style = St("ValueText"), TextWrapping = TextWrapping.Wrap };
        var eye = new SecretEye { FontSize = 14 };
        var eyeBtn = IconOf(eye, "显示密码");
        // Each row has its own `shown` flag, so revealing one secret leaves the others masked.
        bool shown = false;
        eyeBtn.Click += (_, _) =>
        {
            shown = !shown;
            text.Text = shown ? value : Masked();
            eye.IsRevealed = shown;
            ToolTipService.SetToolTip(eyeBtn, shown ? "隐藏密码" : "显示密码");
        };
        // The copy button copies the real value whether or not it is revealed.
        return ValueWithButtons(text, eyeBtn, CopyBtn(value));
    }

    FrameworkElement UrlRow(string url)
    {
        var text = new TextBlock { Text = url, Style = St("ValueText"), TextWrapping = TextWrapping.Wrap };
        var open = Icon("\uE71B", "打开");
        open.Click += (_, _) => External.OpenUrl(url);
        return LabeledRow("网址", ValueWithButtons(text, open));
    }

    FrameworkElement NoteRow(string note)
        => LabeledRow("备注",
            new TextBlock { Text = note, FontSize = 13, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center });

    // Label in a fixed-width column, value filling the rest.
    static Grid LabeledRow(string label, FrameworkElement content, double labelWidth = 64)
    {
        var row = new Grid { ColumnSpacing = 10 };
        // The default 64 px suits the short field labels.
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(labelWidth) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.Children.Add(new TextBlock
        {
            Text = label,
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = B("SectionLabelBrush"),
        });
        Grid.SetColumn(content, 1);
        row.Children.Add(content);
        return row;
    }

    // Trailing action buttons sit in auto columns right after the star-sized value.
    static Grid ValueWithButtons(FrameworkElement value, params FrameworkElement[] buttons)
    {
        var grid = new Grid { ColumnSpacing = 4 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // Buttons take columns 1 to n in the order given.
        for (int i = 0; i < buttons.Length; i++)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            Grid.SetColumn(buttons[i], i + 1);
            grid.Children.Add(buttons[i]);
        }
        // The value sets no column, so it stays in column 0, the star column.
        grid.Children.Add(value);   // star column
        return grid;
    }

    static TextBlock Dash() => new() { Text = "—", Style = St("ValueText"), Foreground = B("ValueFaintBrush") };

    /// <summary>
    /// The mask has a fixed length that does not depend on the value's length.
    /// </summary>
    static string Masked() => "••••••••";

    static Button CopyBtn(string text)
    {
        var btn = Icon("\uE8C8", "复制");
        // If App.Root is null, the copy is skipped without any feedback.
        btn.Click += (_, _) => { if (App.Root != null) ClipboardService.CopySecret(App.Root, text); };
        return btn;
    }

    static Button Icon(string glyph, string tip, FontFamily? font = null, string? colorKey = null)
    {
        var icon = new FontIcon { Glyph = glyph, FontSize = 14 };
        if (font != null) icon.FontFamily = font;
        // Without a colour key the icon keeps the inherited foreground.
        if (colorKey != null) icon.Foreground = ThemeRes.Brush(colorKey);
        return IconOf(icon, tip);
    }

    // Trailing glyph buttons use the standard 32px.
    static Button IconOf(FrameworkElement content, string tip)
    {
        var btn = new Button
        {
            Content = content, Width = 32, Height = 32, Padding = new Thickness(0),
            Background = new SolidColorBrush(Colors.Transparent), BorderThickness = new Thickness(0),
            CornerRadius = new CornerRadius(4), VerticalAlignment = VerticalAlignment.Center,
        };
        ToolTipService.SetToolTip(btn, tip);
        // The automation name matches the tooltip, so screen readers announce the same text.
        AutomationProperties.SetName(btn, tip);
        return btn;
    }

    // MARK: helpers

    static string TitleOf(VaultItem? item)
        => item != null && item.Title.Length > 0 ? item.Title : "未命名";

    void OnCardsSizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Changes under half a pixel are ignored, so layout noise does not start repeated
        // re-measures.
        if (Math.Abs(e.NewSize.Width - _laidOutWidth) < 0.5) return;
        _laidOutWidth = e.NewSize.Width;
        // Re-measuring on the next tick makes the items panel lay the cards out again at the new
        // width.
        DispatcherQueue.TryEnqueue(() => Cards.ItemsPanelRoot?.InvalidateMeasure());
    }

    /// <summary>
    /// Reads application-level resources, not the page's own Resources, which AccountCard uses for
    /// CardTitle.
    /// </summary>
    static Style St(string key) => (Style)Microsoft.UI.Xaml.Application.Current.Resources[key];
    static Brush B(string key) => ThemeRes.Brush(key);
}
