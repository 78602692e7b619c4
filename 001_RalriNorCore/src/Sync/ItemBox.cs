namespace RalriNor.Core.Sync;

using System.Collections.Generic;

/// <summary>
/// 一个云端存放处：路径都相对账户目录，如 "items/&lt;名字&gt;"、"user.pmu"、"devices/&lt;设备号&gt;.pm"。
/// </summary>
public interface ItemBox
{
    /// <summary>给人看的名字，出错提示里用。</summary>
    string Name { get; }

    /// <summary>两次自动拉取之间至少隔多少毫秒。</summary>
    long PullEveryMs { get; }

    bool IsConfigured();

    /// <summary>目录下的文件名（不带目录）；目录不存在时为空表。</summary>
    List<string> List(string dir);

    /// <summary>文件内容；文件不存在时为 null。</summary>
    string? Get(string path);

    bool Put(string path, string body);

    void Del(string path);

    /// <summary>写本机的设备清单；内容没变不写时返回 false。</summary>
    bool PutManifest(string json);

    /// <summary>按顺序逐个上传，遇到第一个失败（返回 false 或抛异常）就停，返回已上传的个数。</summary>
    int PutAll(IEnumerable<(string path, string body)> files)
    {
        int done = 0;
        foreach (var (path, body) in files)
        {
            bool ok;
            // A thrown exception counts as a failure too. If the third of five files fails, 2 is
            // returned and files four and five are never tried.
            try { ok = Put(path, body); }
            catch { ok = false; }
            if (!ok) break;
            done++;
        }
        return done;
    }
}
