namespace RalriNor.Core.Sync;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Xml.Linq;
using RalriNor.Core.State;
using RalriNor.Core.Storage;

// WebDAV 客户端（同步调用）：
//   根 = 设置里的网盘地址；账户目录 = 根/<AccountFolder>，各路径都相对账户目录。
//   账号取设置里的 WebdavUser，网盘密码取 SecureStore 的 "webdav_pass"，Basic 认证。
//   http:// 地址没开「允许明文连接」时一个字节也不发。
public static class WebDavBox
{
    /// <summary>
    /// One client is shared by every call. When the 30-second timeout expires it throws
    /// TaskCanceledException, which Send turns into IOException.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    private static readonly HttpMethod Propfind = new("PROPFIND");
    private static readonly HttpMethod Mkcol = new("MKCOL");
    private static readonly XNamespace Dav = "DAV:";

    /// <summary>
    /// Asks only for resourcetype, because that is all ListAt reads to tell folders from files.
    /// </summary>
    private const string PropfindBody =
        "<?xml version=\"1.0\" encoding=\"utf-8\"?><d:propfind xmlns:d=\"DAV:\"><d:prop><d:resourcetype/></d:prop></d:propfind>";

    /// <summary>地址、账号、网盘密码都有，而且不是被拦下的 http:// 地址。</summary>
    public static bool IsConfigured()
    {
        var s = SettingsStore.Current;
        return s.WebdavUrl.Trim().Length > 0 && s.WebdavUser.Trim().Length > 0
            && !string.IsNullOrEmpty(SecureStore.Get(Secure.WebdavPass)) && !InsecureBlocked();
    }

    /// <summary>地址是 http:// 而没开「允许明文连接」。</summary>
    public static bool InsecureBlocked() =>
        SettingsStore.Current.WebdavUrl.Trim().StartsWith("http://", StringComparison.OrdinalIgnoreCase)
        && !SettingsStore.Current.AllowInsecureWebdav;

    /// <summary>账户目录下 dir 里的条目名（不含 dir 自己）；目录不存在时为空表。</summary>
    public static List<string> List(string dir) =>
        ListAt(Url(AccountRoot(), dir, true)).Select(c => c.Name).ToList();

    /// <summary>文件内容；不存在时为 null，连不上或被拒绝时抛异常。</summary>
    public static string? Get(string path)
    {
        using var res = Send(HttpMethod.Get, Url(AccountRoot(), path, false));
        // Absent is checked before Ensure, so a missing file is null and not an error.
        if (res.StatusCode is HttpStatusCode.NotFound or HttpStatusCode.Gone) return null;
        Ensure(res);
        using var stream = res.Content.ReadAsStream();
        using var reader = new StreamReader(stream, Encoding.UTF8);
        return reader.ReadToEnd();
    }

    /// <summary>写文件，缺的上级目录先建出来。服务器不收返回 false，连不上抛异常。</summary>
    public static bool Put(string path, string body)
    {
        var root = AccountRoot();
        var url = Url(root, path, false);
        // Encoded once so the retry after MakeDirs sends the same bytes. Each Send gets fresh
        // content because disposing the request also disposes its content.
        var bytes = Encoding.UTF8.GetBytes(body);
        using (var res = Send(HttpMethod.Put, url, Content(bytes)))
        {
            if (res.IsSuccessStatusCode) return true;
            // 上级目录不在：409（RFC 4918）或有的服务器给 404
            if (res.StatusCode is not (HttpStatusCode.Conflict or HttpStatusCode.NotFound)) return false;
        }
        // Reached only for 409 or 404. A second failure returns false and does not try to create
        // folders again.
        MakeDirs(root, path);
        using var again = Send(HttpMethod.Put, url, Content(bytes));
        return again.IsSuccessStatusCode;
    }

    /// <summary>删文件；本来就没有也算删掉了。</summary>
    public static void Delete(string path)
    {
        using var res = Send(HttpMethod.Delete, Url(AccountRoot(), path, false));
        if (res.StatusCode is HttpStatusCode.NotFound or HttpStatusCode.Gone) return;
        Ensure(res);
    }

    /// <summary>网盘地址下的各个账户目录，键是显示名、值是目录名（两者相同）。没配齐时为 null。</summary>
    public static List<KeyValuePair<string, string>>? ListAccounts()
    {
        if (!IsConfigured()) return null;
        return ListAt(Url(BaseRoot(), "", true))
            .Where(c => c.IsDir)
            .Select(c => new KeyValuePair<string, string>(c.Name, c.Name))
            .ToList();
    }

    // ---- 内部 ------------------------------------------------------------

    private sealed record Child(string Name, bool IsDir);

    private static string BaseRoot() => SettingsStore.Current.WebdavUrl.Trim().TrimEnd('/');

    private static string AccountRoot()
    {
        // A folder that is empty after trimming means the account directory is the base URL
        // itself.
        var folder = SettingsStore.Current.AccountFolder.Trim().Trim('/');
        return folder.Length == 0 ? BaseRoot() : BaseRoot() + "/" + Escape(folder);
    }

    /// <summary>root + 相对路径，逐段转义；dir 为真时末尾带 '/'。</summary>
    private static Uri Url(string root, string rel, bool dir)
    {
        // Outer slashes are trimmed first, so "a/b/", "/a/b" and "a/b" all give the same URL.
        var tail = Escape(rel.Trim('/'));
        var s = tail.Length == 0 ? root : root + "/" + tail;
        return new Uri(dir ? s + "/" : s);
    }

