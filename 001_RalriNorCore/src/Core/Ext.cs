namespace RalriNor.Core;

public static class Ext
{
    /// <summary>Applies <paramref name="f"/> to a non-null receiver; a null receiver gives default.</summary>
    public static R? Let<T, R>(this T? self, Func<T, R> f) where T : class => self is null ? default : f(self);
}
