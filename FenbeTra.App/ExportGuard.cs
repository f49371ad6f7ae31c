using System.IO;
using System.Windows;

namespace FenbeTra.App;

/// <summary>
/// Runs an export's save so that a locked file, a full disk or a denied folder is told to the user
/// in a message box instead of ending the app.
/// </summary>
public static class ExportGuard
{
    public static bool TryRun(Window owner, Action save)
    {
        try
        {
            save();
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            MessageBox.Show(owner, $"The file could not be saved.\n\n({ex.Message})", "FenbeTra", MessageBoxButton.OK, MessageBoxImage.Error);
            return false;
        }
    }
}