    /// <summary>
    /// Each segment is escaped on its own, so '/' stays a separator and empty segments from "a//b"
    /// are dropped. For example, "my items/x" becomes "my%20items/x".
    /// </summary>
    private static string Escape(string rel) =>
        string.Join("/", rel.Split('/', StringSplitOptions.RemoveEmptyEntries).Select(Uri.EscapeDataString));

    /// <summary>从网盘地址起逐级 MKCOL 到 path 的上级目录；已存在的（405）不算错。</summary>
    private static void MakeDirs(string root, string path)
    {
        var segs = path.Trim('/').Split('/', StringSplitOptions.RemoveEmptyEntries);
        // 网盘地址指向的目录和账户目录本身都可能还没有
        var dirs = new List<Uri> { new(BaseRoot() + "/") };
        // Added only when an account folder is set, since otherwise root equals the base.
        if (root != BaseRoot()) dirs.Add(new Uri(root + "/"));
        // Starts at 1 and stops before the last segment, which is the file name. For
        // "items/a/b.enc" this creates items/ and then items/a/.
        for (int i = 1; i < segs.Length; i++)
            dirs.Add(Url(root, string.Join("/", segs.Take(i)), true));
        foreach (var d in dirs)
        {
            // The status is ignored: an existing folder (405) or any other answer is left for the
            // retried PUT to show. A connection failure still throws.
            using var _ = Send(Mkcol, d);
        }
    }

    private static List<Child> ListAt(Uri url)
    {
        // Depth 1 returns the folder and its direct children only.
        using var res = Send(Propfind, url, new StringContent(PropfindBody, Encoding.UTF8, "application/xml"), depth: "1");
        if (res.StatusCode is HttpStatusCode.NotFound or HttpStatusCode.Gone) return new List<Child>();
        Ensure(res);
        XDocument doc;
        using (var stream = res.Content.ReadAsStream())
        {
            try { doc = XDocument.Load(stream); }
            catch (System.Xml.XmlException e) { throw new IOException("网盘返回的目录列表读不懂：" + e.Message, e); }
        }
        // Both sides are decoded and stripped of the trailing '/', so an href that is escaped or
        // slashed differently from the request still matches.
        var self = PathOf(url);
        var list = new List<Child>();
        foreach (var r in doc.Descendants(Dav + "response"))
        {
            var href = r.Element(Dav + "href")?.Value.Trim();
            if (string.IsNullOrEmpty(href)) continue;
            // Resolving against the request URL handles both relative and absolute hrefs. An href
            // that cannot be resolved falls back to url, matches self, and is skipped.
            var path = PathOf(Uri.TryCreate(url, href, out var abs) ? abs : url);
            // 列表里的第一条通常是目录自己
            if (path == self) continue;
            var name = path[(path.LastIndexOf('/') + 1)..];
            if (name.Length == 0) continue;
            // Descendants is used because resourcetype sits inside propstat/prop, not directly
            // under response.
            var isDir = r.Descendants(Dav + "resourcetype").Any(t => t.Element(Dav + "collection") != null);
            list.Add(new Child(name, isDir));
        }
        return list;
    }

    /// <summary>解码后的路径，去掉末尾的 '/'，用来比较、取名字。</summary>
    private static string PathOf(Uri u) => Uri.UnescapeDataString(u.AbsolutePath).TrimEnd('/');

    private static ByteArrayContent Content(byte[] bytes)
    {
        var c = new ByteArrayContent(bytes);
        c.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        return c;
    }

    private static HttpResponseMessage Send(HttpMethod method, Uri url, HttpContent? content = null, string? depth = null)
    {
        // 明文地址没放行：在发出任何请求之前就停
        if (InsecureBlocked())
            throw new InvalidOperationException("地址是 http://：先打开「允许明文连接」，否则程序不会发出任何数据");
        var s = SettingsStore.Current;
        var req = new HttpRequestMessage(method, url) { Content = content };
        // Rebuilt on every request from the current settings, so a changed password takes effect
        // on the next call. A missing password is sent as empty.
        var token = Convert.ToBase64String(Encoding.UTF8.GetBytes(s.WebdavUser.Trim() + ":" + (SecureStore.Get(Secure.WebdavPass) ?? "")));
        req.Headers.Authorization = new AuthenticationHeaderValue("Basic", token);
        if (depth != null) req.Headers.Add("Depth", depth);
        try { return Http.Send(req); }
        catch (HttpRequestException e) { throw new IOException("连不上网盘：" + e.Message, e); }
        catch (TaskCanceledException e) { throw new IOException("网盘没有响应（超时）", e); }
        finally { req.Dispose(); }
    }

    private static void Ensure(HttpResponseMessage res)
    {
        if (res.IsSuccessStatusCode) return;
        var code = (int)res.StatusCode;
        throw new IOException(res.StatusCode switch
        {
            HttpStatusCode.Unauthorized => "网盘账号或网盘密码不对（401）",
            HttpStatusCode.Forbidden => "网盘拒绝访问这个目录（403）",
            _ => $"网盘返回错误 {code} {res.ReasonPhrase}".TrimEnd(),
        });
    }
}
