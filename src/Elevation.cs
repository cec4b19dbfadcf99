using System.ComponentModel;
using System.Diagnostics;
using System.Reflection;
using System.Security.Principal;

namespace FO3Launcher;

/// <summary>
/// Starts the launcher again as Administrator, once, so it can write the hosts file. The marker
/// argument is what tells the relaunched process that it already was.
/// </summary>
internal static class Elevation
{
    private const string HostsMarker = "--elevated-hosts";

    /// <summary>The launcher's own executable (under Mono the process is mono itself).</summary>
    public static string LauncherPath => Assembly.GetEntryAssembly()?.Location ?? Environment.GetCommandLineArgs()[0];

    public static bool AlreadyRelaunchedForHosts() =>
        Environment.GetCommandLineArgs().Skip(1).Contains(HostsMarker, StringComparer.OrdinalIgnoreCase);

    /// <summary>False when this process already is the relaunch, or when UAC is declined or refused.</summary>
    public static bool TryRelaunchElevatedOnce(string gameDir)
    {
        if (AlreadyRelaunchedForHosts())
            return false;
        try
        {
            Process.Start(new ProcessStartInfo(LauncherPath, HostsMarker)
            {
                UseShellExecute = true,
                Verb = "runas",
                WorkingDirectory = gameDir,
            });
            return true;
        }
        catch (Win32Exception)
        {
            return false;
        }
    }

    public static bool IsAdministrator()
    {
        try
        {
            return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
        }
        catch
        {
            return false;
        }
    }
}
