/*
 * Tests EmlToMhtml.Convert by writing an .eml into a temporary folder, converting it to out.mht,
 * and reloading the result with MimeKit so each test can inspect the produced MIME tree and HTML.
 * One test covers an HTML email with an inline image and an attachment, one a plain-text email,
 * and one an empty input.
 */
using MimeKit;
using SelsaZa.Core.Eml;

namespace SelsaZa.Tests;

public sealed class EmlToMhtmlTests
{
    /// <summary>
    /// Input and output share the test's folder, so disposing the folder removes both.
    /// </summary>
    private static MimeMessage Convert(TempFolder folder, string eml)
    {
        var mht = Path.Combine(folder.Path, "out.mht");
        EmlToMhtml.Convert(folder.Write("in.eml", eml), mht);
        return MimeMessage.Load(mht);
    }

    [Fact]
    public void Html_email_gets_a_header_block_keeps_its_inline_image_and_leaves_attachments_out()
    {
        var builder = new BodyBuilder { HtmlBody = "<html><body><p>Hello <img src=\"cid:logo@x\"></p></body></html>" };
        // The ContentId matches the cid:logo@x reference in the HTML, so this part is the inline
        // image the output must keep.
        builder.LinkedResources.Add("logo.png", new byte[] { 1, 2, 3 }).ContentId = "logo@x";
        builder.Attachments.Add("report.pdf", new byte[] { 4, 5, 6 });
        // The angle brackets and ampersand in the subject test HTML escaping in the header block.
        var email = new MimeMessage { Subject = "Q1 <draft> & more", Body = builder.ToMessageBody() };
        email.From.Add(new MailboxAddress("Ann", "ann@example.com"));
        email.To.Add(new MailboxAddress("Bob", "bob@example.com"));
        email.Cc.Add(new MailboxAddress("Cy", "cy@example.com"));

        using var folder = new TempFolder();
        var mht = Convert(folder, email.ToString());

        var related = Assert.IsType<MultipartRelated>(mht.Body);
        var html = Assert.IsType<TextPart>(related.Root).Text;
        Assert.Contains("<b>Subject:</b></td><td>Q1 &lt;draft&gt; &amp; more</td>", html);
        foreach (var value in new[] { "ann@example.com", "bob@example.com", "cy@example.com", "<b>Sent:</b>", "report.pdf" })
            Assert.Contains(value, html);
        // The header block sits inside the email's own body, ahead of its content.
        Assert.True(html.IndexOf("<b>From:</b>") > html.IndexOf("<body>") && html.IndexOf("<b>From:</b>") < html.IndexOf("Hello"));
        // These are the direct parts of the related body: the HTML root and the logo; report.pdf
        // appears only as a name in the header block, so there are two parts and the image is at
        // index 1.
        var parts = related.OfType<MimePart>().ToList();
        Assert.Equal(2, parts.Count);
        Assert.Equal("logo@x", parts[1].ContentId);
    }

    [Fact]
    public void Text_email_is_escaped_with_its_line_breaks_kept()
    {
        using var folder = new TempFolder();
        // Each CRLF in the plain body becomes a br tag followed by a newline, and the less-than
        // sign is escaped.
        var html = Convert(folder, Fixtures.Eml("Plain", "a < b\r\nsecond line")).HtmlBody;
        Assert.Contains("a &lt; b<br>\nsecond line", html);
        // The fixture email has no Cc header, so no Cc row should be written.
        Assert.DoesNotContain("Cc:", html);
    }

    [Fact]
    public void A_file_that_is_not_an_email_throws_FormatException()
    {
        using var folder = new TempFolder();
        // An empty file is not an email, so the conversion should throw FormatException.
        Assert.Throws<FormatException>(() => Convert(folder, ""));
    }
}
