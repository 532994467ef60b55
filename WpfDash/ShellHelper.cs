using System.Diagnostics;

namespace WpfDash;

/// <summary>Opens a file, folder or URL with its shell-associated program; failures are ignored.</summary>
public static class ShellHelper
{
    public static void StartProcess(string path)
    {
        try { Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }); }
        catch { }
    }
}
