// Stands in for Mammoth (.docx to HTML; no registry here serves it): reads the document with DocumentFormat.OpenXml;
// what it cannot map becomes a warning.
using System.Text;
using System.Text.RegularExpressions;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Blip = DocumentFormat.OpenXml.Drawing.Blip;
using DocProperties = DocumentFormat.OpenXml.Drawing.Wordprocessing.DocProperties;

namespace Mammoth;

public sealed class Result(string value, ISet<string> warnings)
{
    public string Value { get; } = value;
    public ISet<string> Warnings { get; } = warnings;
}

public sealed class DocumentConverter
{
    // Run formatting and the element it becomes; an empty element drops it. Outermost first.
    private readonly Dictionary<string, string> _runs = new() { ["b"] = "strong", ["i"] = "em", ["u"] = "", ["strike"] = "s" };
    private readonly List<string> _mapWarnings = new();

    // One mapping a line: "b", "i", "u" or "strike" => an element name, or nothing to drop the formatting.
    public DocumentConverter AddStyleMap(string styleMap)
    {
        foreach (var line in styleMap.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith("#")))
        {
            // Only a bare run-format line such as "b => em" is read in this stub. Mammoth also
            // takes paragraph and run style selectors, such as p[style-name='Heading 1'] => h1,
            // which this stub reports as not understood.
            var map = Regex.Match(line, @"^(\w+)\s*=>\s*(\w*)$");
            if (map.Success && _runs.ContainsKey(map.Groups[1].Value))
                _runs[map.Groups[1].Value] = map.Groups[2].Value;
            else
                _mapWarnings.Add("Did not understand this style mapping: " + line);
        }
        return this;
    }

    public Result ConvertToHtml(Stream stream)
    {
        WordprocessingDocument document;
        try { document = WordprocessingDocument.Open(stream, false); }
        catch (Exception ex) when (ex is OpenXmlPackageException or FormatException) { throw new InvalidDataException(ex.Message, ex); }
        using (document)
            return new Conversion(this, document.MainDocumentPart ?? throw new InvalidDataException("The file holds no document."))
                .Run();
    }

    private sealed class Conversion(DocumentConverter converter, MainDocumentPart main)
    {
        private readonly StringBuilder _html = new();
        private readonly HashSet<string> _warnings = new(converter._mapWarnings);
        private readonly List<string> _lists = new();

        public Result Run()
        {
            foreach (var element in main.Document.Body?.ChildElements ?? Enumerable.Empty<OpenXmlElement>())
                Block(element);
            CloseLists();
            return new(_html.ToString(), _warnings);
        }

        private void Warn(OpenXmlElement e) => _warnings.Add($"Skipped what cannot be converted: {e.Prefix}:{e.LocalName}");

        private void Block(OpenXmlElement e)
        {
            switch (e)
            {
                case Paragraph p: Paragraph(p); break;
                case Table t: CloseLists(); Table(t); break;
                case SdtBlock sdt: foreach (var c in sdt.SdtContentBlock?.ChildElements ?? Enumerable.Empty<OpenXmlElement>()) Block(c); break;
                case SectionProperties or BookmarkStart or BookmarkEnd or TableCellProperties: break;
                default: Warn(e); break;
            }
        }

        private void Paragraph(Paragraph p)
        {
            var inner = Inline(p.ChildElements);
            var styleId = p.ParagraphProperties?.ParagraphStyleId?.Val?.Value;
            var style = main.StyleDefinitionsPart?.Styles?.Elements<Style>().FirstOrDefault(s => s.StyleId?.Value == styleId);
            var name = style?.StyleName?.Val?.Value ?? styleId ?? "";
            var numbering = p.ParagraphProperties?.NumberingProperties ?? style?.StyleParagraphProperties?.NumberingProperties;
            if (numbering?.NumberingId?.Val?.Value is int numId and not 0)
            {
                if (inner.Length > 0)
                    ListItem(numId, numbering.NumberingLevelReference?.Val?.Value ?? 0, inner);
                return;
            }
            CloseLists();
            if (inner.Length == 0)
                return;
            var heading = Regex.Match(name, @"^heading ([1-6])$", RegexOptions.IgnoreCase);
            if (!heading.Success && name.ToLowerInvariant() is not ("" or "normal" or "list paragraph"))
                _warnings.Add($"Unrecognised paragraph style: '{name}' (Style ID: {styleId})");
            var tag = heading.Success ? "h" + heading.Groups[1].Value : "p";
            _html.Append($"<{tag}>{inner}</{tag}>");
        }

        // A list item at its level (0 outermost); deeper lists sit inside the item before them.
        private void ListItem(int numId, int level, string inner)
        {
            var tag = Bullet(numId, level) ? "ul" : "ol";
            while (_lists.Count > level + 1 || _lists.Count == level + 1 && _lists[level] != tag)
                CloseList();
            if (_lists.Count == level + 1)
                _html.Append("</li><li>");
            for (; _lists.Count < level + 1; _lists.Add(tag))
                _html.Append($"<{tag}><li>");
            _html.Append(inner);
        }

        private void CloseList()
        {
            _html.Append($"</li></{_lists[_lists.Count - 1]}>");
            _lists.RemoveAt(_lists.Count - 1);
        }

        private void CloseLists()
        {
            while (_lists.Count > 0)
                CloseList();
        }

        private bool Bullet(int numId, int level)
        {
            var numbering = main.NumberingDefinitionsPart?.Numbering;
            var abstractId = numbering?.Elements<NumberingInstance>().FirstOrDefault(n => n.NumberID?.Value == numId)?.AbstractNumId?.Val?.Value;
            var definition = numbering?.Elements<AbstractNum>().FirstOrDefault(a => a.AbstractNumberId?.Value == abstractId);
            var format = definition?.Elements<Level>().FirstOrDefault(l => l.LevelIndex?.Value == level)?.NumberingFormat?.Val;
            return format?.Value == NumberFormatValues.Bullet;
        }

        private void Table(Table table)
        {
            _html.Append("<table>");
            foreach (var row in table.Elements<TableRow>())
            {
                _html.Append("<tr>");
                foreach (var cell in row.Elements<TableCell>())
                {
                    if (cell.TableCellProperties?.VerticalMerge is not null)
                        _warnings.Add("Vertically merged table cells are kept as separate cells.");
                    var span = cell.TableCellProperties?.GridSpan?.Val?.Value ?? 1;
                    _html.Append(span > 1 ? $"<td colspan=\"{span}\">" : "<td>");
                    foreach (var e in cell.ChildElements)
                        Block(e);
                    CloseLists();
                    _html.Append("</td>");
                }
                _html.Append("</tr>");
            }
            _html.Append("</table>");
        }

        private string Inline(IEnumerable<OpenXmlElement> children)
        {
            var html = new StringBuilder();
            foreach (var e in children)
                switch (e)
                {
                    case Run r:
                        html.Append(Run(r));
                        break;
                    case Hyperlink link:
                        var text = Inline(link.ChildElements);
                        var target = main.HyperlinkRelationships.FirstOrDefault(h => h.Id == link.Id?.Value)?.Uri.OriginalString;
                        html.Append(target is null ? text : $"<a href=\"{Escape(target)}\">{text}</a>");
                        break;
                    case SdtRun sdt:
                        html.Append(Inline(sdt.SdtContentRun?.ChildElements ?? Enumerable.Empty<OpenXmlElement>()));
                        break;
                    case SimpleField or InsertedRun:
                        html.Append(Inline(e.ChildElements));
                        break;
                    case ParagraphProperties or BookmarkStart or BookmarkEnd or ProofError or DeletedRun:
                        break;
                    default:
                        Warn(e);
                        break;
                }
            // Neighbouring runs with the same formatting share one element.
            var merged = html.ToString();
            foreach (var tag in converter._runs.Values.Where(t => t.Length > 0))
                merged = merged.Replace($"</{tag}><{tag}>", "");
            return merged;
        }

        private string Run(Run run)
        {
            var html = new StringBuilder();
            foreach (var e in run.ChildElements)
                switch (e)
                {
                    case Text t: html.Append(Escape(t.Text)); break;
                    case TabChar: html.Append('\t'); break;
                    case NoBreakHyphen: html.Append('-'); break;
                    case Break b when b.Type is null || b.Type.Value == BreakValues.TextWrapping: html.Append("<br />"); break;
                    case CarriageReturn: html.Append("<br />"); break;
                    case Drawing d: html.Append(Picture(d)); break;
                    case RunProperties or Break or LastRenderedPageBreak or FieldChar or FieldCode: break;
                    // A footnote or endnote reference inside a run only produces a warning in this
                    // stub, while Mammoth turns it into a link to a list of the notes at the end
                    // of the HTML.
                    default: Warn(e); break;
                }
            var p = run.RunProperties;
            var formats = new[]
            {
                ("strike", On(p?.Strike) || On(p?.DoubleStrike)),
                ("u", p?.Underline is { } u && u.Val?.Value != UnderlineValues.None),
                ("i", On(p?.Italic)),
                ("b", On(p?.Bold)),
            };
            var text = html.ToString();
            foreach (var (format, on) in formats)
                if (on && text.Length > 0 && converter._runs[format] is { Length: > 0 } tag)
                    text = $"<{tag}>{text}</{tag}>";
            return text;
        }

        private static string Escape(string text)
            => text.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");

        private static bool On(OnOffType? value) => value is not null && (value.Val is null || value.Val.Value);

        // A picture embedded in the document becomes a data: image.
        private string Picture(Drawing drawing)
        {
            var id = drawing.Descendants<Blip>().FirstOrDefault()?.Embed?.Value;
            if (main.Parts.FirstOrDefault(p => p.RelationshipId == id).OpenXmlPart is not ImagePart image)
            {
                _warnings.Add("Skipped a drawing that is not an embedded picture.");
                return "";
            }
            using var source = image.GetStream();
            var bytes = new MemoryStream();
            source.CopyTo(bytes);
            var alt = drawing.Descendants<DocProperties>().FirstOrDefault()?.Description?.Value;
            return $"<img src=\"data:{image.ContentType};base64,{Convert.ToBase64String(bytes.ToArray())}\""
                + (alt is null ? "" : $" alt=\"{Escape(alt)}\"") + " />";
        }
    }
}
