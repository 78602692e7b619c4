using System.Diagnostics;

namespace RalriNor.Win.Platform;

/// <summary>用系统默认浏览器打开网址。</summary>
public static class External
{
    /// <summary>
    /// An address typed without a scheme ("github.com") is opened as https. Only web addresses are
    /// handed to the shell. Returns false when nothing could be opened.
    /// </summary>
    public static bool OpenUrl(string url)
    {
        var text = url.Trim();
        if (text.Length == 0) return false;
        if (!text.Contains("://")) text = "https://" + text;
        if (!Uri.TryCreate(text, UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)) return false;
        try
        {
            Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
            return true;
        }
        catch (Exception) { return false; }
    }
}
