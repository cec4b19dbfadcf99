// Stand-in for the WebView2 core types (Microsoft.Web.WebView2.Core), compiled in only where Edge's
// WebView2 runtime does not exist. There is no browser: Navigate maps the virtual host to its folder
// and succeeds when the file exists; after that, each line on standard input is raised as a page
// message on the UI thread, and each message posted to the page is written to standard output.
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core;

public enum CoreWebView2HostResourceAccessKind
{
    Deny,
    Allow,
    DenyCors,
}

public sealed class CoreWebView2Environment
{
    public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder = null, string? userDataFolder = null)
        => Task.FromResult(new CoreWebView2Environment());
}

public sealed class CoreWebView2Settings
{
    public bool AreDefaultContextMenusEnabled { get; set; } = true;
    public bool AreDevToolsEnabled { get; set; } = true;
    public bool IsStatusBarEnabled { get; set; } = true;
    public bool IsZoomControlEnabled { get; set; } = true;
    public bool AreBrowserAcceleratorKeysEnabled { get; set; } = true;
}

public sealed class CoreWebView2WebMessageReceivedEventArgs(string message) : EventArgs
{
    public string TryGetWebMessageAsString() => message;
}

public sealed class CoreWebView2NavigationCompletedEventArgs(bool isSuccess) : EventArgs
{
    public bool IsSuccess { get; } = isSuccess;
}

public sealed class CoreWebView2
{
    private readonly Control _host;
    private readonly Dictionary<string, string> _folders = new(StringComparer.OrdinalIgnoreCase);
    private bool _listening;

    internal CoreWebView2(Control host) => _host = host;

    public CoreWebView2Settings Settings { get; } = new();

    public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;

    public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;

    public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind)
        => _folders[hostName] = folderPath;

    public void Navigate(string uri)
    {
        var target = new Uri(uri);
        var ok = _folders.TryGetValue(target.Host, out var folder)
                 && File.Exists(Path.Combine(folder, Uri.UnescapeDataString(target.AbsolutePath).TrimStart('/')));
        _host.BeginInvoke(new Action(() =>
        {
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(ok));
            if (ok && !_listening)
            {
                _listening = true;
                new Thread(ReadPageMessages) { IsBackground = true }.Start();
            }
        }));
    }

    public void PostWebMessageAsJson(string webMessageAsJson)
    {
        Console.Out.WriteLine(webMessageAsJson);
        Console.Out.Flush();
    }

    private void ReadPageMessages()
    {
        string? line;
        while ((line = Console.In.ReadLine()) != null)
        {
            var message = line;
            if (message.Trim().Length > 0)
                _host.BeginInvoke(new Action(() => WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(message))));
        }
    }
}
