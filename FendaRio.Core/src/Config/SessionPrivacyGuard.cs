namespace FendaRio.Core.Config;

/// <summary>
/// Fichiers PDF temporaires de la session (impression) : créés à la demande, effacés à la
/// réinitialisation et à la fermeture, pour ne conserver aucune donnée patient.
/// </summary>
public sealed class SessionPrivacyGuard
{
    private readonly List<string> _ephemeralFiles = new();

    /// <summary>
    /// Writes the PDF to a new file in the temporary folder, named from the prefix, and returns its
    /// path.
    /// </summary>
    public string CreateEphemeralPdfFile(byte[] pdfBytes, string prefix)
    {
        string path = Path.Combine(Path.GetTempPath(), $"{prefix}_{Guid.NewGuid():N}.pdf");
        File.WriteAllBytes(path, pdfBytes);
        _ephemeralFiles.Add(path);
        return path;
    }

    /// <summary>
    /// A file still held open by a PDF viewer is skipped and kept in the list for the next wipe.
    /// </summary>
    public void WipeAllEphemeralFiles()
    {
        foreach (var path in _ephemeralFiles.ToList())
        {
            try
            {
                File.Delete(path);
                _ephemeralFiles.Remove(path);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }
}
