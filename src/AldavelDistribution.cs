using System.Diagnostics;

namespace GlassVideoPlayer;

internal static class AldavelDistribution
{
    // GitHub builds keep their own signed-installer updater. The separate Store
    // AppX identity owns package updates through the Microsoft Store instead.
    public static bool IsMicrosoftStore => false;
    public static bool UsesManualDownloadUpdates => !IsMicrosoftStore;

    public static bool TryOpenMicrosoftStoreUpdates()
    {
        // IsMicrosoftStore is constant false, so this build always returns here without opening
        // the Store.
        if (!IsMicrosoftStore)
        {
            return false;
        }
        try
        {
            Process.Start(new ProcessStartInfo("ms-windows-store://downloadsandupdates")
            {
                UseShellExecute = true,
            });
            return true;
        }
        catch
        {
            return false;
        }
    }
}
