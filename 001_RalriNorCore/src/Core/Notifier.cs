namespace RalriNor.Core;

/// <summary>
/// "The app state changed": raised by the Core, from any thread; the shell subscribes and marshals
/// to its UI thread itself.
/// </summary>
public static class Notifier
{
    public static event Action? Changed;

    public static void Raise() => Changed?.Invoke();
}
