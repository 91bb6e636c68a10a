// The start here: registers the Office stand-ins, then runs the real program's Main in this process.
namespace SelsaZa.OfficeStandIns;

internal static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        ComRegistry.Register();
        return AppDomain.CurrentDomain.ExecuteAssembly(
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SelsaZa.App.exe"), args);
    }
}
