using System.Runtime.InteropServices;

namespace FO3Launcher;

/// <summary>user32 calls that let the borderless window be dragged by the page's title bar.</summary>
internal static class Native
{
    [DllImport("user32.dll")]
    public static extern bool ReleaseCapture();

    [DllImport("user32.dll")]
    public static extern IntPtr SendMessage(IntPtr hWnd, int msg, int wParam, IntPtr lParam);
}
