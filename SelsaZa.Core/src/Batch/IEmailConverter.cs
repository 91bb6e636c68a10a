namespace SelsaZa.Core.Batch;

/// <summary>
/// Produces a PDF from an email file. Disposable, so whatever it starts for the
/// conversions is closed once at the end of a run.
/// </summary>
public interface IEmailConverter : IDisposable
{
    /// <summary>
    /// Convert the email at <paramref name="sourcePath"/> to a PDF at <paramref name="pdfPath"/>.
    /// A written PDF is the only success this method owes its caller.
    /// </summary>
    void Convert(string sourcePath, string pdfPath);
}
