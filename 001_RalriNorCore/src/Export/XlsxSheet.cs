using System.Collections.Generic;

namespace RalriNor.Core.Export;

/// <summary>一个工作表:表名 + 表头 + 行。</summary>
public sealed record XlsxSheet(string Name, IReadOnlyList<string> Header, IReadOnlyList<IReadOnlyList<string>> Rows);
