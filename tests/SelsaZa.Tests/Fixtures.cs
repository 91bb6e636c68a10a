using System.Runtime.CompilerServices;
using System.Text;
using OpenMcdf;
using UglyToad.PdfPig;

// The stand-in registry and the window are process-wide, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SelsaZa.Tests;

/// <summary>A folder of its own for one test, deleted afterwards.</summary>
internal sealed class TempFolder : IDisposable
{
    public string Path { get; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "selsaza-" + Guid.NewGuid().ToString("N"));

    public TempFolder() => Directory.CreateDirectory(Path);

    /// <summary>Writes a file below this folder, making its folders, and returns its path.</summary>
    public string Write(string relative, string content = "x")
    {
        var path = System.IO.Path.Combine(Path, relative);
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
        File.WriteAllText(path, content);
        return path;
    }

    public void Dispose() => Directory.Delete(Path, true);
}

internal static class Fixtures
{
    /// <summary>Per-user settings and logs go to a temporary folder, not the user's own.</summary>
    [ModuleInitializer]
    internal static void KeepUserDataInTemp() => Environment.SetEnvironmentVariable("XDG_DATA_HOME",
        Path.Combine(Path.GetTempPath(), "selsaza-user-" + Guid.NewGuid().ToString("N")));

    public static string Eml(string subject, string body) =>
        $"From: Ann <ann@example.com>\r\nTo: Bob <bob@example.com>\r\nSubject: {subject}\r\n" +
        $"Date: Mon, 7 Dec 2026 09:30:00 +0000\r\nContent-Type: text/plain\r\n\r\n{body}\r\n";

    /// <summary>A minimal .msg (a compound file) with a subject, a plain-text body, a sender and one To.</summary>
    public static string WriteMsg(string path, string subject, string body)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using var root = RootStorage.Create(path);
        Put(root, "__substg1.0_001A001F", Text("IPM.Note"));
        Put(root, "__substg1.0_0037001F", Text(subject));
        Put(root, "__substg1.0_1000001F", Text(body));
        Put(root, "__substg1.0_0C1A001F", Text("Ann"));
        Put(root, "__substg1.0_0C1F001F", Text("ann@example.com"));
        Put(root, "__substg1.0_0E04001F", Text("Bob"));
        Put(root, "__properties_version1.0", new byte[32]);
        var names = root.CreateStorage("__nameid_version1.0");
        foreach (var id in new[] { "0002", "0003", "0004" })
            Put(names, $"__substg1.0_{id}0102", []);
        var recipient = root.CreateStorage("__recip_version1.0_#00000000");
        Put(recipient, "__substg1.0_3001001F", Text("Bob"));
        Put(recipient, "__substg1.0_39FE001F", Text("bob@example.com"));
        // An 8-byte header, then one property: PR_RECIPIENT_TYPE (0x0C150003), flags 6, value 1 (To).
        var properties = new byte[24];
        BitConverter.GetBytes(0x0C150003).CopyTo(properties, 8);
        BitConverter.GetBytes(6).CopyTo(properties, 12);
        BitConverter.GetBytes(1).CopyTo(properties, 16);
        Put(recipient, "__properties_version1.0", properties);
        return path;

        static byte[] Text(string value) => Encoding.Unicode.GetBytes(value + "\0");
        static void Put(Storage storage, string name, byte[] data)
        {
            using var stream = storage.CreateStream(name);
            stream.Write(data, 0, data.Length);
        }
    }

    /// <summary>A PDF's text with all whitespace left out, so line wrapping doesn't matter.</summary>
    public static string PdfText(string path)
    {
        using var pdf = PdfDocument.Open(path);
        return string.Concat(string.Concat(pdf.GetPages().Select(page => page.Text)).Where(c => !char.IsWhiteSpace(c)));
    }
}
