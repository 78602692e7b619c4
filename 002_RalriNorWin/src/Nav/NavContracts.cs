namespace RalriNor.Win.Nav;

/// <summary>
/// A page that names its place for the shell's crumb bar: the titles from the tab root down to
/// itself, e.g. 「密码库」 then the platform's title.
/// </summary>
public interface ICrumbProvider
{
    List<string> Crumbs();
}

/// <summary>
/// A page that re-reads AppState when the shell passes on a state change. The call may come
/// often and from any Notifier event, so pages coalesce it themselves.
/// </summary>
public interface IStateAware
{
    void RefreshState();
}

/// <summary>
/// A page whose content can be refreshed from the cloud; the shell's refresh button calls it.
/// </summary>
public interface IRefreshAction
{
    Task RefreshNowAsync();
}

/// <summary>
/// A page with layers of its own inside one frame entry (a settings sub-page, a setup step).
/// The shell's back goes through <see cref="PopInner"/> while <see cref="CanPop"/> is true, and
/// only then leaves the page.
/// </summary>
public interface IPopInner
{
    bool CanPop { get; }
    void PopInner();
}
