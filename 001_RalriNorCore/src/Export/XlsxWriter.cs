using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace RalriNor.Core.Export;

/// <summary>写最小的 xlsx：内容类型、关系、工作簿、样式和各工作表，格子一律是内联字符串。</summary>
/// <remarks>
/// 工作表按传入顺序写成 sheet1.xml、sheet2.xml……，和 XlsxImport 的读法一一对应；
/// 不写共享字符串表，空格子不写。
/// </remarks>
public static class XlsxWriter
{
    private const string MainNs = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
    private const string RelNs = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
    private const string PkgRelNs = "http://schemas.openxmlformats.org/package/2006/relationships";
    private const string Decl = "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>\n";

    public static byte[] Build(List<XlsxSheet> sheets)
    {
        using var ms = new MemoryStream();
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, leaveOpen: true))
        {
            Add(zip, "[Content_Types].xml", ContentTypes(sheets.Count));
            Add(zip, "_rels/.rels", Decl +
                $"<Relationships xmlns=\"{PkgRelNs}\">" +
                $"<Relationship Id=\"rId1\" Type=\"{RelNs}/officeDocument\" Target=\"xl/workbook.xml\"/>" +
                "</Relationships>");
            Add(zip, "xl/workbook.xml", Workbook(sheets));
            Add(zip, "xl/_rels/workbook.xml.rels", WorkbookRels(sheets.Count));
            Add(zip, "xl/styles.xml", Styles());
            for (int i = 0; i < sheets.Count; i++)
                Add(zip, $"xl/worksheets/sheet{i + 1}.xml", Worksheet(sheets[i]));
        }
        return ms.ToArray();
    }

    private static void Add(ZipArchive zip, string name, string xml)
    {
        var entry = zip.CreateEntry(name, CompressionLevel.Optimal);
        using var s = entry.Open();
        var bytes = new UTF8Encoding(false).GetBytes(xml);
        s.Write(bytes, 0, bytes.Length);
    }

    private static string ContentTypes(int sheetCount)
    {
        var sb = new StringBuilder(Decl);
        sb.Append("<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\">");
        sb.Append("<Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/>");
        sb.Append("<Default Extension=\"xml\" ContentType=\"application/xml\"/>");
        sb.Append("<Override PartName=\"/xl/workbook.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml\"/>");
        sb.Append("<Override PartName=\"/xl/styles.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.styles+xml\"/>");
        for (int i = 1; i <= sheetCount; i++)
            sb.Append($"<Override PartName=\"/xl/worksheets/sheet{i}.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml\"/>");
        sb.Append("</Types>");
        return sb.ToString();
    }

    private static string Workbook(List<XlsxSheet> sheets)
    {
        var sb = new StringBuilder(Decl);
        sb.Append($"<workbook xmlns=\"{MainNs}\" xmlns:r=\"{RelNs}\"><sheets>");
        // XlsxImport 按 <sheet name="..."> 出现的顺序对应 sheetN.xml。
        for (int i = 0; i < sheets.Count; i++)
            sb.Append($"<sheet name=\"{Escape(sheets[i].Name)}\" sheetId=\"{i + 1}\" r:id=\"rId{i + 1}\"/>");
        sb.Append("</sheets></workbook>");
        return sb.ToString();
    }

    private static string WorkbookRels(int sheetCount)
    {
        var sb = new StringBuilder(Decl);
        sb.Append($"<Relationships xmlns=\"{PkgRelNs}\">");
        for (int i = 1; i <= sheetCount; i++)
            sb.Append($"<Relationship Id=\"rId{i}\" Type=\"{RelNs}/worksheet\" Target=\"worksheets/sheet{i}.xml\"/>");
        sb.Append($"<Relationship Id=\"rId{sheetCount + 1}\" Type=\"{RelNs}/styles\" Target=\"styles.xml\"/>");
        sb.Append("</Relationships>");
        return sb.ToString();
    }

    /// <summary>Excel 要的最小样式表：一种字体、两种填充、一种边框、一种格式。</summary>
    private static string Styles() => Decl +
        $"<styleSheet xmlns=\"{MainNs}\">" +
        "<fonts count=\"1\"><font><sz val=\"11\"/><name val=\"Calibri\"/></font></fonts>" +
        "<fills count=\"2\"><fill><patternFill patternType=\"none\"/></fill><fill><patternFill patternType=\"gray125\"/></fill></fills>" +
        "<borders count=\"1\"><border><left/><right/><top/><bottom/><diagonal/></border></borders>" +
        "<cellStyleXfs count=\"1\"><xf numFmtId=\"0\" fontId=\"0\" fillId=\"0\" borderId=\"0\"/></cellStyleXfs>" +
        "<cellXfs count=\"1\"><xf numFmtId=\"0\" fontId=\"0\" fillId=\"0\" borderId=\"0\" xfId=\"0\"/></cellXfs>" +
        "<cellStyles count=\"1\"><cellStyle name=\"Normal\" xfId=\"0\" builtinId=\"0\"/></cellStyles>" +
        "</styleSheet>";

    private static string Worksheet(XlsxSheet sheet)
    {
        var sb = new StringBuilder(Decl);
        sb.Append($"<worksheet xmlns=\"{MainNs}\"><sheetData>");
        int r = 1;
        Row(sb, r++, sheet.Header);
        foreach (var row in sheet.Rows) Row(sb, r++, row);
        sb.Append("</sheetData></worksheet>");
        return sb.ToString();
    }

    /// <summary>一行；行和格子都写成成对的标签（不自闭合），读取方的正则按成对标签取。</summary>
    private static void Row(StringBuilder sb, int r, IReadOnlyList<string> cells)
    {
        sb.Append($"<row r=\"{r}\">");
        for (int c = 0; c < cells.Count; c++)
        {
            var v = cells[c] ?? "";
            if (v.Length == 0) continue;
            sb.Append($"<c r=\"{ColName(c)}{r}\" t=\"inlineStr\"><is><t xml:space=\"preserve\">{Escape(v)}</t></is></c>");
        }
        sb.Append("</row>");
    }

    /// <summary>0→A，25→Z，26→AA。</summary>
    private static string ColName(int index)
    {
        var s = "";
        for (int n = index + 1; n > 0; n = (n - 1) / 26)
            s = (char)('A' + (n - 1) % 26) + s;
        return s;
    }

    /// <summary>转义五个 XML 实体；XML 里不允许出现的控制字符和落单的代理项直接丢掉。</summary>
    private static string Escape(string s)
    {
        var sb = new StringBuilder(s.Length);
        for (int i = 0; i < s.Length; i++)
        {
            char ch = s[i];
            switch (ch)
            {
                case '&': sb.Append("&amp;"); break;
                case '<': sb.Append("&lt;"); break;
                case '>': sb.Append("&gt;"); break;
                case '"': sb.Append("&quot;"); break;
                case '\'': sb.Append("&apos;"); break;
                default:
                    if (char.IsHighSurrogate(ch) && i + 1 < s.Length && char.IsLowSurrogate(s[i + 1]))
                    {
                        sb.Append(ch).Append(s[++i]);
                    }
                    else if (ch == '\t' || ch == '\n' || ch == '\r' ||
                             (ch >= 0x20 && !char.IsSurrogate(ch) && ch != '\uFFFE' && ch != '\uFFFF'))
                    {
                        sb.Append(ch);
                    }
                    break;
            }
        }
        return sb.ToString();
    }
}
