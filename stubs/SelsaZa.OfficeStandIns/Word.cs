// Stand-in for Word.Application, with only the members OfficeEmailConverter calls. It opens the
// MHTML the converter hands it, takes the text of its HTML part, and exports that text as a PDF
// (PdfPig, a standard font). Parameter names are Word's, since the converter passes named arguments.
using System.Net;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using MimeKit;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;

namespace SelsaZa.OfficeStandIns;

[ProgId("Word.Application")]
public sealed class WordApplication
{
    public bool Visible { get; set; }
    public int DisplayAlerts { get; set; }
    public WordDocuments Documents { get; } = new();

    public void Quit(bool SaveChanges) { }
}

public sealed class WordDocuments
{
    internal readonly List<WordDocument> Opened = [];

    public int Count => Opened.Count;

    public WordDocument Open(string FileName, bool ConfirmConversions, bool ReadOnly, bool AddToRecentFiles, bool Visible)
    {
        var document = new WordDocument(this, TextOf(MimeMessage.Load(FileName).HtmlBody ?? ""));
        Opened.Add(document);
        return document;
    }

    /// <summary>The text of an HTML page: block tags become line breaks, entities are decoded.</summary>
    private static string TextOf(string html)
    {
        html = Regex.Replace(html, @"<(head|style|script)\b.*?</\1\s*>", "", RegexOptions.Singleline | RegexOptions.IgnoreCase);
        html = Regex.Replace(html, @"\s+", " ");
        html = Regex.Replace(html, @"</t[dh]\s*>", " ", RegexOptions.IgnoreCase);
        html = Regex.Replace(html, @"<(br|hr|/p|/div|/tr|/table|/li|/h[1-6])\b[^>]*>", "\n", RegexOptions.IgnoreCase);
        return WebUtility.HtmlDecode(Regex.Replace(html, "<[^>]*>", ""));
    }
}

public sealed class WordDocument
{
    private const int WdFormatPdf = 17;
    private const double FontSize = 10, LineHeight = 14, Margin = 50;

    private readonly WordDocuments _documents;
    private readonly string _text;

    internal WordDocument(WordDocuments documents, string text)
    {
        _documents = documents;
        _text = text;
    }

    public void SaveAs2(string FileName, int FileFormat)
    {
        if (FileFormat != WdFormatPdf)
            throw new COMException("This stand-in for Word exports PDF only.");

        var builder = new PdfDocumentBuilder();
        var font = builder.AddStandard14Font(Standard14Font.Helvetica);
        var page = builder.AddPage(PageSize.A4);
        var y = page.PageSize.Height - Margin;
        // Measuring throws for a character the standard font lacks. Those, and U+0080 to U+00FF,
        // which PdfPig writes under another glyph's code, are written as '?'.
        bool CanWrite(char c)
        {
            try { return (c < 0x80 || c > 0xFF) && page.MeasureText(c.ToString(), FontSize, new PdfPoint(Margin, y), font) != null; }
            catch (InvalidOperationException) { return false; }
        }
        var text = new string(_text.Select(c => c == '\n' || CanWrite(c) ? c : '?').ToArray());
        foreach (var line in Lines(text))
        {
            if (y < Margin)
            {
                page = builder.AddPage(PageSize.A4);
                y = page.PageSize.Height - Margin;
            }
            if (line.Length > 0)
                page.AddText(line, FontSize, new PdfPoint(Margin, y), font);
            y -= LineHeight;
        }
        File.WriteAllBytes(FileName, builder.Build());
    }

    public void Close(bool SaveChanges) => _documents.Opened.Remove(this);

    /// <summary>The text wrapped to the page width at spaces; a word longer than a line is cut.</summary>
    private static IEnumerable<string> Lines(string text)
    {
        foreach (var paragraph in text.Split('\n'))
        {
            var pieces = Regex.Matches(paragraph.Trim(), @".{1,90}(\s|$)|.{90}");
            if (pieces.Count == 0) yield return "";
            foreach (Match piece in pieces)
                yield return piece.Value.Trim();
        }
    }
}
