using System.Windows.Forms;

namespace FO3Launcher;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        // The DPI mode must be set before the first window is created, and before
        // ApplicationConfiguration.Initialize, which may set a mode of its own.
        Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
        ApplicationConfiguration.Initialize();
        Application.Run(new MainForm());
    }
}
