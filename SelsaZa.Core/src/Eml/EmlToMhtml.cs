using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using MimeKit;

namespace SelsaZa.Core.Eml
{
    /// <summary>
    /// Turns a saved .eml into an MHTML file that Word can open: one multipart/related part with a
    /// text/html root, holding a header block, the message body and the inline images it shows.
    /// </summary>
    public static class EmlToMhtml
    {
        /// <summary>Throws FormatException (from MimeKit) when the file isn't an email.</summary>
        public static void Convert(string emlPath, string mhtPath)
        {
            var message = MimeMessage.Load(emlPath);
            var header = HeaderBlock(message);

            string html;
            if (message.HtmlBody is { } body)
            {
                // The header goes at the top of the email's own body, so its styles and layout stay.
                var tag = Regex.Match(body, @"<body\b[^>]*>", RegexOptions.IgnoreCase);
                html = tag.Success ? body.Insert(tag.Index + tag.Length, header) : header + body;
            }
            else
            {
                var text = WebUtility.HtmlEncode(message.TextBody ?? "").Replace("\r\n", "\n").Replace("\n", "<br>\n");
                html = "<html><body>" + header + text + "</body></html>";
            }

            var related = new MultipartRelated { Root = new TextPart("html") { Text = html } };
            // Only the images the HTML points at by cid: travel along; attachments are left out.
            foreach (var image in message.BodyParts.OfType<MimePart>())
            {
                if (image.ContentId != null && html.IndexOf("cid:" + image.ContentId, StringComparison.OrdinalIgnoreCase) >= 0)
                    related.Add(image);
            }

            var mht = new MimeMessage { Subject = message.Subject ?? "", Body = related };
            mht.WriteTo(mhtPath);
        }

        private static string HeaderBlock(MimeMessage message)
        {
            var attachments = message.Attachments
                .Select(a => a.ContentDisposition?.FileName ?? a.ContentType.Name)
                .Where(name => !string.IsNullOrEmpty(name));
            var rows = new List<(string Name, string Value)>
            {
                ("From", message.From.ToString()),
                ("Sent", message.Date == DateTimeOffset.MinValue ? "" : message.Date.ToString("f")),
                ("To", message.To.ToString()),
                ("Cc", message.Cc.ToString()),
                ("Subject", message.Subject ?? ""),
                ("Attachments", string.Join("; ", attachments)),
            };
            var cells = rows.Where(row => row.Value.Length > 0).Select(row =>
                $"<tr><td style=\"padding-right:12px;vertical-align:top\"><b>{row.Name}:</b></td><td>{WebUtility.HtmlEncode(row.Value)}</td></tr>");
            return "<table style=\"font-family:Segoe UI,Arial,sans-serif;font-size:10pt\">" + string.Concat(cells) + "</table><hr>";
        }
    }
}
