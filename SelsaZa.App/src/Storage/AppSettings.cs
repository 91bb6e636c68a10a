namespace SelsaZa.App.Storage;

/// <summary>
/// The folders and choices of the last conversion, restored at the next start. Kept as plain
/// "Name=value" lines; trouble reading or writing them never fails a conversion.
/// </summary>
internal sealed class AppSettings
{
    private static string FilePath => Path.Combine(AppFolders.Root, "settings.txt");

    public string? InputFolder { get; set; }
    public bool SeparateOutput { get; set; }
    public string? OutputFolder { get; set; }

    /// <summary>Defaults when there is no file or it can't be read.</summary>
    public static AppSettings Load()
    {
        var settings = new AppSettings();
        try
        {
            if (!File.Exists(FilePath)) return settings;
            foreach (var line in File.ReadAllLines(FilePath))
            {
                var equals = line.IndexOf('=');
                if (equals < 0) continue;
                var value = line.Substring(equals + 1);
                switch (line.Substring(0, equals))
                {
                    case nameof(InputFolder): settings.InputFolder = value; break;
                    case nameof(SeparateOutput): settings.SeparateOutput = value == bool.TrueString; break;
                    case nameof(OutputFolder): settings.OutputFolder = value; break;
                }
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        return settings;
    }

    public void Save()
    {
        try
        {
            Directory.CreateDirectory(AppFolders.Root);
            File.WriteAllLines(FilePath,
            [
                $"{nameof(InputFolder)}={InputFolder}",
                $"{nameof(SeparateOutput)}={SeparateOutput}",
                $"{nameof(OutputFolder)}={OutputFolder}",
            ]);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }
}
