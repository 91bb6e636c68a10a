// Stand-in for classic Outlook's Outlook.Application, with only the members OfficeEmailConverter
// calls. OpenSharedItem reads the .msg with MsgReader; SaveAs writes the message as MHTML: its
// header (From, Sent, To, Cc, Subject, attachment names) and its HTML body, or else its text body.
using System.Net;
using System.Runtime.InteropServices;
using MimeKit;
using MsgReader.Outlook;

namespace SelsaZa.OfficeStandIns;

[ProgId("Outlook.Application")]
public sealed class OutlookApplication
{
    public OutlookSession Session { get; } = new();
    public OutlookExplorers Explorers { get; } = new();

    public void Quit() { }
}

/// <summary>No Outlook window is ever open here.</summary>
public sealed class OutlookExplorers
{
    public int Count => 0;
}

public sealed class OutlookSession
{
    private const int EFail = unchecked((int)0x80004005);

    public OutlookItem OpenSharedItem(string Path)
    {
        // Outlook refuses a damaged file with a plain COM error, not one that means it died.
        try { return new OutlookItem(new Storage.Message(Path, FileAccess.Read)); }
        catch (Exception e) when (e is not COMException)
        { throw new COMException("Outlook can't open this file: " + e.Message, EFail); }
    }
}

public sealed class OutlookItem
{
    private const int OlMhtml = 10;

    private readonly Storage.Message _message;

    internal OutlookItem(Storage.Message message) => _message = message;

    public void SaveAs(string Path, int Type)
    {
        if (Type != OlMhtml)
            throw new COMException("This stand-in for Outlook saves MHTML only.");

        var m = _message;
        var attachments = m.Attachments.Select(a => a is Storage.Attachment file ? file.FileName : ((Storage.Message)a).FileName);
        var header = new (string Name, string? Value)[]
        {
            ("From", m.Sender is { } sender ? $"{sender.DisplayName} <{sender.Email}>" : null),
            ("Sent", m.SentOn?.ToString("f")),
            ("To", m.GetEmailRecipients(RecipientType.To, false, false)),
            ("Cc", m.GetEmailRecipients(RecipientType.Cc, false, false)),
            ("Subject", m.Subject),
            ("Attachments", string.Join("; ", attachments)),
        }.Where(field => !string.IsNullOrEmpty(field.Value))
         .Select(field => $"<p><b>{field.Name}:</b> {WebUtility.HtmlEncode(field.Value)}</p>");
        var body = m.BodyHtml ?? "<p>" + WebUtility.HtmlEncode(m.BodyText ?? "").Replace("\n", "<br>") + "</p>";

        var html = "<html><body>" + string.Concat(header) + "<hr>" + body + "</body></html>";
        new MimeMessage { Subject = m.Subject ?? "", Body = new MultipartRelated { Root = new TextPart("html") { Text = html } } }
            .WriteTo(Path);
    }

    public void Close(int SaveMode) => _message.Dispose();
}
