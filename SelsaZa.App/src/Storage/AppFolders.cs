/*
 * Fixes a per-user data root under local application data, with a logs folder inside it.
 */
namespace SelsaZa.App.Storage;

/// <summary>Where per-user data lives.</summary>
internal static class AppFolders
{
    public static string Root { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "MireDor", "EmailToPdf");

    public static string Logs { get; } = Path.Combine(Root, "logs");
}
